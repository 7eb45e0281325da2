/*
 * Uploads small inpatient and emergency files through the input wizard and checks the answer of
 * each step: readability, column mapping, crosswalk value counts, the data load and its reports,
 * and the landing page's list of uploaded files. InpatientInput and EmergencyInput are class
 * fixtures that xUnit builds once per test class, and their tests read flow.Answers and the files
 * under UploadFolder. The InputFileTests build their own InputFlow inside each test instead, to
 * append a second file or to cancel a large load. Parallel test runs are switched off for the
 * whole assembly, so all of these flows and the plugin tests run one at a time.
 */
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalvoVik.Tests;

/// <summary>
/// Feeds InpatientLines to InputFlow under an .xlsx name; the upload test expects the stored file
/// to read back as exactly these CSV lines.
/// </summary>
public class InpatientInput() : InputFlow("inpatient-input", "Inpatient", "inpatient.xlsx", InpatientLines)
{
    /// <summary>
    /// A header of 20 columns and six stays in key order; each row ends in a comma, so the empty
    /// PR1 still counts as a 20th field. The PSI plugin tests and the append test reuse these
    /// lines.
    /// </summary>
    public static readonly string[] InpatientLines =
    {
        "KEY,HOSPID,DRG,MDC,SEX,AGE,RACE,YEAR,DQTR,PAY1,DISP,LOS,ATYPE,DX1,DX2,DX3,DXPOA1,DXPOA2,DXPOA3,PR1",
        "1,H1,901,4,1,72,1,2023,2,1,1,5,1,X0001,X0100,,Y,N,,",
        "2,H1,902,4,2,55,2,2023,2,2,1,4,1,X0001,X0200,,Y,N,,",
        "3,H1,901,4,2,40,1,2023,3,3,1,3,1,X0001,,,Y,,,",
        "4,H2,901,4,1,80,1,2023,3,1,1,6,1,X0001,X0100,X0200,Y,N,N,",
        "5,H2,902,4,2,30,1,2023,4,1,1,2,1,X0001,,,Y,,,",
        "6,H2,800,4,1,60,1,2023,4,1,1,2,1,X0001,X0100,,Y,N,,"
    };
}

/// <summary>
/// The same flow for the emergency type, under a .csv name.
/// </summary>
public class EmergencyInput() : InputFlow("emergency-input", "Emergency", "emergency.csv", EmergencyLines)
{
    /// <summary>
    /// Seven visits written out of key order; field index 5 is PSTCO2, the column the
    /// missing-county test drops. FEMALE is 0 for keys 4, 3 and 6 and 1 for the other four.
    /// </summary>
    public static readonly string[] EmergencyLines =
    {
        "KEY,HOSPID,AGE,FEMALE,HOSPST,PSTCO2,VISITLINK,DAYSTOEVENT,YEAR,DQTR,LOS,DIED,EDADMIT,HCUP_ED,DX1,DX2",
        "4,E1,60,0,XA,91003,4,10,2023,2,0,0,0,1,Y0100,",
        "2,E1,70,1,XA,91001,2,20,2023,1,0,0,0,1,Y1100,",
        "1,E1,30,1,XA,91001,1,10,2023,1,0,0,0,1,Y0100,",
        "3,E1,25,0,XA,91001,3,15,2023,1,0,0,0,1,Y0100,Y0900",
        "5,E2,20,1,XA,91003,5,30,2023,3,0,0,0,1,Y1100,",
        "6,E2,50,0,XA,92001,6,40,2023,3,0,0,0,1,Y0100,",
        "7,E2,45,1,XA,91001,7,50,2023,4,0,0,0,0,Y0100,"
    };
}

public class InpatientInputTests(InpatientInput flow) : IClassFixture<InpatientInput>
{
    [Fact]
    public void UploadConvertsTheWorkbookToTheInputRows()
    {
        // The stored upload must equal the source lines exactly, in the same order and with the
        // header included.
        Assert.Equal(InpatientInput.InpatientLines, File.ReadAllLines(flow.Upload));
        Assert.True((bool)flow.Answers["SelectFile"]["nextBtnEnable"]);
    }

