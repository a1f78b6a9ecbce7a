/*
 * Describes one file by path, hash string, long size and URL.
 */
namespace Alnolix.Common.Authorization.UserApplicationsApiModel.App
{
    public class AppFile
    {
        public string Path { get; set; }

        public string Hash { get; set; }

        public long Size { get; set; }

        public string URL { get; set; }
    }
}
