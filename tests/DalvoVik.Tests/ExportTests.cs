/*
 * Drives the export and report-template endpoints through the fixture's HTTP client and checks
 * what they write to disk. In the export test each step builds on the last: the raw-data CSV path
 * and the mapping path returned by the server are registered in the My Exports list, read back,
 * downloaded and deleted, so an early failure shows up in later assertions too. The template test
 * runs an area report, saves its settings as a template, changes the settings and reruns the
 * template to compare the figures.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalvoVik.Tests;

/// <summary>
/// xUnit builds one InpatientGenerated instance for this class; only its Client is used here.
/// </summary>
public class ExportTests(InpatientGenerated flow) : IClassFixture<InpatientGenerated>
{
    [Fact]
    public void DataAndMappingExportsReadBackAndAreListedInMyExports()
    {
        // The options object comes from the server, is changed in place and posted back whole, so
        // every other option keeps the value the server gave it.
        var options = ProgramHost.Get(flow.Client, "ExportFuncServices/GetExportDataOptions");
        options["Comorbidities"] = true;
        // The data field of the response is the full path of the written CSV; below it is also the
        // FilePath key in the My Exports list.
        var data = (string)ProgramHost.Post(flow.Client, "ExportFuncServices/ExportDataReact", new { Options = options, format = ".csv", name = "rawdata", description = "raw data" })["data"];
        // Read once rather than polled, so the export must already be finished when
        // ExportDataReact returns.
        Assert.True((bool)ProgramHost.Get(flow.Client, "ExportFuncServices/GetExportDataStatus")["IsExportingDone"]);
        var rows = PsiPluginTests.ReadCsv(data);
        Assert.Equal(new[] { "1", "2", "3", "4", "5", "6" }, rows.Select(r => r["Key"]));
        // Same values as TPPS06 in the PSI plugin test: keys 1 and 4 count, and key 6 is blank.
        Assert.Equal(new[] { "1", "0", "0", "1", "0", "" }, rows.Select(r => r["PSI 06 Numerator"]));
        // rows[3] is key 4, the only input row with a third diagnosis, X0200.
        Assert.Equal("X0200", rows[3]["Diagnosis 3"]);
        // The Comorbidities choice sent with the export is what a later read of the options
        // returns.
        Assert.True((bool)ProgramHost.Get(flow.Client, "ExportFuncServices/GetExportDataOptions")["Comorbidities"]);

        Assert.True((bool)ProgramHost.Get(flow.Client, "ExportFuncServices/GetExportMappingOptions")["data"]["includeHeaderRow"]["isChecked"]);
        // Sent with PostAsync directly because the saved mapping's path comes back in the filePath
        // response header, not in the JSON body.
        var map = flow.Client.PostAsync("/api/ExportFuncServices/ExportMapReact", new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new { Options = new { ByPosition = false, ByName = true, FileFullName = "mapping.qim", Description = "map" } }), System.Text.Encoding.UTF8, "application/json")).Result;
        var mapPath = map.Headers.GetValues("filePath").Single();
        Assert.Contains("Sex : 2 -> 2", File.ReadAllText(mapPath));
        Assert.Equal($"Saved QI Mapping to '{mapPath}'", (string)ProgramHost.Get(flow.Client, "ExportFuncServices/GetSaveMapStatus")["data"]);
        // The pattern allows one or more spaces between DX1 and the arrow.
        Assert.Matches(@"DX1 +-> Principal Diagnosis", (string)ProgramHost.Post(flow.Client, "ExportFuncServices/GetFileData", new { filePath = mapPath })["Source"]);

        // Both files are registered with a description and a type, and the list is then matched by
        // FilePath.
        ProgramHost.Post(flow.Client, "MyExportService/SaveMyExportList", new { filePath = data, fileDescript = "raw data, all rows", fileType = "Raw Data" });
        ProgramHost.Post(flow.Client, "MyExportService/SaveMyExportList", new { filePath = mapPath, fileDescript = "map", fileType = "Mapping" });
        var listed = ProgramHost.Post(flow.Client, "MyExportService/GetMyExportList", new { }).Select(e => (string)e["FilePath"]).ToList();
        Assert.Contains(data, listed);
        Assert.Contains(mapPath, listed);
        Assert.Equal("raw data, all rows", (string)ProgramHost.Post(flow.Client, "MyExportService/GetMyExportList", new { }).Single(e => (string)e["FilePath"] == data)["FileDescription"]);
        // Only the file name is posted, as a JSON string, and the body must equal the exported
        // CSV.
        var download = flow.Client.PostAsync("/api/MyExportService/DownloadFileByName", new StringContent("\"rawdata.csv\"", System.Text.Encoding.UTF8, "application/json")).Result;
        Assert.Equal(File.ReadAllText(data), download.Content.ReadAsStringAsync().Result);
        ProgramHost.Post(flow.Client, "MyExportService/DeleteFromFileReact", new { filePath = mapPath });
        Assert.False(File.Exists(mapPath));
        Assert.DoesNotContain(ProgramHost.Post(flow.Client, "MyExportService/GetMyExportList", new { }), e => (string)e["FilePath"] == mapPath);
        // After the mapping is deleted, the raw-data file is still served by OpenFile with the
        // same text as on disk.
        Assert.Equal(File.ReadAllText(data), Open(data).Content.ReadAsStringAsync().Result);

        // A temp file that was never exported or listed: opening, downloading and deleting it must
        // all fail and leave it in place.
        var outside = Path.GetTempFileName();
        Assert.False(Open(outside).IsSuccessStatusCode);
        // DownloadFile answers with an empty success array for such a path rather than an error
        // status.
        Assert.Empty(ProgramHost.Post(flow.Client, "FileUploadService/DownloadFile", new { path = new[] { outside } })["success"]);
        Assert.False((bool)ProgramHost.Post(flow.Client, "MyExportService/DeleteFromFileReact", new { filePath = outside })["Success"]);
        // Nothing returned by the plain delete is checked; only the file still existing afterwards
        // is.
        ProgramHost.Post(flow.Client, "MyExportService/DeleteFromFile", new { filePath = outside });
        Assert.True(File.Exists(outside));

        ProgramHost.Post(flow.Client, "SettingsService/SaveLatestSavedFile", new { _path = data });
        // GetLatestSavedFile answers with the bare path as plain text, so it is compared without
        // JSON parsing.
        Assert.Equal(data, flow.Client.PostAsync("/api/SettingsService/GetLatestSavedFile", null).Result.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// Posts the path serialized as a JSON string literal; callers check the status code or read
    /// the body themselves.
    /// </summary>
    private HttpResponseMessage Open(string path) =>
        flow.Client.PostAsync("/api/MyExportService/OpenFile", new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(path), System.Text.Encoding.UTF8, "application/json")).Result;
}

/// <summary>
/// Uses an EmergencyGenerated fixture that xUnit shares across the class.
/// </summary>
public class TemplateTests(EmergencyGenerated flow) : IClassFixture<EmergencyGenerated>
{
    [Fact]
    public void ATemplateOfAReportRunsAgainToTheSameFigures()
    {
        // The callback marks only the first denominator returned as selected and sends it back
        // before the County report runs.
        ReportRun.Start(flow.Client, "AreaLevelReportService", "County", client =>
        {
            var denominators = ProgramHost.Get(client, "AreaLevelReportService/GetDenominators");
            denominators[0]["Selected"] = true;
            ProgramHost.Post(client, "AreaLevelReportService/SetSelectedDenominator", new { SelectedDenominator = new[] { denominators[0] } });
        });
        // The report's Data token is kept as JSON text so that the rerun can be compared as a
        // whole.
        var before = ReportRun.Report(flow.Client, "AreaLevelReportService", "AreaLevelReport")["Data"].ToString();
        var created = ProgramHost.Post(flow.Client, "AreaLevelReportService/CreateTemplate", new { tempName = "bycounty", tempDesc = "rates by county", isOverwrite = false, stratifiers = new[] { "County" } });
        // On success the message field carries the saved template's path, which is used below to
        // find, run and delete it.
        var path = (string)created["message"];
        // A second create with the same name and isOverwrite false is refused with this exact
        // message, HTML breaks included.
        Assert.Equal("The template name 'bycounty' is already used! Please rename your template and try again.<br/><br/>",
            (string)ProgramHost.Post(flow.Client, "AreaLevelReportService/CreateTemplate", new { tempName = "bycounty", tempDesc = "", isOverwrite = false, stratifiers = new[] { "County" } })["message"]);
        var template = ProgramHost.Post(flow.Client, "ReportTemplateService/GetTemplateLists", new { }).Single(t => (string)t["FilePath"] == path);
        Assert.Equal(("Area", "rates by county"), ((string)template["FileType"], (string)template["FileDescription"]));

        // Stratifiers are switched to Age first, so the equality after the rerun holds only if
        // running the template puts County back.
        ProgramHost.Post(flow.Client, "AreaLevelReportService/SetSelectedStratifiers", new { SelectedStratifiers = new[] { "Age" } });
        // RunByTemplate only loads the settings; generation is started and polled separately.
        Assert.True((bool)ProgramHost.Post(flow.Client, "ReportTemplateService/RunByTemplate", new { path })["success"]);
        ProgramHost.Post(flow.Client, "AreaLevelReportService/StartGeneration", new { });
        ProgramHost.Poll(flow.Client, "AreaLevelReportService/GetGenerationStatus");
        Assert.Equal(before, ReportRun.Report(flow.Client, "AreaLevelReportService", "AreaLevelReport")["Data"].ToString());

        // DeleteTemplate takes the path as a JSON string, and its reply is checked as raw text for
        // a true result.
        var deleted = flow.Client.PostAsync("/api/ReportTemplateService/DeleteTemplate", new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(path), System.Text.Encoding.UTF8, "application/json")).Result.Content.ReadAsStringAsync().Result;
        Assert.Contains("\"result\":true", deleted);
        Assert.DoesNotContain(ProgramHost.Post(flow.Client, "ReportTemplateService/GetTemplateLists", new { }), t => (string)t["FilePath"] == path);
    }
}
