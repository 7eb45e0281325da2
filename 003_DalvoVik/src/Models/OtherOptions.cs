/*
 * Miscellaneous settings read from a JSON string, falling back to defaults when the string is
 * empty or fails to parse.
 */
using DalvoVik.Constants;

namespace DalvoVik.Models
{
    public class OtherOptions
    {
        public string SelSeparator { get; set; }
        public int? MaxHospitals { get; set; }
        public bool? EnableThresholdWarnings { get; set; }
        public int MaxDiags { get; set; }
        public int MaxProcs { get; set; }

        public static OtherOptions GetValueOrDefault(string value)
        {
            var defaultOptions = new OtherOptions
            {
                SelSeparator = QiConstants.TextFileTextSeparator,
                MaxHospitals = 900,
                EnableThresholdWarnings = false,
                MaxDiags = 35,
                MaxProcs = 30
            };
            try
            {
                if (!String.IsNullOrEmpty(value))
                {
                    // A parsed object is used as is, so keys absent from the JSON leave MaxDiags
                    // and MaxProcs at zero and the nullable and string members null, not 35, 30,
                    // 900 or the separator constant.
                    return Newtonsoft.Json.JsonConvert.DeserializeObject<OtherOptions>(value);
                }
            }
            catch { }
            return defaultOptions;
        }
    }
}
