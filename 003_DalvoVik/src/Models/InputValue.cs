/*
 * A distinct input value with its count and optional QI mapping code and text.
 */
namespace DalvoVik.Models
{
    public class InputValue
    {
        public string Value { get; set; }
        public int Count { get; set; }
        public int? QiMapping { get; set; }
        public string QiMappingTxt { get; set; }
    }
}
