using System.Collections.Generic;
using System.Threading.Tasks;
using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Infrastructure.Interfaces
{
    /// <summary>
    /// Files of the media library.
    /// </summary>
    public interface IFilesRepository
    {
        Task AddAsync(File file);

        Task<File> GetOneAsync(string id);

        /// <summary>
        /// The file with at least its FileName and SharedDirectoryPath; FileName is null when there is no such file.
        /// </summary>
        Task<File> GetFilePathAndNameByIdAsync(string id);

        Task<IEnumerable<File>> GetRecentFilesByUserAsync(int count, string userId);
    }
}
