/*
 * Defines numeric log levels that run from LEVEL_UNDEFINED (-1) to Vomit (10), followed by alias
 * names that share those values.
 */
namespace Ixbeza.Common
{
    public enum LogLevel
    {
        LEVEL_UNDEFINED = -1,
        LEVEL_NOLOG = 0,
        LEVEL_FATAL = 1,
        LEVEL_CRITICAL = 2,
        LEVEL_ERROR = 3,
        LEVEL_WARNING = 4,
        /// <summary>
        /// No member has the value 5, so casting 5 to LogLevel gives an unnamed value whose
        /// ToString is "5".
        /// </summary>
        LEVEL_INFORMATION = 6,
        LEVEL_DEBUG = 7,
        LEVEL_TRACE = 8,

        // The names the callers across the tree use, each on the level it means.
        Fatal = LEVEL_FATAL,
        Critical = LEVEL_CRITICAL,
        /// <summary>
        /// Aliases share their values, so ToString on Error may return any name with the value 3,
        /// not necessarily the one written.
        /// </summary>
        Error = LEVEL_ERROR, ERROR = LEVEL_ERROR, error = LEVEL_ERROR, E = LEVEL_ERROR, LOGLEVEL_ERROR = LEVEL_ERROR,
        Warning = LEVEL_WARNING, Warn = LEVEL_WARNING, warning = LEVEL_WARNING, W = LEVEL_WARNING, LOGLEVEL_WARN = LEVEL_WARNING,
        Information = LEVEL_INFORMATION, Info = LEVEL_INFORMATION, INFO = LEVEL_INFORMATION, info = LEVEL_INFORMATION,
        information = LEVEL_INFORMATION, I = LEVEL_INFORMATION, Normal = LEVEL_INFORMATION, LOGLEVEL_INFO = LEVEL_INFORMATION,
        Debug = LEVEL_DEBUG, DEBUG = LEVEL_DEBUG, debug = LEVEL_DEBUG, D = LEVEL_DEBUG, LOGLEVEL_DEBUG = LEVEL_DEBUG,
        Trace = LEVEL_TRACE, TRACE = LEVEL_TRACE, trace = LEVEL_TRACE, Verbose = LEVEL_TRACE, VERBOSE = LEVEL_TRACE,
        /// <summary>
        /// Debug2 and VeryVerbose share the value 9, which sits above LEVEL_TRACE.
        /// </summary>
        Debug2 = 9, VeryVerbose = 9,
        Vomit = 10,
    }
}
