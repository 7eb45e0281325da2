/*
 * Collects report settings as settable booleans, strings and ints. It offers a factory that
 * returns an instance with every property at its default. A helper maps a boolean to one of two
 * population descriptions.
 */
namespace DalvoVik.Models.ReportModels
{
    public class ReportOption
    {            
       /// <summary>
       /// CI_90 and CI_95 are independent booleans, and so are IndicatorsInColumns and
       /// IndicatorsInRows, so nothing in this type stops both of a pair from being true.
       /// </summary>
       public bool CI_90 { get; set; }
       public bool CI_95 { get; set; }        
       public bool CalcRiskAdjustPovcat { get; set; }
       public bool CalculateTotals { get; set; }
       public bool CellSuppression { get; set; }
       /// <summary>
       /// Decimals, NumCellsToSuppress and RatesPer are strings, so turning them into numbers is
       /// left to callers.
       /// </summary>
       public string Decimals { get; set; }       
       public bool ExpectedRates { get; set; }
       public bool ExportTitle { get; set; }
       public bool IncludeIndicatorName { get; set; }
       public bool IndicatorsInColumns { get; set; }
       public bool IndicatorsInRows { get; set; }
       public string NumCellsToSuppress { get; set; }       
       public bool OE_Ratio { get; set; }
       public bool ObservedRates { get; set; }
       public string RatesPer { get; set; }
       public bool RatesRaw { get; set; }
       public bool RatesScaled { get; set; }       
       public bool RefPopRate { get; set; }
       public bool ReportConfidenceInterval { get; set; }
       public bool RiskAdjustedRates { get; set; }
       public bool ShowFIPSCode { get; set; }
       public bool ShowFIPSName { get; set; }
       public bool SmoothedRates { get; set; }
       public string Title { get; set; }
       /// <summary>
       /// UseCountyPopOnly and UseTotalPop are separate flags. GetPopulationText takes only one
       /// boolean, so callers choose which of the two to pass.
       /// </summary>
       public bool UseCountyPopOnly { get; set; }
       public bool UseTotalPop { get; set; }
       public bool cbxUsePOA { get; set; }
       public bool cbxUsePOAEnabled { get; set; }
       public bool CalcRiskAdjustOERefPop { get; set; }
       public int CovidFlag { get; set; }
       public int PRDAYFlag { get; set; }
       public bool MDCFlag { get; set; }
        public string PopulationYear { get; set; }
        public string SelectedStates { get; set; }
        /// <summary>
        /// Equivalent to the constructor: the booleans are false, the ints are zero and the strings
        /// are null.
        /// </summary>
        public static ReportOption Init()
        {
            return new ReportOption();
        }

        /// <summary>
        /// Chooses between two fixed sentences: true gives the total population of each state or
        /// metro area, and false gives only the counties with discharge records.
        /// </summary>
        public static string GetPopulationText(bool flag)
        {
            string res = "Not Select";           
            if (flag)
                res = "Use the total population of each state or metro area.";
            else
                res = "Include only the population of counties with discharge records.";
            return res;
        }
    }
}
