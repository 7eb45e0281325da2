//<do iterator="i" start="DischargeRowData.Dict[PRINCPROC].length -1" end="0">

namespace DalvoVik.Generator.Common.IndicatorRules.Types;

/// <summary>
/// Start and End stay unevaluated expression strings; Statement holds nested objects with no fixed
/// type.
/// </summary>
public class DoObj
{
    public string DoIterator { get; set; }
    public string Start { get; set; }
    public string End { get; set; }
    public List<object> Statement { get; set; }

}
