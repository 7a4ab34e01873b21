namespace SyvoNia
{
    // Overview: Constants used to name the files written by SoltazoFileOperations
    public class SystemConstants
    {
        // Joins a folder and a file name; "/" works here and on Windows
        public const string const_strFilePathDelimiter = "/";
        // The output is a CSV file
        public const string const_strExtensionOutput_INTERNAL = ".csv";
        /// <summary>
        /// Extension of the error log written by WriteErrorLog.
        /// </summary>
        public const string const_strExtensionLog = ".log";
    }
}
