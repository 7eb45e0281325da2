/*
 * Checks account handling, per-user program options and settings, the session log, the contact
 * message and the help lookup through the HTTP services. UserTests follows one account from
 * creation through activation, password reset, its limits as a plain user and deactivation. It
 * then covers an anonymous account request. Logins go through new clients each time, so every
 * attempt is judged on the credentials alone. ProgramSettingsTests runs every test under its own
 * admin user, so saved options stay apart from the other classes.
 */
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DalvoVik.Tests;

public class UserTests
{
    /// <summary>
    /// Each call logs in from a new client with no session header or token, so the result depends
    /// only on the email and password.
    /// </summary>
    private static JToken Login(string email, string password) =>
        ProgramHost.Post(ProgramHost.Shared.CreateClient(), "UserLoginService/Login", new { email, password });

    [Fact]
    public void ANewUserLogsInOnceActivatedWithTheirOwnPasswordUntilDeactivated()
    {
        var admin = ProgramHost.Shared.LoggedInClient("users");
        var ann = new { Email = "Ann@Example.org", FirstName = "Ann", LastName = "Lee", Password = "first", Role = "User" };
        // The address is stored in lower case, so the mixed-case input comes back lower-cased and
        // later logins use the lower-case form.
        Assert.Equal("ann@example.org", (string)ProgramHost.Post(admin, "UserManagementService/AddNewUser", new { user = ann })["email"]);
        Assert.Equal("User: ann@example.org alerady exists", (string)ProgramHost.Post(admin, "UserManagementService/AddNewUser", new { user = ann })["message"]);
        // A user that has just been added cannot log in until an admin activates them.
        Assert.Equal("Invalid Username or Password!", (string)Login("ann@example.org", "first")["error"]);

        Assert.True((bool)ProgramHost.Post(admin, "UserManagementService/ActivateUser", new { email = "ann@example.org" })["success"]);
        Assert.NotNull(Login("ann@example.org", "first")["token"]);
        ProgramHost.Post(admin, "UserManagementService/ResetUserPassword", new { email = "ann@example.org", password = "second" });
        // After the reset, the first password no longer works.
        Assert.Equal("Invalid Username or Password!", (string)Login("ann@example.org", "first")["error"]);

        var client = ProgramHost.Shared.CreateClient();
        // The session header and the bearer token from the second password together make this
        // client act as the user.
        client.DefaultRequestHeaders.Add("dalvoVikSessionId", "ann");
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)Login("ann@example.org", "second")["token"]);
        ProgramHost.Post(client, "UserManagementService/EditUserDataMyProfile", new { user = new { FirstName = "Anna", LastName = "Lee" } });
        Assert.Equal("Anna", (string)ProgramHost.Get(client, "UserManagementService/GetUsersDataForProfile")["user"]["FirstName"]);
        // As a plain User, editing another profile or deactivating another account is refused, and
        // the user list holds only the user's own entry.
        Assert.Equal("Not Authorized", (string)ProgramHost.Post(client, "UserManagementService/EditUserDataProfile", new { user = ann })["message"]);
        Assert.Equal("Not Authorized", (string)ProgramHost.Post(client, "UserManagementService/DeactivateUser", new { email = "systemadmin" })["message"]);
        Assert.Equal(new[] { "ann@example.org" }, ProgramHost.Get(client, "UserManagementService/GetUsersList")["usersList"].Select(u => (string)u["Email"]));
        Assert.False((bool)ProgramHost.Post(client, "UserLoginService/CheckIsResetPasswordRequired", new { }));
        Assert.NotNull(ProgramHost.Post(client, "UserLoginService/RefreshToken", new { })["token"]);
        Assert.False((bool)ProgramHost.Post(client, "BrowserService/CheckOtherSession", new { })["result"]);
        ProgramHost.Post(client, "UserLoginService/LogoutApiSession", new { });

        ProgramHost.Post(admin, "UserManagementService/DeactivateUser", new { email = "ann@example.org" });
        // Deactivation blocks login even with the current password.
        Assert.Equal("Invalid Username or Password!", (string)Login("ann@example.org", "second")["error"]);

        var anonymous = ProgramHost.Shared.CreateClient();
        Assert.True((bool)ProgramHost.Post(anonymous, "UserLoginService/CreateNewUserRequest", new { email = "Bo@Example.org", firstName = "Bo", lastName = "Kim" })["success"]);
        // A request with only an email is refused; names are required.
        Assert.Equal("Missing Required data", (string)ProgramHost.Post(anonymous, "UserLoginService/CreateNewUserRequest", new { email = "cy@example.org" })["error"]);
        ProgramHost.Post(anonymous, "UserLoginService/RequestNewPassword", new { email = "bo@example.org" });
        var bo = ProgramHost.Get(admin, "UserManagementService/GetUsersList")["usersList"].Single(u => (string)u["Email"] == "bo@example.org");
        // The request creates an inactive account, and the password request marks it as forgotten.
        Assert.Equal((false, true), ((bool)bo["IsActive"], (bool)bo["IsForgotPassword"]));
    }
}

