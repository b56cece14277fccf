namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// Creates the folders the server writes to, when it is created.
    /// </summary>
    public interface IDirectoriesCheckerService
    {
    }
}
