/*
 * Pairs one remote file of a bucket with its local path and hash and an up-to-date flag. It can
 * also name a local source path to copy the file from.
 */
using Alnolix.Common.Authorization.UserApplicationsApiModel.App;
using VelreTro.Local;

namespace VelreTro.Downloads
{
    public class DownloadItem
    {
        public AppFile RemoteFile { get; set; }
        public BucketKey Bucket { get; set; }
        public string LocalPath { get; set; }
        public string LocalHash { get; set; }
        public bool IsUpToDate { get; set; }

        // --- Local Copy Logic ---
        public bool IsLocalCopy => !string.IsNullOrEmpty(LocalCopySourcePath);
        /// <summary>
        /// Any non-empty value here makes IsLocalCopy true.
        /// </summary>
        public string LocalCopySourcePath { get; set; }
    }
}
