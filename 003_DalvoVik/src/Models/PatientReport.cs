/*
 * One page of patient report records, each a string-keyed dictionary, with page and record counts.
 */
namespace DalvoVik.Models
{
    public class PatientReport
    {
        public int PageNumber { get; set; }

        public int PageCount { get; set; }

        public int RecordCount { get; set; }
         
        public List<Dictionary<string, object>> Records { get; set; }


    }
}
