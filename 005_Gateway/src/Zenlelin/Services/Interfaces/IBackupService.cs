using System.Threading.Tasks;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Backups of the data, optionally with the media.
    /// </summary>
    public interface IBackupService
    {
        Task<string> CreateDataArchiveAsync(bool isMediaIncluded, string password);

        Task<string> GetFullPathToBackupExportFileAsync(string fileName);

        Task ImportDataFromBackupFile(string password);

        Task ClearExportBackupFolder();
    }
}
