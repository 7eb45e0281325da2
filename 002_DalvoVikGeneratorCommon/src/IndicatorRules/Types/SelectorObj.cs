/*
 * Pairs a selector string with an action string; SwitchObj holds lists of these.
 */
namespace DalvoVik.Generator.Common.IndicatorRules.Types;

public class SelectorObj
{
    public string Selector { get; set; }
    public string Action { get; set; }
}
