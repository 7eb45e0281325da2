/*
 * Holds a condition string plus untyped lists for the action, else and else-if branches; nothing
 * here checks their contents.
 */
namespace DalvoVik.Generator.Common.IndicatorRules.Types;

public class IfStatementObj
{
    public String Condition { get; set; }
    public String Text { get; set; }
    public List<object> Action { get; set; }
    public List<object> Else { get; set; }
    public List<object> ElseIf { get; set; }
}
