namespace DorriVik
{
    /// <summary>
    /// The events reported to the control server. Form1.SetDownloadProgressValue adds i to
    /// DownloadProgress10 and DownloadDotNetProgress10 for the 10% to 90% marks of the package's
    /// and the .NET runtime's downloads.
    /// </summary>
    public enum CSQQCheckSceneId
    {
        DownloaderStart = 1,
        DownloadStart = 2,
        DownloadSuccess = 3,
        DownloadFail = 4,
        GameStart = 5,
        DownloadProgress10 = 6,
        DownloadProgress20 = 7,
        DownloadProgress30 = 8,
        DownloadProgress40 = 9,
        DownloadProgress50 = 10,
        DownloadProgress60 = 11,
        DownloadProgress70 = 12,
        DownloadProgress80 = 13,
        DownloadProgress90 = 14,
        UnzipFileSuccess = 15,
        UnzipFileFail = 16,
        DownloadDotNetStart = 17,
        DownloadDotNetProgress10 = 18,
        DownloadDotNetProgress20 = 19,
        DownloadDotNetProgress30 = 20,
        DownloadDotNetProgress40 = 21,
        DownloadDotNetProgress50 = 22,
        DownloadDotNetProgress60 = 23,
        DownloadDotNetProgress70 = 24,
        DownloadDotNetProgress80 = 25,
        DownloadDotNetProgress90 = 26,
        DownloadDotNetSuccess = 27,
        DownloadDotNetFail = 28,
        ConnectSuccess = 29,
        ConnectFail = 30,
    }
}
