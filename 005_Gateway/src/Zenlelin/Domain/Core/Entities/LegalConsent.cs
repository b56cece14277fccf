namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// The legal consent text users accept.
    /// </summary>
    public class LegalConsent
    {
    }
}
