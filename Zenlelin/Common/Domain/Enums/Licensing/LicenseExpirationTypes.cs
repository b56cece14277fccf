namespace Zenlelin.Common.Domain.Enums.Licensing
{
    /// <summary>
    /// Which expiration date is meant: the licence's or the evaluation period's.
    /// </summary>
    public enum LicenseExpirationTypes
    {
        License,
        Evaluation
    }
}
