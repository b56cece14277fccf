/*
 * Maintains a playlist-data folder under the common application data directory. The folder is
 * created on construction, and every file created or deleted in it is logged to the Application
 * event log. Once a day, files not accessed for 30 days that no process holds open are deleted.
 * Start and Stop expose the protected service callbacks so another service can drive this one.
 */
using System.IO;
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;

namespace RenmeMex.Service.Services
{
    public class FileWatcherService : ServiceBase
    {
        public static readonly EventLog EventLogger = new EventLog("Application");
        private FileSystemWatcher watcher;
        private Thread cleanupThread;
        private readonly string directoryToWatch = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", "zenlelin-client", "playlist-data");
        private readonly TimeSpan cleanupAgeDays = TimeSpan.FromDays(30);

        public FileWatcherService()
        {
            if (!Directory.Exists(directoryToWatch))
            {
                Directory.CreateDirectory(directoryToWatch);
            }

            InitializeComponent();
            // EventLogger is static, so every construction sets the same Source on the one shared
            // logger.
            EventLogger.Source = "Application";
            EventLogger.WriteEntry("FileWatcherService constructed called.", EventLogEntryType.Information);
        }

        protected override void OnStart(string[] args)
        {
            EventLogger.WriteEntry("OnStart FileWatcherService triggered.", EventLogEntryType.Information);
            watcher = new FileSystemWatcher
            {
                Path = directoryToWatch,
            };
            
            watcher.Created += OnFileCreated;
            watcher.Deleted += OnFileDeleted;
            // Events are raised only for the folder itself, not its subfolders, since
            // IncludeSubdirectories keeps its default; the handlers only log.
            watcher.EnableRaisingEvents = true;

            // The cleanup loop never returns, so it needs its own thread rather than blocking
            // OnStart.
            cleanupThread = new Thread(CleanupExpiredFiles);
            cleanupThread.Start();
        }

        protected override void OnStop()
        {
            EventLogger.WriteEntry("OnStop FileWatcherService triggered.", EventLogEntryType.Information);
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();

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
            this.CanHandleSessionChangeEvent = true;
            this.CanShutdown = true;
            this.ServiceName = "FileWatcherService";
        }

        private void OnFileCreated(object source, FileSystemEventArgs e)
        {
            EventLogger.WriteEntry($"Created file: {e.FullPath}", EventLogEntryType.Information);
        }

        private void OnFileDeleted(object source, FileSystemEventArgs e)
        {
            EventLogger.WriteEntry($"Deleted file: {e.FullPath}", EventLogEntryType.Information);
        }

        private void CleanupExpiredFiles()
        {
            while (true)
            {
                var filePaths = Directory.GetFiles(this.directoryToWatch);
                foreach (var filePath in filePaths)
                {
                    var fileInfo = new FileInfo(filePath);
                    bool isFileInUse = IsFileInUse(filePath);
                    // Age is measured from LastAccessTime. A file last read 31 days ago is
                    // deleted, while one read 29 days ago waits for a later daily pass, at the
                    // earliest two days on.
                    if (DateTime.Now - fileInfo.LastAccessTime > this.cleanupAgeDays && !isFileInUse)
                    {
                        File.Delete(filePath);
                    }
                }

                Thread.Sleep(TimeSpan.FromDays(1));
            }
        }

        private bool IsFileInUse(string filePath)
        {
            try
            {
                // FileMode.Open here requests read/write access, which fails with IOException
                // while another process holds the file. A file removed since GetFiles raises
                // FileNotFoundException, which is also an IOException, so it counts as in use and
                // is skipped.
                using (FileStream stream = new FileStream(filePath, FileMode.Open))
                {
                    stream.Close();
                }

                return false;
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // A read-only file, or one this account may not write, cannot be deleted either: it is kept.
                return true;
            }
        }
    }
}
