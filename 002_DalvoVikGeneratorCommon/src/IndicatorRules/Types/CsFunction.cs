// Processing <function><opif op="when." then="gen."><item> <maps set="&ExcludeALCOH"/></item>
// <operators.with(elem, "PRINCDIAG", PrinDiag_Row, DischargeRowData.Dict).DoOver()> 
// <funcs.exlfrule(to, prindiag, priproc, "ExcludeALCOH", "prindiag,priproc", "out,inp,skip")></operators.with></opif>
// </function>

namespace DalvoVik.Generator.Common.IndicatorRules.Types;

/// <summary>
/// A function in the rule model: its parameters, body and, for specialized kinds, a type with its
/// own arguments.
/// </summary>
public class CsFunction
{
    public string Name { get; set; }
    public List<string> InputParamters { get; set; }
    public List<string> OutputParamters { get; set; }

    public List<string> UnionParamters { get; set; }
    /// <summary>
    /// Holds mixed statement objects, so readers must test each item's type.
    /// </summary>
    public List<object> Logic { get; set; }
    public Dictionary<string, List<string>> FunctionDictionary { get; set; }

    // to support more specialized functions
    // fn, NumbertoText, num, 1, Subtract, AGE, num
    // fn, DictionaryLookup, <name of dictionary>,< name of key>, AGEDAY
    public string FunctionType { get; set; }
    // variables specific to the function type
    public List<string> Args { get; set; }
}
