/*
 * Logging settings read from a JSON string, with built-in defaults used when the string is empty
 * or cannot be parsed.
 */
namespace DalvoVik.Models
{
    public class LoggingOptions
    {
        public bool SaveLog { get; set; }
        public string SaveLogFile { get; set; }
        public int MaxLogSize { get; set; }
        public int ErrorMsg { get; set; }
        public int TotalErrorMsg { get; set; }
        public int FreqMsg { get; set; }
        public bool LogQuery { get; set; }

        public static LoggingOptions GetValueOrDefault(string value, string userDir)
        {
            // Built before the try, so a failure in Global.SessionLogFilePath is not caught here.
            var defaultOptions = new LoggingOptions
            {
                SaveLog = true,
                MaxLogSize = 400000,
                SaveLogFile = Global.SessionLogFilePath(userDir),
                LogQuery = false,
                FreqMsg = 25000,
                ErrorMsg = 10,
                TotalErrorMsg = 150
            };
            try
            {
                if (!string.IsNullOrEmpty(value))
                {
                    // A parsed object replaces the defaults wholesale: keys missing from the JSON
                    // become false, zero or null, not the default values.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<LoggingOptions>(value);
                }
            }
            catch { }
            return defaultOptions;
        }
    }
}
