/*
 * Drives the report services through HTTP, as a user would, against data that the class fixtures
 * have already generated. ReportRun sets up a provider- or area-level run in a fixed sequence.
 * That sequence is indicators, an optional caller step, quarters, one stratifier, options, start
 * and poll. It then fetches the first page of a report view and reduces each row to its first four
 * values for comparison. Tests in each class share their fixture's client, so a test's selections
 * and exports carry into its later calls. The patient-level checks lean on that: a case-details
 * export follows the case opened just before it.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalvoVik.Tests;

/// <summary>
/// Runs a provider- or area-level report as a user sets it up: indicators, quarters, stratifiers,
/// options, then the generation polled to completion.
/// </summary>
internal static class ReportRun
{
    /// <summary>
    /// Takes every indicator that GetIndicators returns and posts it back as the selection. The
    /// setUp callback runs after that but before quarters are selected, so a test can pick
    /// hospitals or denominators at the point a user would. Risk-adjusted and expected rates are
    /// always switched on, then setOptions may add to or override them. The value returned is
    /// whatever polling GetGenerationStatus ends with.
    /// </summary>
    public static JToken Start(HttpClient client, string service, string stratifier, Action<HttpClient> setUp = null, Action<JToken> setOptions = null)
    {
        ProgramHost.Post(client, $"{service}/SetSelectedIndicators", ProgramHost.Get(client, $"{service}/GetIndicators"));
        setUp?.Invoke(client);
        ProgramHost.Post(client, $"{service}/SelectAllQuarters", new { });
        ProgramHost.Post(client, $"{service}/SetSelectedStratifiers", new { SelectedStratifiers = new[] { stratifier } });
        // GetOptions wraps the options in an outer object. The first .First is that object's first
        // property and the second is the property's value, so the flags below are set on the inner
        // options object.
        var options = ProgramHost.Get(client, $"{service}/GetOptions").First.First;
        options["RiskAdjustedRates"] = true;
        options["ExpectedRates"] = true;
        setOptions?.Invoke(options);
        ProgramHost.Post(client, $"{service}/SetOptions", new { Options = options });
        ProgramHost.Post(client, $"{service}/StartGeneration", new { });
        return ProgramHost.Poll(client, $"{service}/GetGenerationStatus");
    }

    /// <summary>
    /// Requests page 1 at 20 rows. The view name becomes the single key of the request body, which
    /// is why a dictionary is used rather than an anonymous type. A null filter asks for the
    /// unfiltered view.
    /// </summary>
    public static JToken Report(HttpClient client, string service, string view, object filter = null) =>
        ProgramHost.Post(client, $"{service}/GetReport", new Dictionary<string, object> { [view] = new { CurrentPage = 1, RowsPerPage = 20, Filter = filter } });

    /// <summary>
    /// Each row's first four values are joined with "|", so a report row starting PSI06, Total, 2,
    /// 5 becomes "PSI06|Total|2|5". The rate columns after these are checked separately as numbers.
    /// </summary>
    public static string[] Rows(JToken report) => report["Data"].Select(r => string.Join("|", r.Select(v => (string)v).Take(4))).ToArray();
}

/// <summary>
/// The fixture instance is shared by every test in this class, so provider runs started here
/// replace one another's results on the same client.
/// </summary>
public class InpatientReportTests(InpatientGenerated flow) : IClassFixture<InpatientGenerated>
{
    /// <summary>
    /// With no ids, every hospital is marked selected. Otherwise only the listed ids are selected
    /// and the rest are posted back as unselected.
    /// </summary>
    private JToken ProviderReport(params string[] hospitalIds)
    {
        ReportRun.Start(flow.Client, "ProviderLevelReportService", "Hospital", client =>
        {
            var hospitals = ProgramHost.Get(client, "ProviderLevelReportService/GetHospitals")["Hospitals"];
            foreach (var hospital in hospitals)
                hospital["selected"] = hospitalIds.Length == 0 || hospitalIds.Contains((string)hospital["id"]);
            ProgramHost.Post(client, "ProviderLevelReportService/SetSelectedHospitals", new { Hospitals = hospitals, showList = true });
        });
        return ReportRun.Report(flow.Client, "ProviderLevelReportService", "ProviderLevelReport");
    }

    [Fact]
    public void ProviderLevelReportGivesTheRatesOfEachHospital()
    {
        // The ids listed here take the form PS06/PS07, while report rows name the same indicators
        // as PSI06/PSI07.
        Assert.Equal(new[] { "PS06", "PS07" }, ProgramHost.Get(flow.Client, "ProviderLevelReportService/GetIndicators")["Indicators"].Select(i => (string)i["indID"]));
        // A different logged-in client that has started nothing reports 0 percent, so this
        // client's finished run does not show up in another user's status.
        Assert.Equal(0, (double)ProgramHost.Get(ProgramHost.Shared.LoggedInClient("no-run"), "ProviderLevelReportService/GetGenerationStatus")["PercentProcessed"]);
        var report = ProviderReport();
        Assert.Equal(new[] { "PSI06|H1|1|3", "PSI06|H2|1|2", "PSI06|Total|2|5", "PSI07|H1|1|3", "PSI07|H2|1|2", "PSI07|Total|2|5" }, ReportRun.Rows(report));
        var total = report["Data"][2];
        // Column 4 of the Total row is column 2 over column 3: 2 / 5 = 0.4.
        Assert.Equal(0.4, (double)total[4], 9);
        // Column 6 is expected to equal the observed 0.4 divided by column 5 and multiplied by
        // 0.002, to nine decimal places.
        Assert.Equal(0.4 / (double)total[5] * 0.002, (double)total[6], 9);

        var h1 = ReportRun.Report(flow.Client, "ProviderLevelReportService", "ProviderLevelReport", new { Type = "hospital", HospitalID = "H1" });
        Assert.Equal(new[] { "PSI06|H1|1|3", "PSI07|H1|1|3" }, ReportRun.Rows(h1));
        Assert.Equal(new[] { "H1", "H2" }, ProgramHost.Get(flow.Client, "ProviderLevelReportService/GetHospitalsFilterList").Select(h => (string)h["hospid"]));

        var csv = ProgramHost.Post(flow.Client, "ProviderLevelReportService/ExportReport", new { name = "provider", format = ".csv", description = "" });
        // Interpolating the JTokens writes their JSON text, so the CSV must print columns 5 and 6
        // exactly as the report returned them.
        Assert.Contains($"PSI06,Total,2,5,0.4,{total[5]},{total[6]}", File.ReadAllText((string)csv["name"]));
        var xlsx = ProgramHost.Post(flow.Client, "ProviderLevelReportService/ExportReport", new { name = "provider", format = ".xlsx", description = "" });
        Assert.True((bool)xlsx["incomingdata"]["success"]);
        Assert.True(new FileInfo((string)xlsx["name"]).Length > 0);
    }

    [Fact]
    public void EachProviderRunUsesTheHospitalsSelectedWhenItStarts()
    {
        // Selecting only H2 makes the Total equal H2's own counts, 1 of 2. A second run that
        // selects both hospitals brings the Total back to 2 of 5, which shows each run reads the
        // selection at start.
        Assert.Equal(new[] { "PSI06|H2|1|2", "PSI06|Total|1|2" }, ReportRun.Rows(ProviderReport("H2")).Take(2));
        Assert.Equal(new[] { "PSI06|H1|1|3", "PSI06|H2|1|2", "PSI06|Total|2|5" }, ReportRun.Rows(ProviderReport("H1", "H2")).Take(3));
    }

    [Fact]
    public void CompositeReportCombinesItsPartsForEachHospital()
    {
        // Runs the full provider report first, because the composite calls below read the results
        // of that run.
        ProviderReport();
        Assert.True((bool)ProgramHost.Get(flow.Client, "ProviderLevelReportService/IsCompositeAvailable"));
        Assert.Equal("PSI Comp", (string)ProgramHost.Get(flow.Client, "ProviderLevelReportService/GetCompositeIndicatorList")[0]["shortName"]);
        var measures = ProgramHost.Get(flow.Client, "ProviderLevelReportService/GetCompositeMeasures");
        Assert.True((bool)measures["Composites"][0]["Indicators"].First(i => (string)i["Indicator"] == "PS06")["Selected"]);
        // The measures are posted back unchanged; PS06 is already marked selected in them.
        Assert.True((bool)ProgramHost.Post(flow.Client, "ProviderLevelReportService/SetCompositeMeasures", measures));

        var composite = ProgramHost.Post(flow.Client, "ProviderLevelReportService/GetCompositeReport", new { reportType = "all", page = 1, rowPerPage = 20 });
        Assert.Equal(new[] { "PSI Comp|H1", "PSI Comp|H2" }, composite["Data"].Select(r => $"{r[0]}|{r[1]}"));
        Assert.Equal(2, (int)composite["TotalRow"]);
        // With one row per page, page 2 holds only the second of the two hospital rows, H2.
        Assert.Equal("H2", (string)ProgramHost.Post(flow.Client, "ProviderLevelReportService/GetCompositeReport", new { reportType = "all", page = 2, rowPerPage = 1 })["Data"].Single()[1]);
        Assert.True((double)composite["Data"][0][2] > 1);
        var exported = ProgramHost.Post(flow.Client, "ProviderLevelReportService/ExportCompositeReport", new { name = "composite", format = ".csv", description = "2024", reportType = "all" });
        Assert.Contains("\"PSI Comp\",\"H1\"", File.ReadAllText((string)exported["path"]));
    }

    [Fact]
    public void PatientLevelReportListsTheFlaggedStaysAndShowsTheirCaseDetails()
    {
        // Starting a patient-level report shows the PSI06 numerator stays first, and each call
        // below replaces the report kept for this client.
        var report = ProgramHost.Post(flow.Client, "PatientLevelReportService/StartReportByModule", new { })["Report"];
        Assert.Equal(new[] { "2|1|H1|72", "5|4|H2|80" }, ReportRun.Rows(report["ReportFile"]));
        var psi07 = ProgramHost.Post(flow.Client, "PatientLevelReportService/SelectIndicator_Change", new { Indicator = "07" })["Report"];
        Assert.Equal(new[] { "3|2|H1|55", "5|4|H2|80" }, ReportRun.Rows(psi07["ReportFile"]));
        // Switching to the denominator with PSI07 still selected counts 5 records. Searching for
        // "4" then narrows them to a single row.
        var denominator = ProgramHost.Post(flow.Client, "PatientLevelReportService/SelectRadioCheckBox", new { Radio = "Denominator", CheckBox = false })["Report"];
        Assert.Equal(5, (int)denominator["RecordCount"]);
        Assert.Single(ProgramHost.Post(flow.Client, "PatientLevelReportService/SearchByKey", new { keyword = "4" })["Report"]["ReportFile"]["Data"]);

        // Puts indicator, radio and search back to PSI06 numerator with an empty keyword, so the
        // export matches the first view.
        ProgramHost.Post(flow.Client, "PatientLevelReportService/SelectIndicator_Change", new { Indicator = "06" });
        ProgramHost.Post(flow.Client, "PatientLevelReportService/SelectRadioCheckBox", new { Radio = "Numerator", CheckBox = false });
        ProgramHost.Post(flow.Client, "PatientLevelReportService/SearchByKey", new { keyword = "" });
        var exported = ProgramHost.Post(flow.Client, "PatientLevelReportService/ExportReportReact", new { format = ".csv", name = "patients", description = "" });
        Assert.Contains("5,4,H2,80,1,4,901,1,1,0.007392", File.ReadAllText((string)exported["OutputPath"]));
        ProgramHost.Post(flow.Client, "PatientLevelReportService/ExportAllPatientReportsReact", new { format = ".zip", name = "allpatients", description = "", type = "Outcome of Interest (Numerator),Population at Risk (Denominator)", modules = "PSI" });
        JToken status = null;
        // The first status request goes out at once, and each later try waits 250 ms, for at most
        // 240 tries, about 60 seconds. The loop ends only when Percent reaches 100 and FilePath is
        // not null. If time runs out, the zip check below fails.
        for (var tries = 0; tries < 240 && (status == null || (double)status["Percent"] < 100 || status["FilePath"].Type == JTokenType.Null); tries++, Thread.Sleep(250))
            status = ProgramHost.Post(flow.Client, "PatientLevelReportService/ExportAllPatientStatus", new { });
        Assert.Equal(4, System.IO.Compression.ZipFile.OpenRead((string)status["FilePath"]).Entries.Count);

        // With no indicator or row in the body, the service answers with an error message instead
        // of case details.
        Assert.Equal("Can not find row in file value.", (string)ProgramHost.Post(flow.Client, "PatientLevelReportService/GetCaseDetailsInfo", new { })["errormsg"]);
        var details = ProgramHost.Post(flow.Client, "PatientLevelReportService/GetCaseDetailsXml", new { indicator = "06", rowinfile = "2" });
        Assert.Contains("Case is flagged for the numerator", (string)details["htmlcontent"]);
        Assert.Contains("codeset=\"IATROID\"", (string)details["htmlcontent"]);
        // No case is named here; the export uses the case opened by the GetCaseDetailsXml call
        // just before it.
        var caseReport = ProgramHost.Post(flow.Client, "PatientLevelReportService/ExportCaseDetailsReportReact", new { format = ".html", name = "case", description = "" });
        Assert.Contains("Iatrogenic Pneumothorax", File.ReadAllText((string)caseReport["OutputPath"]));
    }

    [Fact]
    public void PatientLevelReportComesBackFromItsTemplate()
    {
        ProgramHost.Post(flow.Client, "PatientLevelReportService/StartReportByModule", new { });
        ProgramHost.Post(flow.Client, "PatientLevelReportService/SelectIndicator_Change", new { Indicator = "07" });
        // The template is saved while PSI07 is selected. The switch to PSI06 afterwards makes sure
        // the rows read back come from the file and not from the current selection.
        Assert.True((bool)ProgramHost.Post(flow.Client, "PatientLevelReportService/CreateTemplate", new { tempName = "patients07", tempDesc = "" })["success"]);
        ProgramHost.Post(flow.Client, "PatientLevelReportService/SelectIndicator_Change", new { Indicator = "06" });
        // Single requires exactly one listed template whose path ends in this file name.
        var filePath = (string)ProgramHost.Post(flow.Client, "ReportTemplateService/GetTemplateLists", new { }).Single(t => ((string)t["FilePath"]).EndsWith("patients07.ahrqtemp"))["FilePath"];
        var report = ProgramHost.Post(flow.Client, "PatientLevelReportService/GetReportFromFile", new { filePath })["Report"];
        Assert.Equal(new[] { "3|2|H1|55", "5|4|H2|80" }, ReportRun.Rows(report["ReportFile"]));
    }
}

/// <summary>
/// The area-level and emergency patient tests share this fixture's client, so the second area run
/// below replaces the first.
/// </summary>
public class EmergencyReportTests(EmergencyGenerated flow) : IClassFixture<EmergencyGenerated>
{
    [Fact]
    public void AreaLevelReportGivesTheRatesOfEachCounty()
    {
        ReportRun.Start(flow.Client, "AreaLevelReportService", "County", client =>
        {
            var denominators = ProgramHost.Get(client, "AreaLevelReportService/GetDenominators");
            // Only the first denominator, year 2023, is selected and posted.
            Assert.Equal("2023", (string)denominators[0]["Year"]);
            denominators[0]["Selected"] = true;
            ProgramHost.Post(client, "AreaLevelReportService/SetSelectedDenominator", new { SelectedDenominator = new[] { denominators[0] } });
        });
        var report = ReportRun.Report(flow.Client, "AreaLevelReportService", "AreaLevelReport");
        // Total population is the sum of the county rows: 72233 + 55233 = 127466.
        Assert.Equal(new[] { "PQE01|91001|1|72233", "PQE01|91003|1|55233", "PQE01|Total|2|127466" }, ReportRun.Rows(report).Take(3));
        // The first county's rate is its count over its population, 1 / 72233, checked to 12
        // decimal places.
        Assert.Equal(1 / 72233.0, (double)report["Data"][0][4], 12);
        Assert.Equal(new[] { "91001", "91003" }, ProgramHost.Get(flow.Client, "AreaLevelReportService/GetCountiesFilterList").Select(c => (string)c["FIPS"]));
        var county = ReportRun.Report(flow.Client, "AreaLevelReportService", "AreaLevelReport", new { Type = "county", CountyFIPS = "91003" });
        Assert.All(county["Data"].Take(4), r => Assert.Equal("91003", (string)r[1]));
        var pqe02 = ReportRun.Report(flow.Client, "AreaLevelReportService", "AreaLevelReport", new { Type = "indicator", IndicatorNumber = "02", Module = "PQE" });
        // The Total again sums the counties: 1 + 0 = 1 and 43190 + 33190 = 76380.
        Assert.Equal(new[] { "PQE02|91001|1|43190", "PQE02|91003|0|33190", "PQE02|Total|1|76380" }, ReportRun.Rows(pqe02));
        var exported = ProgramHost.Post(flow.Client, "AreaLevelReportService/ExportReport", new { name = "area", format = ".csv", description = "" });
        Assert.Contains($"PQE01,91001,1,72233,{report["Data"][0][4]}", File.ReadAllText((string)exported["path"]));
    }

    [Fact]
    public void AreaLevelReportAdjustsForPovertyAndShowsItsIntervalsAndReferenceRate()
    {
        var status = ReportRun.Start(flow.Client, "AreaLevelReportService", "County", null, options =>
        {
            options["CalcRiskAdjustPovcat"] = true;
            options["RefPopRate"] = true;
            options["CI_90"] = true;
        });
        // The tuple checks that generation reached 100 percent and reported no error.
        Assert.Equal((100, false), ((double)status["PercentProcessed"], (bool)status["hasError"]));
        var report = ReportRun.Report(flow.Client, "AreaLevelReportService", "AreaLevelReport");
        // With CI_90 on, the 90 percent bounds appear alongside the 95 percent ones, and
        // RefPopRate adds the REFR column at the end.
        Assert.Equal(new[] { "Indicator", "MAREA", "TA", "PA", "OA", "EA", "RA", "L90A", "U90A", "L95A", "U95A", "REFR" }, report["Columns"].Select(c => (string)c));
        Assert.Equal("PQE01|Total|2|127466", ReportRun.Rows(report)[2]);
        // The REFR column holds the same value on the first county row and on the Total row.
        Assert.Equal((string)report["Data"][0][11], (string)report["Data"][2][11]);
        Assert.Contains(ProgramHost.Get(flow.Client, "AreaLevelReportService/GetRevisitStates"), s => (string)s["id"] == "NY" && (string)s["name"] == "New York");
    }

    [Fact]
    public void PatientLevelReportShowsTheCountedVisitsTheirCaseDetailsAndTheCodeSet()
    {
        var report = ProgramHost.Post(flow.Client, "PatientLevelReportService/StartReportByModule", new { })["Report"];
        Assert.Equal(new[] { "2|1|30|1", "5|4|60|0" }, ReportRun.Rows(report["ReportFile"]));
        var details = ProgramHost.Post(flow.Client, "PatientLevelReportService/GetCaseDetailsXml", new { indicator = "01", rowinfile = "2" });
        Assert.Contains("codeset=\"DentalVisit\"", (string)details["htmlcontent"]);
        Assert.Contains("Case is flagged for the numerator", (string)details["JsonData"]);

        var codes = ProgramHost.Post(flow.Client, "CodeSetReportService/GetCodeSetReport", new { codeSet = "DentalVisit", codeType = "Diagnosis" })["resultData"];
        Assert.Equal("Diagnosis set DentalVisit Sample dental condition diagnosis codes", (string)codes["codeSetTitle"]);
        Assert.Equal("Y0100", (string)codes["codeinfoList"][0]["codeNo"]);
        var saved = ProgramHost.Post(flow.Client, "CodeSetReportService/SaveCodeSetReportReact", new { codeSet = "DentalVisit", codeType = "Diagnosis", format = ".csv", name = "codes", description = "" });
        Assert.Contains("\"Y0100\",\"Sample dental condition diagnosis\"", File.ReadAllText((string)saved["FilePath"]));
        var xlsx = ProgramHost.Post(flow.Client, "CodeSetReportService/SaveCodeSetReportReact", new { codeSet = "DentalVisit", codeType = "Diagnosis", format = ".xlsx", name = "codes", description = "" });
        using (var sheet = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open((string)xlsx["FilePath"], false))
            Assert.Equal(new uint[] { 1, 2, 3 }, sheet.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>().Where(r => r.RowIndex != null).Select(r => r.RowIndex.Value));

        ProgramHost.Post(flow.Client, "PatientLevelReportService/CreateTemplate", new { tempName = "patients", tempDesc = "" });
        var template = (string)ProgramHost.Post(flow.Client, "ReportTemplateService/GetTemplateLists", new { }).Single(t => Path.GetFileName((string)t["FilePath"]) == "patients.ahrqtemp")["FilePath"];
        Assert.Equal(new[] { "2|1|30|1", "5|4|60|0" }, ReportRun.Rows(ProgramHost.Post(flow.Client, "PatientLevelReportService/GetReportFromFile", new { filePath = template })["Report"]["ReportFile"]));
        // A copy of the saved template is placed in a fresh temporary directory, so its content is
        // valid but its path lies outside the template list.
        var outside = Path.Combine(Directory.CreateTempSubdirectory("template").FullName, "patients.ahrqtemp");
        File.Copy(template, outside);
        // The request is posted raw so that its status code can be read. The same file that loaded
        // above is refused with 400 when given from outside.
        Assert.Equal(System.Net.HttpStatusCode.BadRequest, flow.Client.PostAsync("/api/PatientLevelReportService/GetReportFromFile", new StringContent(new JObject { ["filePath"] = outside }.ToString(), System.Text.Encoding.UTF8, "application/json")).Result.StatusCode);
    }
}