    [Fact]
    public void ReadabilityCheckCountsTheColumnsOfEachRow()
    {
        Assert.Equal(100, (double)flow.Answers["GetStatusReadabilityValidation"]["PercentProcessed"]);
        // All 7 lines, header included, have 20 fields, and the tab-separated message must carry
        // those two counts.
        Assert.Contains("\t20\t7\t1", (string)flow.Answers["GetReadabilityValidationStats"]["VarCountMessage"]);
    }

    [Fact]
    public void MappingMatchesTheColumnsAndItsCheckIsSaved()
    {
        // Maps each input column name to the QI variable it was matched to; a repeated column name
        // would make ToDictionary throw.
        var mapped = flow.Answers["GetMapping"]["InputVars"].ToDictionary(c => (string)c["ColumnName"], c => (string)c["QiVariableName"]);
        Assert.Equal("Sex", mapped["SEX"]);
        Assert.Equal("Principal Diagnosis", mapped["DX1"]);
        var check = flow.Answers["GetMappingCheckVars"]["resultData"].First(v => (string)v["qi_variable"] == "Age");
        Assert.Equal("AGE", (string)check["input_variable"]);
        // The answer is the path of the saved check report, which is read back to find the
        // Recommended Variables text.
        Assert.Contains("Recommended Variables", File.ReadAllText((string)flow.Answers["SaveMappingCheckRecommendedVarsReact"]));
    }

    [Fact]
    public void CrosswalkCountsTheInputValuesAndWritesTheMappedFiles()
    {
        var sex = flow.Answers["GetCrossWalkVars"]["resultData"].First(v => (string)v["QiName"] == "Sex");
        // SEX is 1 for keys 1, 4 and 6 and 2 for keys 2, 3 and 5; the pairs are sorted as strings,
        // so the order of InputValues doesn't matter.
        Assert.Equal(new[] { "1:3", "2:3" }, sex["InputValues"].Select(v => $"{v["Value"]}:{v["Count"]}").OrderBy(v => v));
        // Single requires exactly one crosswalked file in the upload folder.
        var xwalked = File.ReadAllLines(Directory.GetFiles(flow.UploadFolder, "*_mapped_xwalked.csv").Single());
        Assert.Equal(7, xwalked.Length);
        // A header plus six rows in input order, so index 4 is key 4.
        Assert.StartsWith("4,H2,901", xwalked[4]);
    }

    [Fact]
    public void LoadCountsTheRecordsAndReportsColumnStatistics()
    {
        Assert.Equal("Finish", (string)flow.Answers["GetStatus"]["Status"]);
        Assert.Equal(6, (int)flow.Answers["GetStatus"]["TotalRowsLoaded"]);
        var age = flow.Answers["GetDataLoadReport"]["DataLoadStatistics"].First(s => (string)s["QiVariable"] == "Age");
        // Ages 72, 55, 40, 80, 30 and 60 give a minimum of 30 and a maximum of 80.
        Assert.Equal((30, 80), ((int)age["MinVal"], (int)age["MaxVal"]));
        Assert.Equal(6, (int)flow.Answers["GetTotalRecordInputFile"]);
        // Every format must report ResultCode 1 and write a non-empty file at the path returned.
        foreach (var format in new[] { ".csv", ".xlsx", ".pdf", ".json", ".tsv" })
        {
            var saved = ProgramHost.Post(flow.Client, "DataLoaderService/SaveDataLoadAdvancedReportReact", new { format, name = "advanced", description = "" });
            Assert.Equal(1, (int)saved["result"]["ResultCode"]);
            Assert.True(new FileInfo((string)saved["path"]).Length > 0);
        }
        // A further CSV save is made to learn its folder; advanced.csv in that folder must hold
        // the Age row with 30 and 80.
        Assert.Contains("2,Age,0,0,30,80,0", File.ReadAllText(Path.Combine(Path.GetDirectoryName((string)ProgramHost.Post(flow.Client, "DataLoaderService/SaveDataLoadAdvancedReportReact", new { format = ".csv", name = "advanced", description = "" })["path"]), "advanced.csv")));
        // The plain load report saved through ExportFuncServices must hold the same Age row.
        var loadReport = ProgramHost.Post(flow.Client, "ExportFuncServices/SaveDataLoadReportReact", new { format = ".csv", name = "load", description = "" });
        Assert.Contains("2,Age,0,0,30,80,0", File.ReadAllText((string)loadReport["filePath"]));
    }

