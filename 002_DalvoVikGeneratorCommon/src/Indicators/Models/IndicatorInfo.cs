/*
 * Plain data holders: GetIndicatorList fills one Indicator for each matching row of the indicator
 * list, one IndicatorCategory for each row and grouping value, and an IndicatorsList bundling both
 * with the requested modules.
 */
namespace DalvoVik.Generator.Common.Indicators.Models;

public class Indicator
{
    /// <summary>
    /// Filled as the module's first two characters plus the indicator number, for example "IQ08".
    /// </summary>
    public string indID { get; set; }
    public string module { get; set; }
    public string indicatorNumber { get; set; }
    public string target{ get; set; }
    public string name { get; set; }
    /// <summary>
    /// GetIndicatorList stores column 9 of the file here, not the display text; that text goes into
    /// name.
    /// </summary>
    public string displayName { get; set; }
    public int displayOrder { get;set;}
    public string description { get; set; }
    public string moduleInSAS { get; set; }
    public string moduleForND { get; set; }
    public string indLabel { get; set; }
}

public class IndicatorCategory
{
    public string level1 { get; set; }
    public string level2 { get; set; }
    public string moduleName { get; set; }
    public string indicatorNumber { get; set; }
    public string moduleDesc { get; set; }
    public string displayName { get; set; }
    public int displayOrder { get;set;}

}

public class IndicatorsList
{
    /// <summary>
    /// Each collection starts as an empty list, so a new instance has no null lists until one is
    /// assigned.
    /// </summary>
    public IList<Indicator> Indicators { get; set; } = new List<Indicator>();

    public IList<IndicatorCategory> Categories { get; set; } = new List<IndicatorCategory>();

    public IList<string> Modules { get; set; } = new List<string>();

}
