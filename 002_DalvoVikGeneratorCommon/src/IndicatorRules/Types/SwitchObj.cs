/*
 * Holds a switch value plus When and Otherwise lists of SelectorObj pairs.
 */
namespace DalvoVik.Generator.Common.IndicatorRules.Types;

public class SwitchObj
{
    public String SwitchType { get; set; }
    public String Value { get; set; }
    public List<SelectorObj> When { get; set; }
    public List<SelectorObj> Otherwise { get; set; }
}
