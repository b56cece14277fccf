/*
 * Export snapshots the live SQLite database with VACUUM INTO to a uniquely named file, zips it
 * under a fixed entry name, optionally adds the Files folder, and deletes the snapshot whether or
 * not the zip was saved. The caller gets only the archive name, which
 * GetFullPathToBackupExportFileAsync turns back into a path. Import extracts the database entry
 * into a per-import work folder and the Files entries over the site root, then copies rows table
 * by table into the live database. The Desktop group is told only after the work folder is
 * removed, and only when nothing earlier threw.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Dapper;
using Ionic.Zip;
using Microsoft.AspNet.SignalR;
using Zenlelin.Infrastructure.Util;
using Zenlelin.Services.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// Backups of the Gateway: its SQLite database and, when asked, the media library (the site's Files folder), in a
    /// zip archive protected by the given password. Archives are made in App_Data/Backups/Export; an import takes the
    /// archive uploaded with the request, puts its rows in place of the database's and its media into Files, and tells
    /// the desktop clients to check their tokens.
    /// </summary>
    public class BackupService : IBackupService
    {
        /// <summary>
        /// Export gives the snapshot this entry name and import looks the entry up by it, so an
        /// archive whose database entry has another name cannot be imported.
        /// </summary>
        private const string DatabaseEntryName = "Gateway.sqlite";
        /// <summary>
        /// Serves both as the folder under the site root and as the entry prefix. Only entries
        /// under "Files/" are restored, and extracting them to the root puts them back in this
        /// folder.
        /// </summary>
        private const string MediaFolderName = "Files";

        private readonly IHubContext _hubContext;
        private readonly string _root = AppDomain.CurrentDomain.BaseDirectory;

        public BackupService(IHubContext hubContext)
        {
            _hubContext = hubContext;
        }

        private string ExportFolder => Path.Combine(_root, "App_Data", "Backups", "Export");

        public Task<string> CreateDataArchiveAsync(bool isMediaIncluded, string password)
        {
            Directory.CreateDirectory(ExportFolder);
            var fileName = $"backup-{DateTime.Now:yyyyMMdd-HHmmss-fff}.zip";
            // A fresh GUID name means the target file does not exist yet, which VACUUM INTO
            // requires, and two exports running at once do not collide.
            var databaseCopy = Path.Combine(ExportFolder, Guid.NewGuid().ToString("N") + ".sqlite");
            try
            {
                using (var connection = DbConnectionFactory.Open())
                {
                    // Zipping this copy instead of the live file gives a snapshot taken at a
                    // single point in time.
                    connection.Execute("VACUUM INTO @path", new { path = databaseCopy });
                }

                using (var zip = new ZipFile())
                {
                    // With a null or empty password the archive is not encrypted. Both settings
                    // come before any entry is added, because the library applies them to entries
                    // added afterwards.
                    if (!string.IsNullOrEmpty(password))
                    {
                        zip.Password = password;
                        zip.Encryption = EncryptionAlgorithm.WinZipAes256;
                    }

                    // Adds the snapshot at the archive root, then renames its entry from the GUID
                    // name to the fixed one.
                    zip.AddFile(databaseCopy, "").FileName = DatabaseEntryName;
                    var media = Path.Combine(_root, MediaFolderName);
                    if (isMediaIncluded && Directory.Exists(media))
                    {
                        zip.AddDirectory(media, MediaFolderName);
                    }

                    zip.Save(Path.Combine(ExportFolder, fileName));
                }
            }
            finally
            {
                // Runs even when VACUUM or Save throws; File.Delete does nothing if the copy was
                // never created.
                File.Delete(databaseCopy);
            }

            return Task.FromResult(fileName);
        }

        public Task<string> GetFullPathToBackupExportFileAsync(string fileName)
        {
            // Only the last path segment is kept, so "sub\backup.zip" resolves to backup.zip in
            // the export folder; the file's existence is not checked.
            return Task.FromResult(Path.Combine(ExportFolder, Path.GetFileName(fileName)));
        }

        public async Task ImportDataFromBackupFile(string password)
        {
            var upload = HttpContext.Current.Request.Files[0];
            var work = Path.Combine(_root, "App_Data", "Backups", "Import", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try
            {
                using (var zip = ZipFile.Read(upload.InputStream))
                {
                    zip.Password = password;
                    zip[DatabaseEntryName].Extract(work);
                    // Directory entries are skipped because extracting a file creates its folders.
                    // Existing files are overwritten, and files that are not in the archive stay
                    // where they are. This media is written before ReplaceRows runs.
                    foreach (var entry in zip.Where(e => e.FileName.StartsWith(MediaFolderName + "/") && !e.IsDirectory))
                    {
                        entry.Extract(_root, ExtractExistingFileAction.OverwriteSilently);
                    }
                }

                ReplaceRows(Path.Combine(work, DatabaseEntryName));
            }
            finally
            {
                Directory.Delete(work, true);
            }

            await _hubContext.Clients.Group("Desktop").CheckTokenAfterImportNewBackup();
        }

        public Task ClearExportBackupFolder()
        {
            if (Directory.Exists(ExportFolder))
            {
                foreach (var file in Directory.GetFiles(ExportFolder))
                {
                    File.Delete(file);
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Every table of the database gets the rows of the same table in the backup, in one transaction.
        /// </summary>
        private static void ReplaceRows(string backupDatabase)
        {
            using (var connection = DbConnectionFactory.Open())
            {
                // Attaching the extracted file as schema "backup" lets one connection copy between
                // the two databases with plain SQL.
                connection.Execute("ATTACH DATABASE @path AS backup", new { path = backupDatabase });
                try
                {
                    // Only tables present in both databases are replaced. Internal sqlite_ tables
                    // are left out, and a table that exists on only one side is untouched.
                    var tables = connection.Query<string>("SELECT name FROM main.sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%' " +
                                                          "AND name IN (SELECT name FROM backup.sqlite_master WHERE type = 'table')").ToList();
                    // All deletes and inserts commit together. If any statement throws, Commit is
                    // never reached and disposing the transaction rolls back every table.
                    using (var transaction = connection.BeginTransaction())
                    {
                        // Each name is double-quoted with embedded quotes doubled, so my"table
                        // becomes "my""table".
                        foreach (var table in tables.Select(t => "\"" + t.Replace("\"", "\"\"") + "\""))
                        {
                            connection.Execute($"DELETE FROM main.{table}", transaction: transaction);
                            // SELECT * relies on both tables having the same columns in the same
                            // order; a different column count makes the insert fail and the whole
                            // copy roll back.
                            connection.Execute($"INSERT INTO main.{table} SELECT * FROM backup.{table}", transaction: transaction);
                        }

                        transaction.Commit();
                    }
                }
                finally
                {
                    // Detaching runs after the transaction is disposed, because SQLite refuses to
                    // detach while a transaction is open.
                    connection.Execute("DETACH DATABASE backup");
                }
            }
        }
    }
}
