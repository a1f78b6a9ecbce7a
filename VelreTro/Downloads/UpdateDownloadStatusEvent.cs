namespace VelreTro.Downloads
{   
    /// <summary>
    /// Progress callback giving the file count plus downloaded and total megabytes.
    /// </summary>
    public delegate void UpdateDownloadStatusEvent(int totalFiles, double downloadedMB, double totalMB);
}
