/*
 * Runs the PQE plugin through the shared plugin host and checks the files it writes and its lookup
 * answers, then tests two helpers directly: the merge sorter and the PUT, SUBSTR and INPUT macros.
 * Generate writes seven emergency visits and runs the plugin's generate step. The risk-adjust and
 * case-detail tests call it first and work on the files it leaves behind. Every test that writes
 * files takes a fresh folder from PluginHost.NewFolder, so one test's output never feeds another.
 */
using Xunit;

namespace DalvoVik.Tests;

public class PqePluginTests
{
    /// <summary>
    /// Read once into a static field, so every test in the class uses the same host object.
    /// </summary>
    private static readonly PluginHost Host = PluginHost.Shared;

    /// <summary>
    /// Seven visits, written out of order: 1 and 4 count for PQ01 (dental, age 5 and over), 2
    /// counts for PQ02 (heart failure, age 40 and over), 3 is a dental visit with facial trauma,
    /// 5 is too young for PQ02, 6 lives outside the hospital's state and 7 is not an ED visit.
    /// </summary>
    internal static string Generate(string folder)
    {
        // The header names the county column PSTCO, and the VISITLINK values carry a V prefix,
        // unlike the lines of EmergencyInput.
        var input = Path.Combine(folder, "emergency.csv");
        File.WriteAllLines(input, new[]
        {
            "KEY,HOSPID,AGE,FEMALE,HOSPST,PSTCO,VISITLINK,DAYSTOEVENT,YEAR,DQTR,LOS,DIED,EDADMIT,HCUP_ED,DX1,DX2",
            "4,E1,60,0,XA,91003,V4,10,2023,2,0,0,0,1,Y0100,",
            "2,E1,70,1,XA,91001,V2,20,2023,1,0,0,0,1,Y1100,",
            "1,E1,30,1,XA,91001,V1,10,2023,1,0,0,0,1,Y0100,",
            "3,E1,25,0,XA,91001,V3,15,2023,1,0,0,0,1,Y0100,Y0900",
            "5,E2,20,1,XA,91003,V5,30,2023,3,0,0,0,1,Y1100,",
            "6,E2,50,0,XA,92001,V6,40,2023,3,0,0,0,1,Y0100,",
            "7,E2,45,1,XA,91001,V7,50,2023,4,0,0,0,0,Y0100,"
        });
        // Any error the generate step raises fails the test here, before callers read the output.
        var errors = Host.Run("PQE", "generate", new() { ["input"] = input, ["saveto"] = folder, ["flags"] = "NDX:2" });
        Assert.Empty(errors);
        return Path.Combine(folder, "PQE_AREA_MEASURES_OUTFILE_MEAS.csv");
    }