    [Fact]
    public void LandingListsTheLoadedFileAndSwitchesToIt()
    {
        var files = ProgramHost.Get(flow.Client, "SettingsService/GetUploadedInputFiles");
        // Finds this upload's entry by its folder path; the landing endpoints take its Key.
        var key = (int)files.First(f => (string)f["Path"] == flow.UploadFolder)["Key"];
        Assert.True((bool)ProgramHost.Post(flow.Client, "LandingService/SwitchUploadedInputFile", new { key }));
        // After the switch, the selected input file is the fixture's Upload path again, returned
        // as plain text.
        Assert.Equal(flow.Upload, flow.Client.GetStringAsync("/api/SettingsService/GetSelectedInputFile").Result);
    }
}

public class EmergencyInputTests(EmergencyInput flow) : IClassFixture<EmergencyInput>
{
    [Fact]
    public void LoadRecodesAndCountsTheVisits()
    {
        Assert.Equal("Patient State/County Code", (string)flow.Answers["GetMapping"]["InputVars"].First(c => (string)c["ColumnName"] == "PSTCO2")["QiVariableName"]);
        var female = flow.Answers["GetCrossWalkVars"]["resultData"].First(v => (string)v["QiName"] == "Female");
        Assert.Equal(new[] { "0:3", "1:4" }, female["InputValues"].Select(v => $"{v["Value"]}:{v["Count"]}").OrderBy(v => v));
        // All seven visits load, key 7 included, even though its HCUP_ED is 0.
        Assert.Equal(7, (int)flow.Answers["GetStatus"]["TotalRowsLoaded"]);
        Assert.Empty(flow.Answers["GetDataLoadReport"]["Warnings"]);
        // A header plus seven rows.
        Assert.Equal(8, File.ReadAllLines(Directory.GetFiles(flow.UploadFolder, "*_mapped_xwalked.csv").Single()).Length);
    }

    [Fact]
    public void AFileWithoutItsRequiredCountyColumnIsReportedAndCanBeDeleted()
    {
        // Drops field index 5, PSTCO2, from every line, header included, so no column can map to
        // the county field.
        var lines = EmergencyInput.EmergencyLines.Select(l => string.Join(",", l.Split(',').Where((v, i) => i != 5))).ToArray();
        var wrong = new InputFlow("emergency-no-county", "Emergency", "nocounty.csv", lines);
        var warning = wrong.Answers["GetDataLoadReport"]["Warnings"].First();
        Assert.Equal(("Patient State/County Code", "Required field is not mapped - rows not loaded"), ((string)warning["column_name"], (string)warning["message"]));
        var missing = ProgramHost.Get(wrong.Client, "GenerateIndicatorsService/GetMissingRequiredFields");
        Assert.Equal("Patient State/County Code", (string)missing["missing_required_fields_list"][0]["Name"]);
        Assert.Equal("The input file lacks a field that the PQE indicators need.", (string)missing["msg"]);
        // The pass 2 errors report, saved the normal way, lists the warning.
        var errors = ProgramHost.Post(wrong.Client, "ExportFuncServices/SaveDataErrorsReportReact", new { format = ".csv", name = "errors", description = "", pass = 2 });
        Assert.Contains("Required field is not mapped - rows not loaded", File.ReadAllText((string)errors["filePath"]));
        // A path in a fresh temp folder: SaveDataErrorsReport returns ResultCode 0 and writes
        // nothing there.
        var outside = Path.Combine(Directory.CreateTempSubdirectory("errors").FullName, "errors.csv");
        Assert.Equal(0, (int)ProgramHost.Post(wrong.Client, "ExportFuncServices/SaveDataErrorsReport", new { fullExportFilePath = outside, pass = 2 })["ResultCode"]);
        Assert.False(File.Exists(outside));

        var key = (int)ProgramHost.Get(wrong.Client, "SettingsService/GetUploadedInputFiles").First(f => (string)f["Path"] == wrong.UploadFolder)["Key"];
        // Deleting by Key removes the entry from the list of uploaded files.
        ProgramHost.Post(wrong.Client, "LandingService/DeleteUploadedInputFile", new { key });
        Assert.DoesNotContain(ProgramHost.Get(wrong.Client, "SettingsService/GetUploadedInputFiles"), f => (int)f["Key"] == key);
    }
}

