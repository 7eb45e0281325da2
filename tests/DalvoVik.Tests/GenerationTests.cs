/*
 * Runs against the generated Inpatient and Emergency fixtures and checks the plugin output files,
 * the quick report figures, the hospital table and the cancelling of a second generation.
 */
using Xunit;

namespace DalvoVik.Tests;

/// <summary>
/// xUnit builds InpatientGenerated once for this class, so all three tests share one loaded and
/// generated session.
/// </summary>
public class InpatientGenerationTests(InpatientGenerated flow) : IClassFixture<InpatientGenerated>
{
    [Fact]
    public void GenerationRunsThePsiPluginOnTheLoadedRows()
    {
        Assert.Empty(flow.Answers["GetMissingRequiredFields"]["missing_required_fields_list"]);
        Assert.Equal(100, (int)flow.Statuses[^1]["PercentProcessed"]);
        Assert.False((bool)flow.Statuses[^1]["HasError"]);
        var rows = PsiPluginTests.ReadCsv(Path.Combine(flow.Output, "PSI_HOSP_MEASURES_OUTFILE_MEAS.csv"));
        // Expects six output rows, matching the six records the quick report counts, with empty
        // values in the last row.
        Assert.Equal(new[] { "1", "0", "0", "1", "0", "" }, rows.Select(r => r["TPPS06"]));
        Assert.Equal(new[] { "0", "1", "0", "1", "0", "" }, rows.Select(r => r["TPPS07"]));
        Assert.True(File.Exists(Path.Combine(flow.Output, "PSI_Hospital.qualanix")));
    }

    [Fact]
    public void QuickReportShowsTheGeneratedCounts()
    {
        var report = ProgramHost.Post(flow.Client, "QuickReportService/GetQReport", new { });
        Assert.Equal(6, (int)report["resultData"]["number_of_records"]);
        var psi06 = report["resultData"]["provider_section"].First(s => (string)s["indicator"] == "PSI06");
        // Two of five qualifying rows gives a rate of 0.4, which is sent as an eight-decimal
        // string.
        Assert.Equal((2, "5", "0.40000000"), ((int)psi06["numerator"], (string)psi06["denominator"], (string)psi06["rate"]));
        var saved = ProgramHost.Post(flow.Client, "QuickReportService/SaveQuickReportReact", new { name = "quick", format = ".csv" });
        Assert.Contains("\"PSI07\",\"Central Venous Catheter-Related Blood Stream Infection Rate (sample)\",2,5,0.40000000,0.001500", File.ReadAllText((string)saved["filepath"]));
    }

    [Fact]
    public void HospitalTableListsTheHospitalsAndKeepsAChange()
    {
        // H1 is expected to exist already and H3 to be new, which gives the one update and one
        // insert checked below.
        var upload = new MultipartFormDataContent
        {
            { new StringContent("hospitals.csv"), "fileName" },
            { new ByteArrayContent(System.Text.Encoding.UTF8.GetBytes("HOSPID,PSTCO,NAME\nH1,91001,Alder General\nH3,91003,Birch Clinic\n")), "file", "hospitals.csv" }
        };
        flow.Client.PostAsync("/api/FileUploadService/UploadHospitalFile", upload).Result.EnsureSuccessStatusCode();
        var loaded = ProgramHost.Post(flow.Client, "HospitalTableService/LoadFile", new { options = new { fileName = "hospitals.csv", isOverwrite = true, isEntire = true, isCleanup = false } });
        Assert.Equal("1 updated, 1 inserted, 0 skipped", (string)loaded["msg"]);

        var table = ProgramHost.Get(flow.Client, "HospitalTableService/GetHospitalTable")["options"];
        // Each entry reads hospid:numDischarges:county. H2 comes only from the loaded data, so its
        // county is Unknown, and H3, added by the file, has no discharges.
        Assert.Equal(new[] { "H1:3:XA - Alder County", "H2:3:Unknown", "H3:0:XA - Birch County" }, table.Select(h => $"{h["hospid"]}:{h["numDischarges"]}:{h["county"]}"));
        var h2 = table.First(h => (string)h["hospid"] == "H2");
        h2["hospname"] = "Cedar Regional";
        // FIPSTATE maps state code 92 to XB, so after the save, county 92001 is expected to read
        // XB - Cedar County. The row is flagged as edited.
        h2["hospstco"] = "92001";
        h2["isEdited"] = true;
        ProgramHost.Post(flow.Client, "HospitalTableService/SaveHospitalTable", new { table });
        h2 = ProgramHost.Get(flow.Client, "HospitalTableService/GetHospitalTable")["options"].First(h => (string)h["hospid"] == "H2");
        Assert.Equal(("Cedar Regional", "XB - Cedar County"), ((string)h2["hospname"], (string)h2["county"]));
    }
}

/// <summary>
/// One generated Emergency session, shared by its test, which then starts and cancels a further
/// run.
/// </summary>
public class EmergencyGenerationTests(EmergencyGenerated flow) : IClassFixture<EmergencyGenerated>
{
    [Fact]
    public void GenerationRunsThePqePluginTheQuickReportShowsItsCountsAndASecondRunCanBeCancelled()
    {
        Assert.Equal(100, (int)flow.Statuses[^1]["PercentProcessed"]);
        var rows = PsiPluginTests.ReadCsv(Path.Combine(flow.Output, "PQE_AREA_MEASURES_OUTFILE_MEAS.csv"));
        // Only two rows have TAQE01 set, which matches the PQE01 numerator of 2 below.
        Assert.Equal(new[] { "1", "", "", "1", "", "" }, rows.Select(r => r["TAQE01"]));
        var area = ProgramHost.Post(flow.Client, "QuickReportService/GetQReport", new { })["resultData"]["area_section"];
        Assert.Equal(new[] { "PQE01:2", "PQE02:1", "PQE03:0", "PQE04:0", "PQE05:0" }, area.Select(a => $"{a["indicator"]}:{a["numerator"]}"));

        // A second run, cancelled.
        ProgramHost.Post(flow.Client, "GenerateIndicatorsService/StartGeneration", new { });
        ProgramHost.Post(flow.Client, "GenerateIndicatorsService/CancelGeneration", new { });
        // Waits two seconds for the cancel to take effect before reading the status.
        Thread.Sleep(2000);
        Assert.Contains("Cancel Generator Process.", (string)ProgramHost.Get(flow.Client, "GenerateIndicatorsService/GetStatus")["ErrorMsg"]);
        // After the cancel, the PQE module is expected to be disabled.
        Assert.False((bool)ProgramHost.Get(flow.Client, "GenerateIndicatorsService/GetModuleStatusReact")["PQE"]["enable"]);
    }
}