    [Fact]
    public void GenerateSortsTheVisitsAndCountsThoseThatMeetTheIndicators()
    {
        var folder = PluginHost.NewFolder();
        var rows = PsiPluginTests.ReadCsv(Generate(folder));

        // Output rows come in key order, and key 7 is absent.
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, rows.Select(r => r["KEY"]));
        // Where an indicator doesn't count a visit the cell is blank, not 0.
        Assert.Equal(new[] { "1", "", "", "1", "", "" }, rows.Select(r => r["TAQE01"]));
        Assert.Equal(new[] { "", "1", "", "", "", "" }, rows.Select(r => r["TAQE02"]));
        // Only keys 3 and 6, the facial-trauma and out-of-state visits, carry non-zero exclusion
        // values.
        Assert.Equal(new[] { "0", "0", "3", "0", "0", "1" }, rows.Select(r => r["EXCLUDEQE01"]));
        // The numerator counts are JSON keyed by a composite area string, and each key maps
        // indicator names to counts.
        var counts = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, double>>>(File.ReadAllText(Path.Combine(folder, "PQE_NumeratorCount.qualanix")));
        // TAPQ01 summed over all keys is 2: visits 1 and 4.
        Assert.Equal(2, counts.Values.Sum(c => c["TAPQ01"]));
        Assert.Equal(1, counts["91001,15,2"]["TAPQ02"]);
    }

    [Fact]
    public void RiskAdjustComputesAreaRatesFromCountsAndPopulations()
    {
        var folder = PluginHost.NewFolder();
        var measures = Generate(folder);
        // Options are a pipe-separated list of NAME:value pairs.
        var errors = Host.Run("PQE", "riskadjust", new() { ["input"] = measures, ["output"] = Path.Combine(folder, "PQE_Area.csv"), ["indicators"] = "PQ01,PQ02", ["stratifiers"] = "MAREA", ["options"] = "POPYEAR:2023|USE_SES:0|Calibration_OE:1" });
        Assert.Empty(errors);

        var observed = PsiPluginTests.ReadCsv(Path.Combine(folder, "PQE_AreaObserved.csv"));
        Assert.Equal(new[] { "91001", "91003", "Total" }, observed.Select(r => r["MAREA"]));
        // Key 1 lives in 91001 and key 4 in 91003, so each county has one PQ01 visit and the total
        // is 2.
        Assert.Equal(new[] { "1", "1", "2" }, observed.Select(r => r["TAPQ01"]));
        // County 91001's population aged 5 and over in 2023, both sexes: the POPFILE rows of age groups 2 to 18.
        Assert.Equal("72233", observed[0]["PAPQ01"]);
        // The observed rate is the numerator over the population, 1 / 72233, checked to 12 decimal
        // places.
        Assert.Equal(1 / 72233.0, double.Parse(observed[0]["OAPQ01"]), 12);
        var adjusted = PsiPluginTests.ReadCsv(Path.Combine(folder, "PQE_AreaRA.csv"))[0];
        // The risk-adjusted rate is observed / expected × 0.02, and 0.02 is the PQ01 reference
        // rate that getpopulationref returns below.
        Assert.Equal(1 / 72233.0 / double.Parse(adjusted["EAPQ01"]) * 0.02, double.Parse(adjusted["RAPQ01"]), 9);
        Assert.Contains("91001", File.ReadAllText(Path.Combine(folder, "Area_Combined.csv")));
    }

    [Fact]
    public void CaseDetailWritesTheXmlOfACountedVisit()
    {
        var folder = PluginHost.NewFolder();
        Generate(folder);
        // Case detail reads the raw input rather than the measures file, and names its output
        // after the indicator and the row.
        var errors = Host.Run("PQE", "casedetail", new() { ["input"] = Path.Combine(folder, "emergency.csv"), ["output"] = folder, ["row"] = "2", ["indicator"] = "QE01", ["columns"] = "Key,ROW,FEMALE,AGE,PSTCO2,RESIDENT,YEAR,DQTR" });
        Assert.Empty(errors);
        var xml = File.ReadAllText(Path.Combine(folder, "CaseDetail_QE01_row2.xml"));
        Assert.Contains("Visits for Non-Traumatic Dental Conditions in ED", xml);
        Assert.Contains("Any Diagnosis above matches a Diagnosis in set TraumaToFace", xml);
        Assert.Contains("<td1>Y0100</td1>", xml);
    }

    [Fact]
    public void LookupsAnswerWhatTheDataFilesHold()
    {
        var indicators = Host.Result<DalvoVik.Generator.Common.Indicators.Models.IndicatorsList>("PQE", "getindicatorslist", new() { ["target"] = "Area" });
        // Five area indicators, in this order.
        Assert.Equal(new[] { "PQ01", "PQ02", "PQ03", "PQ04", "PQ05" }, indicators.Indicators.Select(i => i.indID));
        Assert.Equal("2023", Host.Result<List<string>>("PQE", "getdenominators")[0]);
        Assert.Contains("AK,AR", Host.Result<string>("PQE", "getstateswithvisitlinks"));
        Assert.Contains("MAREA", Host.Result<string>("PQE", "getstratifiers"));
        Assert.Equal(18, Host.Result<List<DalvoVik.Generator.Common.QIFormats.QIFormat>>("PQE", "getstratifiercodelist", new() { ["stratifiers"] = "POPCAT" }).Count);
        var codeSet = Newtonsoft.Json.Linq.JObject.Parse(Host.Result<string>("PQE", "getcodelist", new() { ["codename"] = "HEARTFAILURE" }));
        Assert.Equal("Y1100", (string)codeSet["QIFormats"][0]["Code"]);
        Assert.Equal("Sample heart failure diagnosis codes", (string)codeSet["SetNameDescription"]);
        // 92001 lies in XB while the hospitals in the input are in XA, which makes visit 6 the
        // out-of-state case.
        Assert.Equal("Cedar County, XB", Host.Result<Dictionary<string, Dictionary<string, string>>>("PQE", "getcountyname")["MAREA"]["92001"]);
        Assert.Contains("\"RA\"", Host.Result<string>("PQE", "getreportvariablelist"));
        Assert.Equal(0.02, Host.Result<Dictionary<string, double>>("PQE", "getpopulationref")["PQ01"]);
    }

    [Fact]
    public void RiskAdjustWithoutItsOptionsRaisesTheErrorEvent()
    {
        var folder = PluginHost.NewFolder();
        var errors = Host.Run("PQE", "riskadjust", new() { ["input"] = Path.Combine(folder, "none.csv"), ["output"] = folder, ["indicators"] = "PQ01", ["stratifiers"] = "MAREA" });
        // With no options entry, the step returns exactly this one error.
        Assert.Equal(new[] { "Error: List of options was not provided" }, errors);
    }

    [Fact]
    public async Task MergeSorterSortsAFileOfSeveralChunksAndKeepsItsHeaderFirst()
    {
        var folder = PluginHost.NewFolder();
        // 7919 shares no factor with 500, so i × 7919 mod 500 gives each key a distinct sort
        // position and the keys 1 to 500 come out shuffled.
        var keys = Enumerable.Range(1, 500).OrderBy(i => (i * 7919) % 500).ToList();
        var source = Path.Combine(folder, "unsorted.csv");
        File.WriteAllLines(source, new[] { "KEY,NAME" }.Concat(keys.Select(k => $"{k},name{k}")));
        // FileSize is set small so the file is split into several chunks, which are merged at most
        // three at a time. The expected output puts 2 before 10, so the comparer on column 0 must
        // order the keys as numbers.
        var options = new MelleRa.Helpers.Sorter.MergeSorterOptions
        {
            FileLocation = folder,
            FileContainsHeader = true,
            Split = new() { FileSize = 200 },
            Sort = new() { Comparer = new MelleRa.Helpers.Sorter.MultiColumnSort(new List<int> { 0 }) },
            Merge = new() { FilesPerRun = 3 }
        };
        // Collects each progress value; the last one must be 100.
        var reported = new List<double>();
        var target = Path.Combine(folder, "sorted.txt");
        using (var source_ = File.OpenRead(source))
        using (var writer = new StreamWriter(target))
            await new MelleRa.Helpers.Sorter.MergeSorter(options).Sort(source_, writer, new SynchronousProgress(reported.Add));

        var lines = File.ReadAllLines(target);
        Assert.Equal("KEY,NAME", lines[0]);
        Assert.Equal(Enumerable.Range(1, 500).Select(k => $"{k},name{k}"), lines.Skip(1));
        Assert.Equal(100, reported.Last());
        // No .unsorted, .sorted or .tmp intermediate file may be left in the folder.
        Assert.Empty(Directory.GetFiles(folder).Where(f => f.EndsWith(".unsorted") || f.EndsWith(".sorted") || f.EndsWith(".tmp")));
    }

    [Fact]
    public void MacrosCutAndFormatValuesToTheAskedWidth()
    {
        var operators = new MelleRa.Helpers.Operators();
        // PUT cuts 12345 to width 3 and leaves 7 at width 1.
        Assert.Equal(("123", "7"), (MelleRa.Macros.Macro.PUT(operators, "12345", "3"), MelleRa.Macros.Macro.PUT(operators, "7", "1")));
        // SUBSTR past the end returns what there is, INPUT keeps an empty value empty, and 5 with
        // format 2.2 becomes 5.00.
        Assert.Equal(("9", "", "5.00"), (MelleRa.Macros.Macro.SUBSTR("9", "1", "2"), MelleRa.Macros.Macro.INPUT("", "2.2"), MelleRa.Macros.Macro.INPUT("5", "2.2")));
    }

    /// <summary>
    /// Progress&lt;T&gt; would post reports to the captured context or to the thread pool, possibly
    /// after the await has finished; this class calls back inline instead.
    /// </summary>
    private sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
