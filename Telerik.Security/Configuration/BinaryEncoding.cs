namespace Telerik.Security.Configuration
    {
    /// <summary>
    /// Represents the binary data encoding types.
    /// </summary>
    public enum BinaryEncoding
    {
        /// <summary>
        /// Represents the &quot;Hexadecimal&quot; result. For example: <c>456b7f2</c>.
        /// </summary>
        Hexadecimal,

        /// <summary>
        /// Represents the &quot;Base64&quot; result. For example: <c>MjE0Mg==</c>.
        /// </summary>
        Base64
    }
}
