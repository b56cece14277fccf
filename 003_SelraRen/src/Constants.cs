namespace SelraRen
{
    public static class Constants
    {
        // %ProgramData%\Bravavan Technologies\zenlelin-client\playlist-data: the folder 006 downloads playlist files
        // into (DirectoryHelper) and 004 cleans (FileWatcherService).
        public const string PublisherName = "Bravavan Technologies";
        public const string AgentFilesFolder = "zenlelin-client";
        public const string PlaylistFilesFolder = "playlist-data";

        // %ProgramData%\Bravavan Technologies\chrome-launcher-files\<ScreenID>: the per-screen file 006 writes the next
        // item or "stop" to (DesktopConstants.GreenwareFolderName, DesktopConstants.ChromeLauncherFilesFolderName).
        public const string ChromeLauncherFilesFolder = "chrome-launcher-files";
        public const string StopCommand = "stop";

        public const string EmptyRssFeedDefaultMessage = "No news to show.";
    }
}
