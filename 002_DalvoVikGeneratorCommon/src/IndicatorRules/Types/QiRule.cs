/*
 * Holds one operator call captured by ParseRule; fields a pattern does not capture stay null or
 * empty.
 */
namespace DalvoVik.Generator.Common.IndicatorRules.Types;

public class QiRule
{
    public string Operator { get; set; }
    public string Macro { get; set; }
    public string CompareTo { get; set; }
    public string Element { get; set; }
    public string CompareEvaluator { get; set; }
}
