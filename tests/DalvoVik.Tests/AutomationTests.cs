/*
 * Drives the program end to end through saved automation scripts. Script has the generate service
 * write a script for a fixture's upload, and Listed finds its path through the script list. The
 * tests then run the script three ways: as a separate dotnet process, through the HTTP endpoint
 * that takes the script with its data, and, for a recorded session, inside the running host.
 * CommandLine gives each process its own config folder through XDG_CONFIG_HOME, so runs share no
 * state unless the same folder is passed. Output must be called before ExitCode is read, because
 * Output is what waits for the process to exit.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using Xunit;

namespace DalvoVik.Tests;

/// <summary>
/// Automation scripts written by GenerateAutomationService or recorded from a session, then run
/// from the command line, in the program and over HTTP.
/// </summary>
public class AutomationTests(InpatientGenerated inpatient, EmergencyGenerated emergency) : IClassFixture<InpatientGenerated>, IClassFixture<EmergencyGenerated>
{
    private static string Script(InputFlow flow, string title, bool psi)
    {
        // The psi flag switches between the provider, composite and MDC selections for PSI and the
        // area selection used for the emergency data. Raw data and patient output are on in both
        // cases.
        var options = new Dictionary<string, object>
        {
            ["fileTitle"] = title, ["fileDescription"] = title, ["InputFile"] = flow.Upload, ["MappingFile"] = Mapping(flow), ["paitentTypes"] = "",
            ["SelectPSI"] = psi, ["SelectIQI"] = false, ["SelectPDI"] = false, ["SelectPQI"] = false, ["AppendFile"] = false, ["mdcFlag"] = psi,
            ["SelectProvider"] = psi, ["selectComposite"] = psi, ["SelectArea"] = !psi, ["SelectRawData"] = true, ["SelectPatient"] = true,
            ["SelectedFolder"] = "", ["covidFlagIndex"] = -1, ["prdayFlagIndex"] = 0,
        };
        // The same options are posted twice. The first post writes the script, and the second must
        // be refused because a script with that title now exists. The first result is checked only
        // after the refusal.
        var written = ProgramHost.Post(flow.Client, "GenerateAutomationService/RunGenerate", new { Options = options });
        Assert.Equal("The name of automation script file is already exist! Please rename your script file name and try again.",
            (string)ProgramHost.Post(flow.Client, "GenerateAutomationService/RunGenerate", new { Options = options })["message"]);
        Assert.True((bool)written["status"]);
        return Listed(flow, title);
    }

    /// <summary>
    /// Single throws unless the title filter matches exactly one listed script, so each test needs
    /// a distinct title.
    /// </summary>
    internal static string Listed(InputFlow flow, string title) =>
        (string)ProgramHost.Post(flow.Client, "AutomationListService/GetAutoFiles", new { filter = title })["fullList"].Single()["filePath"];

    private static string Mapping(InputFlow flow) => Path.Combine(flow.UploadFolder, "MapFileByName.qim");

    /// <summary>The program's own build, run as its users start it from its folder.</summary>
    private static Process CommandLine(params string[] args) => CommandLine(Directory.CreateTempSubdirectory("cli").FullName, args);

    private static Process CommandLine(string data, string[] args)
    {
        // The last two folder names of the test's base directory are reused, so the program build
        // from the same configuration and target framework as the tests is the one that runs.
        var tfm = new DirectoryInfo(AppContext.BaseDirectory);
        var folder = Path.Combine(ProgramHost.RepositoryFolder, "003_DalvoVik", "bin", tfm.Parent.Name, tfm.Name);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add("DalvoVik.dll");
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // On Unix, .NET resolves the per-user application data folder from XDG_CONFIG_HOME, so
        // this folder holds the program's settings and database for the run.
        start.Environment["XDG_CONFIG_HOME"] = data;
        return Process.Start(start);
    }

    private static string Output(Process process)
    {
        // Standard output is drained asynchronously while standard error is read to the end. This
        // keeps the child from blocking on a full pipe while the other one is being read.
        var text = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return text.Result + error;
    }

    [Fact]
    public void GeneratedScriptsRunFromTheCommandLineToTheReportFigures()
    {
        var folders = new[] { Directory.CreateTempSubdirectory("psi").FullName, Directory.CreateTempSubdirectory("pqe").FullName };
        // Both processes are started here and left running together. Their output is only
        // collected further down.
        var runs = new (InputFlow, string, bool)[] { (inpatient, "psi-script", true), (emergency, "pqe-script", false) }.Select((run, i) =>
            CommandLine("-automationfile", Script(run.Item1, run.Item2, run.Item3), "-input", run.Item1.Upload, "-mapping", Mapping(run.Item1), "-exportloc", folders[i], "-append", "false", "-dataVersion", "2024")).ToArray();
        // This builds a config folder that looks like an old install, with an empty database and
        // an AppInfo.txt that reads 1.0.0. The missing-script run gets its grandparent as
        // XDG_CONFIG_HOME, so the program finds this folder.
        var outdated = Path.Combine(Directory.CreateTempSubdirectory("cli").FullName, "QUALANIX", "DalvoVik");
        Directory.CreateDirectory(outdated);
        File.WriteAllText(Path.Combine(outdated, "DalvoVikIndicators.db"), "");
        File.WriteAllText(Path.Combine(outdated, "AppInfo.txt"), "1.0.0");
        var missingScript = new[] { "-automationfile", "/no/such/script.qualanix", "-input", inpatient.Upload, "-mapping", Mapping(inpatient), "-exportloc", folders[0] };
        var missing = CommandLine(Path.GetDirectoryName(Path.GetDirectoryName(outdated)), missingScript);

        var psi = Output(runs[0]);
        Assert.Contains("Automation Process completed successfully.", psi);
        // The rate column is 2 / 5 = 0.4.
        Assert.Contains("PSI06,Total,2,5,0.4", File.ReadAllText(Directory.GetFiles(folders[0], "hospital_level_report_*.csv").Single()));
        Assert.Contains("\"PSI Comp\",\"H1\"", File.ReadAllText(Directory.GetFiles(folders[0], "hospital_composite_report_*.csv").Single()));
        Assert.Single(Directory.GetFiles(folders[0], "Multiple_patient_reports_*.zip"));
        Assert.Equal(7, File.ReadAllLines(Directory.GetFiles(folders[0], "qi_data_*.csv").Single()).Length);

        var pqe = Output(runs[1]);
        Assert.Contains("Automation Process completed successfully.", pqe);
        var area = File.ReadAllText(Directory.GetFiles(folders[1], "area_level_report_*.csv").Single());
        Assert.Contains("PQE01,91001,1,", area);
        Assert.Contains("PQE02,91003,0,", area);

        var failed = Output(missing);
        Assert.Contains("Automation file \"/no/such/script.qualanix\" does not exist", failed);
        Assert.Contains("Automation Process Failed.", failed);
        // The old folder is expected to have been moved aside to a ".old" sibling with its
        // AppInfo.txt unchanged.
        Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(outdated + ".old", "AppInfo.txt")));

        var inputFolder = Directory.CreateTempSubdirectory("input").FullName;
        File.WriteAllText(Path.Combine(inputFolder, "data.csv"), "KEY");
        // The insert needs the database at this path to have an InputFiles table by now, because
        // the test itself only wrote an empty file there.
        using (var database = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(outdated, "DalvoVikIndicators.db")))
        {
            database.Open();
            var insert = database.CreateCommand();
            insert.CommandText = "INSERT INTO InputFiles (Name, DataType, Path, IsCurrent, IsComplete) VALUES ('old', 'Inpatient', $path, 0, 1)";
            insert.Parameters.AddWithValue("$path", inputFolder);
            insert.ExecuteNonQuery();
        }
        // Starting with the same config folder again still fails on the missing script. The next
        // assertion shows that the start first copies the listed input folder into UploadFiles,
        // under that folder's name.
        Assert.Contains("Automation Process Failed.", Output(CommandLine(Path.GetDirectoryName(Path.GetDirectoryName(outdated)), missingScript)));
        Assert.Equal("KEY", File.ReadAllText(Path.Combine(outdated, "UploadFiles", Path.GetFileName(inputFolder), "data.csv")));
        // Both processes have exited by this point, because Output waited on each one. The
        // generated script exits with 0 and the missing script exits with 1.
        Assert.Equal((0, 1), (runs[0].ExitCode, missing.ExitCode));
    }

    [Fact]
    public void AScriptPostedWithItsDataAnswersTheZipOfItsOutput()
    {
        var form = new MultipartFormDataContent();
        foreach (var (name, path) in new[] { ("automationFile", Script(emergency, "posted", false)), ("inputFile", emergency.Upload), ("mappingFile", Mapping(emergency)) })
            form.Add(new ByteArrayContent(File.ReadAllBytes(path)), name, Path.GetFileName(path));
        var outside = Directory.CreateTempSubdirectory("output").FullName;
        form.Add(new StringContent(outside), "outputFolder");
        form.Add(new StringContent("systemadmin"), "email");
        form.Add(new StringContent("admin"), "password");
        var response = ProgramHost.Shared.CreateClient().PostAsync("/api/AutomationListService/RunAutomationScriptWithData", form).Result;
        Assert.Equal(new MediaTypeHeaderValue("application/zip"), response.Content.Headers.ContentType);
        using var zip = new ZipArchive(response.Content.ReadAsStreamAsync().Result);
        var area = zip.Entries.Single(e => e.Name.StartsWith("area_level_report_"));
        Assert.Contains("PQE01,91001,1,", new StreamReader(area.Open()).ReadToEnd());
        // The posted output folder must stay empty, because the results come back only in the zip
        // response.
        Assert.Empty(Directory.GetFileSystemEntries(outside));
    }
}

/// <summary>
/// A session recorded on its own file: LoadPage, the first call of a recorded script, reselects the
/// user's latest file, so no other file is uploaded in this class.
/// </summary>
public class RecordingTests(InpatientGenerated flow) : IClassFixture<InpatientGenerated>
{
    [Fact]
    public void ARecordedSessionRunsAgainInTheProgramToTheSameFigures()
    {
        Assert.True((bool)ProgramHost.Post(flow.Client, "AutomationListService/SetRecordingStatus", new { isRecording = true })["status"]);
        ReportRun.Start(flow.Client, "ProviderLevelReportService", "Hospital", client =>
            ProgramHost.Post(client, "ProviderLevelReportService/SetSelectedHospitals", new { Hospitals = ProgramHost.Get(client, "ProviderLevelReportService/GetHospitals")["Hospitals"], showList = true }));
        // The export result's "name" field holds the path of the written file, which is read right
        // away for the later comparison.
        var exported = File.ReadAllText((string)ProgramHost.Post(flow.Client, "ProviderLevelReportService/ExportReport", new { name = "recorded", format = ".csv", description = "" })["name"]);
        Assert.True((bool)ProgramHost.Get(flow.Client, "AutomationListService/RecordingHasActions")["hasActions"]);
        ProgramHost.Post(flow.Client, "AutomationListService/SaveRecordingFile", new { fileName = "recorded", fileDescript = "provider report" });
        ProgramHost.Post(flow.Client, "AutomationListService/SetRecordingStatus", new { isRecording = false });
        Assert.False((bool)ProgramHost.Get(flow.Client, "AutomationListService/GetRecordingStatus")["status"]);

        var script = AutomationTests.Listed(flow, "recorded");
        var folder = Directory.CreateTempSubdirectory("recorded").FullName;
        Assert.Contains("Automation Process completed successfully.", RunInProgram(script, folder));
        // The first two lines are left out, so only the rows from the third line on must match
        // between the interactive export and the replayed script.
        Assert.Equal(exported.Split('\n').Skip(2), File.ReadAllText(Path.Combine(folder, "recorded.csv")).Split('\n').Skip(2));
        Assert.Contains("PSI06,Total,2,5,0.4", exported);

        flow.Client.PostAsync("/api/AutomationListService/RunAutomationScriptCMD", new StringContent(new Newtonsoft.Json.Linq.JObject { ["filePath"] = script }.ToString(), System.Text.Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        // The batch file is searched for anywhere under the host's config folder. Exactly one must
        // exist, and it must end with the command that starts the program on this script.
        var batch = Directory.GetFiles(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "tempautoscript.bat", SearchOption.AllDirectories).Single();
        Assert.EndsWith($"dalvovik.exe -automationfile \"{script}\"", File.ReadAllText(batch));

        var old = Path.Combine(folder, "old.qualanix");
        // The copy keeps every action of the recorded script but declares version 1.0.0, which the
        // run must reject.
        var json = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(script));
        json["version"] = "1.0.0";
        File.WriteAllText(old, json.ToString());
        var log = RunInProgram(old, folder);
        Assert.Contains("The automation script version is not supported by the application", log);
        Assert.Contains("Automation Process Failed.", log);
    }

    private string RunInProgram(string script, string folder)
    {
        ProgramHost.Post(flow.Client, "AutomationListService/RunAutomationScript", new { filePath = script, inputFile = "", mappingFile = "", outputFolder = folder });
        var log = "";
        // The run log is polled up to 240 times with 250 ms sleeps, which is about 60 seconds. The
        // loop stops as soon as the log contains "Automation Process", which both the completed
        // and the failed messages include. On a timeout, the last log read is returned.
        for (var tries = 0; tries < 240 && !log.Contains("Automation Process"); tries++, Thread.Sleep(250))
            log = (string)ProgramHost.Post(flow.Client, "AutomationListService/GetAutomationRunLog", new { })["log"];
        return log;
    }
}
