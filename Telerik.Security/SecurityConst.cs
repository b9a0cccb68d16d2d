namespace Telerik.Security
{
    /// <summary>
    /// Represents the constants used throughout Telerik.Security.
    /// </summary>
    public static class SecurityConst
    {
        /// <summary>
        /// Represents the name of the cache where the validation codes are stored.
        /// </summary>
        public const string ValidationCodesCacheName = "STS-VerificationCodes";
    }
}
