using System;

namespace Zenlelin.Services.Interfaces
{
    /// <summary>
    /// The signed-in user of the current request, read when first asked for.
    /// </summary>
    public interface ICurrentUserDataService
    {
        Lazy<string> UserId { get; }

        Lazy<string> UserName { get; }

        Lazy<int?> CompanyId { get; }
    }
}
