/*
 * Per-version state for generated results and report choices: Init builds a VersionController
 * whose Generated part takes flags from a dictionary and whose ReportSelection holds empty
 * provider and area selections. GetTargetReportSelection and GetReportOption pick the provider or
 * area selection by Business.Target, and TargetReportSelection carries the fields both share.
 */
namespace DalvoVik.Models
{
    public class VersionController
    {
        public Generated Generated { get; set; }
        public ReportSelection ReportSelection { get; set; }

        /// <summary>
        /// defaultFlags must contain PRDAYFlag, MDCFlag and CovidFlag; Generated.Init reads each
        /// with the dictionary indexer, which throws KeyNotFoundException for a missing key.
        /// </summary>
        public static VersionController Init(
            Dictionary<string, int> defaultFlags
        )
        {
            return new VersionController()
            {
                Generated = Generated.Init(defaultFlags),
                ReportSelection = ReportSelection.Init()
            };
        }
    }

    public class Generated
    {
        public Dictionary<string, bool> ModuleGeneratedStatus { get; set; }
        /// <summary>
        /// These initializers apply only when Generated is created without Init, such as by a
        /// deserializer; Init overwrites all three.
        /// </summary>
        public int PRDAYFlag { get; set; } = 1;
        public bool MDCFlag { get; set; } = false;
        public int CovidFlag { get; set; } = 2;
        public Dictionary<string, string> GeneratedFiles { get; set; }

        public static Generated Init(Dictionary<string, int> defaultFlags)
        {
            // MDCFlag becomes true only for a value of 1; with PRDAYFlag 0, MDCFlag 2 and
            // CovidFlag 3 the result is PRDAYFlag 0, MDCFlag false and CovidFlag 3, with empty
            // status and file dictionaries.
            return new Generated()
            {
                ModuleGeneratedStatus = new Dictionary<string, bool>(),
                GeneratedFiles = new Dictionary<string, string>(),
                PRDAYFlag = defaultFlags["PRDAYFlag"],
                MDCFlag = defaultFlags["MDCFlag"] == 1,
                CovidFlag = defaultFlags["CovidFlag"]
            };
        }
    }

    public class ReportSelection
    {
        public ProviderReportSelection ProviderReportSelection { get; set; }
        public AreaReportSelection AreaReportSelection { get; set; }

        /// <summary>
        /// Returns null both for a target other than Provider or Area and when the matching
        /// selection is null; the result is typed as the base class, so reaching provider hospitals
        /// or area states needs a cast.
        /// </summary>
        public TargetReportSelection GetTargetReportSelection(Business.Target target)
        {
            if (target == Business.Target.Provider && ProviderReportSelection != null)
                return ProviderReportSelection;
            else if (target == Business.Target.Area && AreaReportSelection != null)
                return AreaReportSelection;
            else
                return null;
        }

        public DalvoVik.Models.ReportModels.ReportOption GetReportOption(Business.Target target)
        {
            // Init leaves ReportOption null in both selections, so this returns null until one is
            // assigned.
            if (target == Business.Target.Provider && ProviderReportSelection != null)
                return ProviderReportSelection.ReportOption;
            else if (target == Business.Target.Area && AreaReportSelection != null)
                return AreaReportSelection.ReportOption;
            else
                return null;
        }

        public static ReportSelection Init()
        {
            return new ReportSelection()
            {
                ProviderReportSelection = ProviderReportSelection.Init(),
                AreaReportSelection = AreaReportSelection.Init()
            };
        }
    }

    public abstract class TargetReportSelection
    {
        /// <summary>
        /// Shared by provider and area selections; their Init methods fill these lists empty and
        /// leave ReportOption null.
        /// </summary>
        public List<SelectedIndicator> SelectedIndicators { get; set; }
        public List<SelectedDateRange> SelectedDataRange { get; set; }
        public List<string> SelectedStratifierIDs { get; set; }
        public DalvoVik.Models.ReportModels.ReportOption ReportOption { get; set; }
    }

    public class ProviderReportSelection : TargetReportSelection
    {
        public List<string> SelectedHosipitals { get; set; }

        public static ProviderReportSelection Init()
        {
            return new ProviderReportSelection()
            {
                SelectedIndicators = new List<SelectedIndicator>(),
                SelectedHosipitals = new List<string>(),
                SelectedDataRange = new List<SelectedDateRange>(),
                SelectedStratifierIDs = new List<string>(),
                ReportOption = null
            };
        }
    }

    public class AreaReportSelection : TargetReportSelection
    {
        public List<string> SelectedStates { get; set; }
        public string SelectedDenominator { get; set; }

        /// <summary>
        /// Unlike the provider selection, this also leaves SelectedDenominator null.
        /// </summary>
        public static AreaReportSelection Init()
        {
            return new AreaReportSelection()
            {
                SelectedIndicators = new List<SelectedIndicator>(),
                SelectedDataRange = new List<SelectedDateRange>(),
                SelectedStates = new List<string>(),
                SelectedStratifierIDs = new List<string>(),
                SelectedDenominator = null,
                ReportOption = null
            };
        }
    }

    public class SelectedIndicator
    {
        public string module { get; set; }
        public List<string> indicatorIDs { get; set; }
        public bool isSelected { get; set; }
    }

    public class SelectedDateRange
    {
        public int YearID { get; set; }
        public List<int> QuarterIDs { get; set; }
    }
}
