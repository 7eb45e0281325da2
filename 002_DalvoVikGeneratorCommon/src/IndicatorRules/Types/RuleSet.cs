/*
 * Names a set and keeps its rules as raw strings.
 */
namespace DalvoVik.Generator.Common.IndicatorRules.Types;

public class RuleSet
{
    public string Name { get; set; }
    public List<string> Rules { get; set; }
}
