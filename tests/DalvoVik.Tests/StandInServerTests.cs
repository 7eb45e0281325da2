using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalvoVik.Tests;

/// <summary>
/// The stand-in of stubs/ for the telemetry, feedback and update servers, started as the README
/// starts it on the port that appsettings.json names, serving a new Inpatient data version.
/// </summary>
public sealed class StandInServer : IDisposable
{
    /// <summary>
    /// Holds updates/ and data/ for the server to serve, and received/, which Received reads.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("standin").FullName;
    private readonly Process server;

    public StandInServer()
    {
        var script = Path.Combine(ProgramHost.RepositoryFolder, "stubs", "standin_server.py");
        Directory.CreateDirectory(Path.Combine(Folder, "updates"));
        Directory.CreateDirectory(Path.Combine(Folder, "data"));
        var unzipped = Directory.CreateTempSubdirectory("generator").FullName;
        // Repacks the shipped Inpatient_2024 generator as Inpatient_2025, without versionInfo.txt,
        // to serve as the new data version.
        ZipFile.ExtractToDirectory(Path.Combine(AppContext.BaseDirectory, "DefaultUserData", "Generators", "Inpatient_2024.zip"), unzipped);
        File.Delete(Path.Combine(unzipped, "Inpatient_2024", "versionInfo.txt"));
        ZipFile.CreateFromDirectory(Path.Combine(unzipped, "Inpatient_2024"), Path.Combine(Folder, "data", "Inpatient_2025.zip"));
        // Copies the shipped app-upgrade file with Inpatient_2025 added as a compatible data
        // version of its first installer entry.
        var installers = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DefaultUserData", "BackupUpgradeData", "dalvovikappupgrade.txt")));
        ((JArray)installers["DalvoVikInstallers"][0]["compatibledataversion"]).Add("Inpatient_2025");
        File.WriteAllText(Path.Combine(Folder, "updates", "dalvovikappupgrade.txt"), installers.ToString());
        // The data-upgrade manifest lists one Inpatient version, 2025, whose download URL points
        // at the zip above on the same port.
        File.WriteAllText(Path.Combine(Folder, "updates", "dalvovikdataupgrade.txt"), new JObject
        {
            ["DalvoVikDataVersions"] = new JArray(new JObject
            {
                ["version"] = "2025", ["versionLabel"] = "v2025", ["releasedate"] = "07/01/2025", ["type"] = "data", ["supporteddata"] = "Inpatient",
                ["allow-upgrade"] = "true", ["download-url"] = "http://127.0.0.1:5080/data/Inpatient_2025.zip", ["message"] = "PSI 2025", ["datatype"] = "Inpatient",
            }),
        }.ToString());
        // Starts python3 with the script, the port and the folder as arguments.
        server = Process.Start(new ProcessStartInfo("python3") { ArgumentList = { script, "5080", Folder } });
        using var probe = new HttpClient();
        // Makes up to 50 tries, 100 ms apart. A refused connection throws AggregateException
        // through .Result, and any response, whatever its status, ends the wait. If no response
        // comes, the constructor returns anyway.
        for (var tries = 0; tries < 50; tries++, Thread.Sleep(100))
            try { probe.GetAsync("http://127.0.0.1:5080/").Result.Dispose(); break; } catch (AggregateException) { }
    }

    /// <summary>
    /// Reads everything the server recorded under the given name, so telemetry reads
    /// received/telemetry.jsonl.
    /// </summary>
    public string Received(string path) => File.ReadAllText(Path.Combine(Folder, "received", path + ".jsonl"));

    /// <summary>
    /// Kills the server process when xUnit disposes the fixture after the class's tests.
    /// </summary>
    public void Dispose() => server.Kill();
}

