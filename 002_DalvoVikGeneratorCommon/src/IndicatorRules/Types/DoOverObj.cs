namespace DalvoVik.Generator.Common.IndicatorRules.Types;

/// <summary>
/// Loop over every value of a list element, named in DoIterator, running Statement for each.
/// </summary>
public class DoOverObj
{
    // do object specific to element of type:'list'"
    // <operators.with(elem, "PRINCDIAG", PrinDiag_Row, DischargeRowData.Dict).DoOver()>
    //<opif op="eq" then="out.error"><item>0</item>
    //    <do over = "PRINCDIAG">
    //        <funcs.exlfrule(prindiag, priproc, "ExcludeTrauma", "prindiag,priproc", "out,inp,skip")></funcs.exlfrule>
    //    </do>
    //    </opif></operators.with>

    public string DoIterator { get; set; }
    /// <summary>
    /// Nested statements of any rule type, so items must be type-checked.
    /// </summary>
    public List<object> Statement { get; set; }
}
