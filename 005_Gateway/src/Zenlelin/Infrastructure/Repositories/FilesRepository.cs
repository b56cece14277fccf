/*
 * Reads and writes media-library files through MachinesRepository's Query and Execute helpers.
 * Duration is stored as TimeSpan text: AddAsync writes its ToString form, reads select it under
 * the alias DurationText into the private FileRow, and ToFile parses it back into a File.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Infrastructure.Interfaces;
using static Zenlelin.Infrastructure.Repositories.MachinesRepository;

namespace Zenlelin.Infrastructure.Repositories
{
    /// <summary>
    /// Files of the media library (Files); a file's Duration is kept as TimeSpan text.
    /// </summary>
    public class FilesRepository : IFilesRepository
    {
        private const string Columns = "Id, UserId, IsActive, Title, FileName, SharedDirectoryPath, Size, Duration AS DurationText, DateCreated";

        public Task AddAsync(File file)
        {
            // A DateCreated left at its default is stamped with local time now, which also changes
            // the file object the caller passed in.
            if (file.DateCreated == default(DateTime))
            {
                file.DateCreated = DateTime.Now;
            }

            return Execute(
                "INSERT INTO Files (Id, UserId, IsActive, Title, FileName, SharedDirectoryPath, Size, Duration, DateCreated) " +
                "VALUES (@Id, @UserId, @IsActive, @Title, @FileName, @SharedDirectoryPath, @Size, @Duration, @DateCreated)",
                new { file.Id, file.UserId, file.IsActive, file.Title, file.FileName, file.SharedDirectoryPath, file.Size, Duration = file.Duration?.ToString(), file.DateCreated });
        }

        public Task<File> GetOneAsync(string id)
        {
            return Task.FromResult(Query(c => c.Query<FileRow>($"SELECT {Columns} FROM Files WHERE Id = @id", new { id }).Select(ToFile).FirstOrDefault()));
        }

        public async Task<File> GetFilePathAndNameByIdAsync(string id)
        {
            // Never returns null: an unknown id yields a File holding only that id.
            return await GetOneAsync(id) ?? new File { Id = id };
        }

        public Task<IEnumerable<File>> GetRecentFilesByUserAsync(int count, string userId)
        {
            // LIMIT @count keeps the newest count rows: with count 5 and eight files, the five
            // latest come back.
            return Task.FromResult(Query(c => c.Query<FileRow>(
                $"SELECT {Columns} FROM Files WHERE UserId = @userId ORDER BY DateCreated DESC LIMIT @count", new { userId, count }).Select(ToFile).ToList().AsEnumerable()));
        }

        private static File ToFile(FileRow row)
        {
            // Ninety seconds is stored as "00:01:30" and parsed back to the same TimeSpan; null
            // text stays a null Duration.
            return new File
            {
                Id = row.Id, UserId = row.UserId, IsActive = row.IsActive, Title = row.Title, FileName = row.FileName, SharedDirectoryPath = row.SharedDirectoryPath,
                Size = row.Size, Duration = row.DurationText == null ? (TimeSpan?)null : TimeSpan.Parse(row.DurationText), DateCreated = row.DateCreated
            };
        }

        /// <summary>
        /// Exists only to receive the DurationText column before it is copied into a plain File.
        /// </summary>
        private class FileRow : File
        {
            public string DurationText { get; set; }
        }
    }
}
