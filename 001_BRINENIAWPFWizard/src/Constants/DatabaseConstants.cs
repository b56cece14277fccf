namespace BRINENIA.WPFWizard.Constants
{
    public static class DatabaseConstants
    {
        public const string LocalDbServerName = @"(localdb)\MSSQLLocalDB";

        /// <summary>
        /// The LocalDB database file the web server's data lives in.
        /// </summary>
        public const string AttachDBFilenameLocalDbParameter = @"AttachDbFilename=|DataDirectory|\BRINENIA_Primary.mdf";
    }
}
