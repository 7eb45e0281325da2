/*
 * Default report format flags, two as integers and one bool, with COVID option texts and warning.
 */
namespace DalvoVik.Models
{
    public class DefaultOption
    {
        public bool MDCFlag { get; set; }
        public int PRDAYFlag { get; set; }
        public int CovidFlag { get; set; }
        public List<string> CovidOptionTxt { get; set; }
        public string CovidWarningTxt { get; set; }
    }
}
