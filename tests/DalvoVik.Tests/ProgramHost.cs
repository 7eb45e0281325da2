using System.Net.Http.Headers;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Newtonsoft.Json.Linq;

namespace DalvoVik.Tests;

/// <summary>
/// The program as Program and Startup join it, on a fresh data folder: appsettings.json leaves
/// DataFolder empty, so the data lands in the user's application-data folder, which this test run
/// points at a temporary folder.
/// </summary>
public sealed class ProgramHost : WebApplicationFactory<Program>
{
    public static readonly ProgramHost Shared = new();

    /// <summary>The repository's root, five folders above tests/DalvoVik.Tests/bin/&lt;Configuration&gt;/net10.0/.</summary>
    public static readonly string RepositoryFolder = new DirectoryInfo(AppContext.BaseDirectory).Parent.Parent.Parent.Parent.Parent.FullName;

    private ProgramHost()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("data").FullName);
        Program.Mode = "gui";
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseContentRoot(AppContext.BaseDirectory);

    /// <summary>The test server allows synchronous reads of the body, as StartupHelper sets Kestrel to.</summary>
    protected override TestServer CreateServer(IWebHostBuilder builder)
    {
        var server = base.CreateServer(builder);
        server.AllowSynchronousIO = true;
        return server;
    }

    /// <summary>A client of one DalvoVik session, logged in as the seeded user.</summary>
    public HttpClient LoggedInClient(string session)
    {
        var client = CreateClient();
        client.DefaultRequestHeaders.Add("dalvoVikSessionId", session);
        var token = (string)Post(client, "UserLoginService/Login", new { email = "systemadmin", password = "admin" })["token"];
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public static JToken Post(HttpClient client, string api, object body)
    {
        var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body), System.Text.Encoding.UTF8, "application/json");
        return Parse(client.PostAsync("/api/" + api, content).Result);
    }

    public static JToken Get(HttpClient client, string api) => Parse(client.GetAsync("/api/" + api).Result);

    /// <summary>Asks api every quarter second, for a minute at most, until done (by default at 100 percent).</summary>
    public static JToken Poll(HttpClient client, string api, Func<JToken, bool> done = null)
    {
        done ??= status => (double)status["PercentProcessed"] >= 100;
        JToken status = null;
        for (var tries = 0; tries < 240 && (status == null || !done(status)); tries++, Thread.Sleep(250))
            status = Get(client, api);
        return status;
    }

    private static JToken Parse(HttpResponseMessage response)
    {
        var text = response.Content.ReadAsStringAsync().Result;
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{(int)response.StatusCode}: {text}");
        return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
    }
}
