/*
 * Runs the PSI plugin on InpatientInput's six stays and checks the flags, the per-hospital rates,
 * the composite, the case-detail XML, the lookup answers and the missing-flags error. ReadCsv,
 * which the PQE and export tests also use, turns an output CSV into one dictionary per row, keyed
 * by header name. The risk-adjust and case-detail tests first call Generate on a fresh folder and
 * then read the files it leaves there.
 */
using Xunit;

namespace DalvoVik.Tests;

public class PsiPluginTests
{
    /// <summary>
    /// Read from PluginHost.Shared, the same way as in the PQE tests.
    /// </summary>
    private static readonly PluginHost Host = PluginHost.Shared;

    /// <summary>
    /// Six stays: 1 flags PS06, 2 flags PS07, 4 flags both, 3 and 5 flag neither, and 6 has a DRG
    /// that is neither medical nor surgical, so it is in no denominator.
    /// </summary>
    internal static string Generate(string folder)
    {
        var input = Path.Combine(folder, "inpatient.csv");
        File.WriteAllLines(input, InpatientInput.InpatientLines);
        // The case-detail test passes this same flag string as its options.
        var errors = Host.Run("PSI", "generate", new() { ["input"] = input, ["saveto"] = folder, ["flags"] = "NDX:3,NPR:1,PRDAY:0,MDC_PROVIDED:1" });
        Assert.Empty(errors);
        return Path.Combine(folder, "PSI_HOSP_MEASURES_OUTFILE_MEAS.csv");
    }

    internal static List<Dictionary<string, string>> ReadCsv(string path)
    {
        // Splits on every comma and strips surrounding quotes, so a field must not contain a comma
        // of its own.
        var lines = File.ReadAllLines(path).Select(l => l.Split(',').Select(v => v.Trim('"')).ToArray()).ToList();
        // Zip pairs header names with a row's values and stops at the shorter of the two, so a
        // short row lacks its last keys; a repeated header name would make ToDictionary throw.
        return lines.Skip(1).Select(v => lines[0].Select(h => h.Trim('"')).Zip(v).ToDictionary(p => p.First, p => p.Second)).ToList();
    }

