/*
 * Static settings for the trace listener: a folder and file filter it watches for config changes,
 * and the category names it filters on.
 */
namespace Dorneno.ErrorHandling
{
    public class DynamicLoader
    {
        /// <summary>
        /// Both this and Extension must be non-empty, and set before a listener is constructed, or
        /// no watcher is created.
        /// </summary>
        public static string ConfigFilePath = string.Empty;
        public static string Extension = string.Empty;

    }


    public static class LogLevels
    {
        /// <summary>
        /// The listener compares categories case-sensitively, so callers must pass these exact
        /// strings.
        /// </summary>
        public const string INFO = "Info";
        public const string ERROR = "Error";
        public const string CRITICAL = "Critical";
        public const string WARNING = "Warning";

    }
}