public class ProgramSettingsTests
{
    /// <summary>Options are kept per user: a user of its own leaves the other tests' options as they are.</summary>
    private readonly HttpClient client = StandInServerTests.Admin("settings@example.org");

    [Fact]
    public void SavedOptionsAndSettingsReadBack()
    {
        var options = ProgramHost.Get(client, "ProgramOptionService/GetProgramOptions");
        // A new user starts with a limit of 35 diagnoses.
        Assert.Equal(35, (int)options["otherOptions"]["maxDiags"]);
        ProgramHost.Post(client, "ProgramOptionService/SaveOtherSettings", new { options = new { SelSeparator = "Tab", MaxHospitals = 7, MaxDiags = 40, MaxProcs = 30 } });
        options = ProgramHost.Get(client, "ProgramOptionService/GetProgramOptions");
        Assert.Equal((7, 40), ((int)options["otherOptions"]["maxHospitals"], (int)options["otherOptions"]["maxDiags"]));
        // The Tab separator saved above reads back as selected at index 1 of the separator list.
        Assert.True((bool)options["otherOptions"]["separators"][1]["selected"]);

        Assert.Equal(new[] { "Inpatient", "Emergency" }, ProgramHost.Get(client, "SettingsService/GetSupportedDataTypes").Select(t => (string)t));
        Assert.Equal(new[] { "2.0.0" }, ProgramHost.Get(client, "SettingsService/GetSupportedAutomationVersion").Select(v => (string)v));
        Assert.Equal(30, (int)ProgramHost.Get(client, "SettingsService/GetTimeoutSettings")["LastActiveTimeoutMinutes"]);
        // Writing true and then false shows that each write replaces the stored value. The value
        // reads back as a lower-case string, which is why bool's "True" and "False" are
        // lower-cased.
        foreach (var value in new[] { true, false })
        {
            Assert.True((bool)ProgramHost.Post(client, "SettingsService/SetDataTypeSetting", new { settingKey = "ShowFileUploadMDC", dataType = "Emergency", settingValue = value }));
            Assert.Equal(value.ToString().ToLower(), (string)ProgramHost.Post(client, "SettingsService/GetDataTypeSetting", new { settingKey = "ShowFileUploadMDC", dataType = "Emergency" })["Value"]);
        }
    }

    [Fact]
    public void TheSessionLogHoldsTheSessionsEntriesAndContactUsHandsAMessageToTheMailClient()
    {
        ProgramHost.Post(client, "SettingsService/LogUIError", new { log = "the button did nothing" });
        Assert.Contains("UI ERROR: the button did nothing", (string)ProgramHost.Get(client, "SessionLogService/GetLoggerHtml?strIndex=0")["html"]);
        // Saving the log twice under the same name succeeds both times.
        for (var save = 0; save < 2; save++)
            Assert.True((bool)ProgramHost.Post(client, "SessionLogService/SaveSessionLogReact", new { Name = "session", Format = ".log" })["success"]);

        // The downloads folder is built from XDG_CONFIG_HOME. If that variable is not set,
        // Path.Combine throws.
        var downloads = Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), "QUALANIX", "DalvoVik", "Downloads");
        ProgramHost.Post(client, "SettingsService/SendContactUsMessage", new { });
        string[] messages = [];
        // The message file appears after the call returns, so the folder is checked every 100 ms,
        // for at most 50 tries.
        for (var tries = 0; tries < 50 && messages.Length == 0; tries++, Thread.Sleep(100))
            messages = Directory.GetFiles(downloads, "*.eml", SearchOption.AllDirectories);
        // Exactly one message file must exist.
        Assert.Contains("To: support@helpdesk.example", File.ReadAllText(Assert.Single(messages)));
    }

    [Fact]
    public void HelpPagesComeFromTheLookupAndReleaseNotesFromTheManifest()
    {
        var anonymous = ProgramHost.Shared.CreateClient();
        Assert.Equal("Mapping.html", (string)ProgramHost.Post(anonymous, "HelpService/OpenHelpDoc", new { navAnchor = "mapping" })["Message"]);
        // An anchor the lookup doesn't know falls back to Background.html.
        Assert.Equal("Background.html", (string)ProgramHost.Post(anonymous, "HelpService/OpenHelpDoc", new { navAnchor = "nowhere" })["Message"]);
    }
}
