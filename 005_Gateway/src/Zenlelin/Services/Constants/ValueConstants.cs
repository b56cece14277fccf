namespace Zenlelin.Services.Constants
{
    /// <summary>
    /// Numeric settings of the services.
    /// </summary>
    public static class ValueConstants
    {
        public const int DefaultPasswordExpirationDays = 90;
    }
}