    [Fact]
    public void GenerateFlagsTheStaysWhoseCodesMeetTheIndicators()
    {
        var folder = PluginHost.NewFolder();
        var rows = ReadCsv(Generate(folder));

        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, rows.Select(r => r["KEY"]));
        // Keys 1 and 4 count for PS06, and key 6 is blank rather than 0.
        Assert.Equal(new[] { "1", "0", "0", "1", "0", "" }, rows.Select(r => r["TPPS06"]));
        Assert.Equal(new[] { "0", "1", "0", "1", "0", "" }, rows.Select(r => r["TPPS07"]));
        // Keys 1 to 5 form the PS06 denominator.
        Assert.Equal(new[] { "1", "1", "1", "1", "1", "" }, rows.Select(r => r["PPPS06"]));
        Assert.True(File.Exists(Path.Combine(folder, "PSI_QuickReport.qualanix")));
    }

    [Fact]
    public void RiskAdjustAndCompositeComputeRatesPerHospital()
    {
        var folder = PluginHost.NewFolder();
        var measures = Generate(folder);
        var errors = Host.Run("PSI", "riskadjust", new() { ["input"] = measures, ["output"] = Path.Combine(folder, "PSI_Provider.csv"), ["indicators"] = "PS06,PS07", ["stratifiers"] = "HOSPID", ["options"] = "" });
        Assert.Empty(errors);

        var observed = ReadCsv(Path.Combine(folder, "PSI_ProvObserved.csv"));
        Assert.Equal(new[] { "H1", "H2", "Total" }, observed.Select(r => r["HOSPID"]));
        // H1 contributes keys 1 to 3 and H2 keys 4 and 5 to the PS06 denominator; key 6 is left
        // out.
        Assert.Equal(new[] { "3", "2", "5" }, observed.Select(r => r["PPPS06"]));
        // H1 has one flagged stay, key 1, out of three, so the rate is 1/3.
        Assert.Equal(1.0 / 3, double.Parse(observed[0]["OPPS06"]), 9);
        // Total PS07 is keys 2 and 4 out of five stays: 2/5 = 0.4.
        Assert.Equal(0.4, double.Parse(observed[2]["OPPS07"]), 9);
        var adjusted = ReadCsv(Path.Combine(folder, "PSI_ProvRA.csv"))[0];
        var expected = double.Parse(adjusted["EPPS06"]);
        Assert.InRange(expected, 0.0001, 0.1);
        // The risk-adjusted rate is observed / expected × 0.002, and 0.002 is the PS06 reference
        // rate that getpopulationref returns.
        Assert.Equal(1.0 / 3 / expected * 0.002, double.Parse(adjusted["RPPS06"]), 9);

        // The composite step reads the risk-adjusted file written just above.
        errors = Host.Run("PSI", "composite", new() { ["input"] = Path.Combine(folder, "PSI_ProvRA.csv"), ["option"] = "95", ["stratifiers"] = "HOSPID" });
        Assert.Empty(errors);
        var composite = ReadCsv(Path.Combine(folder, "PSI_Provider_Composite.csv"));
        Assert.Equal(new[] { "H1", "H2", "Total" }, composite.Select(r => r["HOSPID"]));
        // The composite file repeats H1's PS06 risk-adjusted rate with the same text.
        Assert.Equal(adjusted["RPPS06"], composite[0]["PSI6 Risk-adjusted rates"]);
        Assert.True(double.Parse(composite[0]["Composite Rate or Ratio"]) > 1);
    }

    [Fact]
    public void CaseDetailWritesTheXmlOfAFlaggedStay()
    {
        var folder = PluginHost.NewFolder();
        Generate(folder);
        var parameters = new Dictionary<string, string> { ["input"] = Path.Combine(folder, "inpatient.csv"), ["output"] = folder, ["row"] = "2", ["indicator"] = "PS06", ["columns"] = "Key,LOS,ROW,SEX,AGE,DRG", ["options"] = "NDX:3,NPR:1,PRDAY:0,MDC_PROVIDED:1" };
        var errors = Host.Run("PSI", "casedetail", parameters);
        Assert.Empty(errors);
        // new(parameters) copies the dictionary before one entry is overridden, so each case
        // breaks a single parameter and the next case starts from the valid set again; each case
        // must yield exactly one error.
        foreach (var (key, value, error) in new[] { ("input", Path.Combine(folder, "none.csv"), "Error: Can not find the input file."), ("output", Path.Combine(folder, "none"), "Error: Can not find the output folder."), ("row", "two", "Error: Invalid row number or row number not provided.") })
            Assert.Equal(new[] { error }, Host.Run("PSI", "casedetail", new(parameters) { [key] = value }));
        var xml = File.ReadAllText(Path.Combine(folder, "CaseDetail_PS06_row2.xml"));
        Assert.Contains("Secondary Diagnosis above matches a Diagnosis in set IATROID", xml);
        Assert.Contains("Case is flagged for the numerator", xml);
        Assert.Contains("<td3>X0100 - Sample iatrogenic pneumothorax, secondary diagnosis,Diagnosis</td3>", xml);
    }

    [Fact]
    public void LookupsAnswerWhatTheDataFilesHold()
    {
        var indicators = Host.Result<DalvoVik.Generator.Common.Indicators.Models.IndicatorsList>("PSI", "getindicatorslist", new() { ["target"] = "Provider" });
        Assert.Equal(new[] { "PS06", "PS07" }, indicators.Indicators.Select(i => i.indID));
        Assert.Contains("AGECAT", Host.Result<string>("PSI", "getstratifiers"));
        var codes = Host.Result<List<DalvoVik.Generator.Common.QIFormats.QIFormat>>("PSI", "getstratifiercodelist", new() { ["stratifiers"] = "SEXCAT" });
        // SEXCAT descriptions come back as Male, then Female.
        Assert.Equal(new[] { "Male", "Female" }, codes.Select(c => c.Description));
        var codeSet = Newtonsoft.Json.Linq.JObject.Parse(Host.Result<string>("PSI", "getcodelist", new() { ["codename"] = "IATROID" }));
        Assert.Equal("Sample iatrogenic pneumothorax diagnosis codes", (string)codeSet["SetNameDescription"]);
        Assert.Equal("X0100", (string)codeSet["QIFormats"][0]["Code"]);
        Assert.Equal("Alder County, XA", Host.Result<Dictionary<string, Dictionary<string, string>>>("PSI", "getcountyname")["MAREA"]["91001"]);
        Assert.Contains("\"RP\"", Host.Result<string>("PSI", "getreportvariablelist"));
        Assert.Contains("PS15", Host.Result<string>("PSI", "getcompositeindicatorlist"));
        Assert.Equal(0.002, Host.Result<Dictionary<string, double>>("PSI", "getpopulationref")["PS06"]);
    }

    [Fact]
    public void GenerateWithoutItsFlagsRaisesTheErrorEvent()
    {
        var folder = PluginHost.NewFolder();
        var errors = Host.Run("PSI", "generate", new() { ["input"] = Path.Combine(folder, "none.csv"), ["saveto"] = folder, ["version"] = "2024" });
        // Contains rather than Equal: the test requires only that this message be among the errors
        // returned.
        Assert.Contains("Error: Flags are not provided", errors);
    }
}
