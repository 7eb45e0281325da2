/*
 * Checks the shared running host end to end: its Swagger document, a refused login, then a
 * logged-in call and a folder on disk.
 */
using Xunit;

namespace DalvoVik.Tests;

public class StartTests
{
    [Fact]
    public void TheStartedProgramShowsItsApiAndLetsTheSeededUserLogIn()
    {
        var host = ProgramHost.Shared;
        var anonymous = host.CreateClient();
        Assert.Contains("/api/UserLoginService/Login", anonymous.GetStringAsync("/swagger/v1/swagger.json").Result);
        // A wrong password must come back with this exact text in the response's "error" field.
        Assert.Equal("Invalid Username or Password!", (string)ProgramHost.Post(anonymous, "UserLoginService/Login", new { email = "systemadmin", password = "wrong" })["error"]);

        var client = host.LoggedInClient("start");
        // The order matters, because Assert.Equal compares the arrays element by element.
        Assert.Equal(new[] { "Inpatient", "Emergency" }, ProgramHost.Get(client, "SettingsService/GetSupportedDataTypes").ToObject<string[]>());
        // Passes only if this folder exists under the generator path once the program is running.
        Assert.True(Directory.Exists(Path.Combine(Global.GeneratorFolderPath, "Inpatient_2024")));
    }
}
