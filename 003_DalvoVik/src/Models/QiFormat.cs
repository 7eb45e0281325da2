/*
 * Format code entries with a result, description and effective and end dates, plus QiValue, a
 * numeric value with its description and an optional warning message.
 */
namespace DalvoVik.Models
{
    public class QiFormat
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Code { get; set; }

        public string FmtResult { get; set; }
        public string Description { get; set; }
        public string FormatType { get; set; }
        public DateTime EffectiveDate { get; set; }
        public DateTime EndDate { get; set; }

    }

       public class QiValue
    {
       

        public int Value { get; set; }
         public string ValueDescription { get; set; }

         public string WarningMessage { get; set; }
       
    }
}
