/*
 * A staged value in a target column with its occurrence count and mapped QI id and text.
 */
namespace DalvoVik.Models
{
    public class StageValue
    {
        public string TargetColumn { get; set; }
        public string Value { get; set; }
        public int NumberOfOccurences { get; set; }
        public int QiMappedId { get; set; }
        public string QiMappedTxt { get; set; }
    }
}
