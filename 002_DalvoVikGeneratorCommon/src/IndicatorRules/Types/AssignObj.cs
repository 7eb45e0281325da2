/*
 * A plain pair of strings: a variable name and its expression.
 */
namespace DalvoVik.Generator.Common.IndicatorRules.Types;

public class AssignObj
{
    public string Variable { get; set; }
    public string Expression { get; set; }
}
