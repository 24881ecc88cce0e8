namespace Ixbeza.Common
{
    /// <summary>
    /// Higher numbers mean more detail; no member has the value 5, so level arithmetic must not
    /// assume consecutive values.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Negative, so it sits below LEVEL_NOLOG and cannot be mistaken for a real level.
        /// </summary>
        LEVEL_UNDEFINED = -1,
        LEVEL_NOLOG = 0,
        LEVEL_FATAL = 1,
        LEVEL_CRITICAL = 2,
        LEVEL_ERROR = 3,
        LEVEL_WARNING = 4,
        LEVEL_INFORMATION = 6,
        LEVEL_DEBUG = 7,
        LEVEL_TRACE = 8,
    }
}
