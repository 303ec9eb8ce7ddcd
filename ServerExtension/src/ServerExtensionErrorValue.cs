namespace ServerExtension
{
    /// <summary>
    /// Values that represent result of reading/writing symbols in the server extension namespace.
    /// </summary>
    public static class ServerExtensionErrorValue
    {
        /// <summary>
        /// Check for this value in case reading of a command of the request succeeded.
        /// </summary>
        /// <worksWith>Server extension.</worksWith>
        /// <remarks>Assigning this value has no effect to the result of the request.</remarks>
        public static readonly uint ServerExtensionSuccess = 0u;

        /// <summary>
        /// Check for this value in case reading of a command of the request failed.
        /// </summary>
        /// <worksWith>Server extension.</worksWith>
        /// <remarks>Assigning this value to the command result stops further processing of the request.</remarks>
        public static readonly uint ServerExtensionFail = 1u;
    }
}