public class StandInServerTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>A user of their own, so that no other test's file is this session's file.</summary>
    internal static HttpClient Admin(string email)
    {
        // Logs in as the seeded admin, with the new email as the session id, and then creates and
        // activates the user.
        var admin = ProgramHost.Shared.LoggedInClient(email);
        ProgramHost.Post(admin, "UserManagementService/AddNewUser", new { user = new { Email = email, FirstName = "A", LastName = "B", Password = "pw", Role = "Admin" } });
        ProgramHost.Post(admin, "UserManagementService/ActivateUser", new { email });
        // A fresh client, so that the new user's token does not replace the admin client's
        // headers.
        var client = ProgramHost.Shared.CreateClient();
        client.DefaultRequestHeaders.Add("dalvoVikSessionId", email);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)ProgramHost.Post(client, "UserLoginService/Login", new { email, password = "pw" })["token"]);
        // Opens the landing page before the session is used, as InputFlow's constructor does.
        ProgramHost.Get(client, "LandingService/LoadPage");
        return client;
    }

    /// <summary>
    /// Returns the raw body text, for endpoints that answer with plain strings.
    /// </summary>
    private static string Text(HttpClient client, string api) => client.GetStringAsync("/api/" + api).Result;

    [Fact]
    public void TelemetryOfAnOptedInUserReachesTheServerOnceAndIsCleaned()
    {
        var client = Admin("telemetry@example.org");
        // A new user starts out unacknowledged.
        Assert.False((bool)ProgramHost.Get(client, "SettingsService/IsUserTelemetryAcknowledged"));
        ProgramHost.Post(client, "SettingsService/ChangeOptInUserSettings", new { isOptedIn = true, isAcknowledged = true });
        Assert.True((bool)ProgramHost.Get(client, "SettingsService/IsUserTelemetryAcknowledged"));
        // Activating an unregistered email is expected to leave the not-registered message that
        // the first transmit sends.
        ProgramHost.Post(client, "UserManagementService/ActivateUser", new { email = "nobody@example.org" });

        Assert.Equal("Telemetry has been sent successfully", Text(client, "TelemetryManagementService/TransmitTelemetry"));
        Assert.Contains("nobody@example.org is not registered", server.Received("telemetry"));
        // A second transmit finds nothing new, so each entry reaches the server only once.
        Assert.Equal("There are no new telemetries to transmit", Text(client, "TelemetryManagementService/TransmitTelemetry"));
        Assert.Equal("Telemetry has been cleaned successfully", Text(client, "TelemetryManagementService/CleanTelemetry"));

        Assert.True((bool)ProgramHost.Post(client, "TelemetryManagementService/SendFeedback", new { Type = "Idea", Description = "more charts", ContactMe = false })["isSuccess"]);
        Assert.Contains("more charts", server.Received("feedback"));
    }

    [Fact]
    public void ANewDataVersionDownloadsInstallsListsAndBecomesCurrent()
    {
        var client = Admin("updates@example.org");
        // This constructor only loads the landing page, so Prepare and Load are called here.
        var flow = new GenerationFlow(client, "updates@example.org");
        flow.Prepare("Inpatient", "inpatient.csv", InpatientInput.InpatientLines, false);
        flow.Load();
        Assert.Equal(new[] { "Provider-level PSI and area-level PQE reports from the sample data version 2024." },
            ProgramHost.Get(client, "ReleaseNoteServices/GetReleaseNoteInfo")["notes"].Select(n => (string)n));
        // Exactly one Inpatient update is expected: the 2025 version, not yet installed.
        var update = ProgramHost.Get(client, "UpdateAppService/GetInpatientAvailableUpdates").Single();
        Assert.Equal(("2025", false), ((string)update["Version"], (bool)update["Installed"]));
        Assert.Equal("2025", (string)ProgramHost.Get(client, "UpdateAppService/GetAvailableUpdates").Single()["Version"]);
        // The place where UnzipNewVersion is expected to put the version, under the data folder
        // that ProgramHost set through XDG_CONFIG_HOME.
        var installed = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "QUALANIX", "DalvoVik", "Generator", "Inpatient_2025");
        // The finally block deletes the installed version even when an assertion fails.
        try
        {
            Assert.True((bool)ProgramHost.Post(client, "UpdateAppService/DownloadNewVersion", update)["success"]);
            JToken status = null;
            // Polls up to 100 times, 100 ms apart, until downloadPercent reaches 100.
            for (var tries = 0; tries < 100 && (status == null || (int)status["downloadPercent"] < 100); tries++, Thread.Sleep(100))
                status = ProgramHost.Get(client, "UpdateAppService/DownloadNewVersionStatus");
            Assert.Equal("", (string)status["errorMsg"]);
            Assert.True((bool)ProgramHost.Post(client, "UpdateAppService/UnzipNewVersion", update)["success"]);
            Assert.True(File.Exists(Path.Combine(installed, "PSI", "PSIGenerator.dll")));

            Assert.Contains("2025", ProgramHost.Get(client, "UpdateAppService/GetVersionsToSwitchTo").Select(v => (string)v["Version"]));
            Assert.Equal("2025", (string)ProgramHost.Post(client, "UpdateAppService/ChangeCurrentVersion", new { dataType = "Inpatient", version = "2025" })["currentDataVersion"]);
            Assert.True((bool)ProgramHost.Get(client, "UpdateAppService/GetCurrentDataVersion")["enabled"]);
            // Generating again now runs the 2025 version, whose output goes under Output/2025.
            flow.Generate("PSI");
            Assert.Equal("Completed", (string)flow.Statuses[^1]["Status"]);
            Assert.True(File.Exists(Path.Combine(flow.UploadFolder, "Output", "2025", "PSI_Hospital.qualanix")));
        }
        finally
        {
            if (Directory.Exists(installed)) Directory.Delete(installed, true);
        }
    }
}