public class InputFileTests
{
    [Fact]
    public void AnAppendedFileAddsItsRowsOnceAndTheLoadCountsTheRejectedRow()
    {
        // One flow is prepared and loaded twice; passing true on the second Prepare adds the new
        // file to the first instead of replacing it.
        var flow = new InputFlow("inpatient-append");
        flow.Prepare("Inpatient", "first.csv", InpatientInput.InpatientLines, false);
        flow.Load();
        // A header and two more stays: key 7 is complete, and key 8 leaves SEX empty.
        string[] more = { InpatientInput.InpatientLines[0], "7,H1,901,4,2,66,1,2023,4,1,1,3,1,X0001,,,Y,,,", "8,H2,901,4,,50,1,2023,4,1,1,3,1,X0001,,,Y,,," };
        flow.Prepare("Inpatient", "more.csv", more, true);
        flow.Load();
        // The selected input file becomes the six first rows plus keys 7 and 8, with the second
        // header left out.
        Assert.Equal(InpatientInput.InpatientLines.Concat(more.Skip(1)), File.ReadAllLines(flow.Client.GetStringAsync("/api/SettingsService/GetSelectedInputFile").Result));
        // Of the eight rows, seven load and one is excluded.
        Assert.Equal((7, 1), ((int)flow.Answers["GetStatus"]["TotalRowsLoaded"], (int)flow.Answers["GetStatus"]["TotalRowsExcluded"]));
    }

    [Fact]
    public void ACancelledLoadStopsAndSaysSo()
    {
        var flow = new InputFlow("inpatient-cancel");
        // A million generated rows keep the load running long enough to cancel it; SEX, AGE and
        // DQTR vary with i, so i = 7 gives SEX 2, AGE 27 and DQTR 4.
        var rows = Enumerable.Range(1, 1000000).Select(i => $"{i},H1,901,4,{1 + i % 2},{20 + i % 60},1,2023,{1 + i % 4},1,1,5,1,X0001,X0100,,Y,N,,");
        flow.Prepare("Inpatient", "large.csv", rows.Prepend(InpatientInput.InpatientLines[0]).ToArray(), false);
        // Asking for the status before any load has started must not put a null-reference message
        // into the session log.
        ProgramHost.Get(flow.Client, "DataLoaderService/GetStatus");
        Assert.DoesNotContain("Object reference", (string)ProgramHost.Get(flow.Client, "SessionLogService/GetLoggerHtml?strIndex=0")["html"]);
        ProgramHost.Post(flow.Client, "DataLoaderService/StartDataLoad", new { });
        // Cancel is sent only after some rows are processed, so it interrupts a load that is
        // running.
        ProgramHost.Poll(flow.Client, "DataLoaderService/GetStatus", status => (long)status["RowsProcessed"] > 0);
        ProgramHost.Post(flow.Client, "DataLoaderService/Cancel", new { });
        // Polls until the status leaves Loading Rows, then expects ERROR with the cancel message
        // and less than 100 percent done.
        var cancelled = ProgramHost.Poll(flow.Client, "DataLoaderService/GetStatus", status => (string)status["Status"] != "Loading Rows");
        Assert.Equal(("ERROR", "\nCancel Reading File Process."), ((string)cancelled["Status"], (string)cancelled["Message"]));
        Assert.True((double)cancelled["PercentProcessed"] < 100);
    }
}
