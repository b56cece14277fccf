using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;

namespace RenmeMex.Service.Services
{
    public class FileWatcherService : ServiceBase
    {
        public static readonly EventLog EventLogger = new EventLog("Application");

        private FileSystemWatcher watcher;
        private readonly string directoryToWatch = @"C:\ProgramData\Northwind Signage\zenlelin-client\playlist-data";
        private readonly TimeSpan cleanupAgeDays = TimeSpan.FromDays(30);
        private Thread cleanupThread;

        public FileWatcherService()
        {
            if (!Directory.Exists(directoryToWatch))
            {
                Directory.CreateDirectory(directoryToWatch);
            }
            InitializeComponent();
            EventLogger.Source = "Application";
            EventLogger.WriteEntry("FileWatcherService constructed called.", EventLogEntryType.Information);
        }

        protected override void OnStart(string[] args)
        {
            EventLogger.WriteEntry("OnStart FileWatcherService triggered.", EventLogEntryType.Information);

            // Create a new FileSystemWatcher
            watcher = new FileSystemWatcher();
            watcher.Path = directoryToWatch;
            watcher.Created += new FileSystemEventHandler(OnFileCreated);
            watcher.Deleted += new FileSystemEventHandler(OnFileDeleted);

            // Start watching
            watcher.EnableRaisingEvents = true;

            // Start the cleanup thread
            cleanupThread = new Thread(CleanupExpiredFiles);
            cleanupThread.Start();
        }

        protected override void OnStop()
        {
            EventLogger.WriteEntry("OnStop FileWatcherService triggered.", EventLogEntryType.Information);
            // Stop watching
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();

            // Stop the cleanup thread
            if (cleanupThread != null)
            {
                cleanupThread.Abort();
                cleanupThread = null;
            }
        }

        public void OnDebug()
        {
            OnStart(new string[] { });
        }
        public void Start(string[] args)
        {
            OnStart(args);
        }

        public void Stop()
        {
            OnStop();
        }

        private void InitializeComponent()
        {
            CanHandleSessionChangeEvent = true;
            CanShutdown = true;
            ServiceName = "FileWatcherService";
        }

        private void OnFileCreated(object source, FileSystemEventArgs e)
        {
            // Handle file creation event
            EventLogger.WriteEntry("Created file: " + e.FullPath, EventLogEntryType.Information);
        }

        private void OnFileDeleted(object source, FileSystemEventArgs e)
        {
            // Handle file deletion event
            EventLogger.WriteEntry("Deleted file: " + e.FullPath, EventLogEntryType.Information);
        }

        private void CleanupExpiredFiles()
        {
            while (true)
            {
                // Iterate through files in the directory
                string[] files = Directory.GetFiles(directoryToWatch);
                foreach (string file in files)
                {
                    // Get the file info
                    FileInfo fileInfo = new FileInfo(file);
                    var fileInUse = IsFileInUse(file);

                    // Check if the file has expired
                    if (DateTime.Now - fileInfo.LastAccessTime > cleanupAgeDays && !fileInUse)
                    {
                        // Delete the file
                        File.Delete(file);
                    }
                }

                // Sleep for a specified interval before performing the next cleanup
                Thread.Sleep(TimeSpan.FromDays(1));
            }
        }

        private bool IsFileInUse(string filePath)
        {
            try
            {
                using (FileStream fs = new FileStream(filePath, FileMode.Open))
                {
                    fs.Close();
                }
                return false;
            }
            catch (IOException)
            {
                return true;
            }
        }
    }
}
