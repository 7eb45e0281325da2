using System.IO.Compression;
using DalvoVik.Generator;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;

namespace DalvoVik.Tests;

/// <summary>
/// The program's Generator folder in a temporary place: the default generator zips that the build
/// puts beside the program, unzipped as the first start does, and run through GenOrchestrator.
/// </summary>
public sealed class PluginHost
{
    public static readonly PluginHost Shared = new();

    public string Folder { get; } = Directory.CreateTempSubdirectory("generators").FullName;
    public GenOrchestrator Orchestrator { get; }

    private PluginHost()
    {
        foreach (var zip in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "DefaultUserData", "Generators"), "*.zip"))
            ZipFile.ExtractToDirectory(zip, Folder, true);
        Orchestrator = new GenOrchestrator(new GeneratorCacheProvider(Folder));
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("run").FullName;

    /// <summary>Runs an action and answers the error messages it raised.</summary>
    public List<string> Run(string module, string action, Dictionary<string, string> parameters)
    {
        var errors = new List<string>();
        var args = new GenParams { module = module, action = action, version = "2024", parameters = parameters };
        Orchestrator.Run(args, id => { }, progress => { }, error => errors.Add(error.Message)).Wait();
        return errors;
    }

    /// <summary>Runs a lookup action and answers its result.</summary>
    public T Result<T>(string module, string action, Dictionary<string, string> parameters = null)
    {
        T result = default;
        var args = new GenParams { module = module, action = action, version = "2024", parameters = parameters ?? new Dictionary<string, string>() };
        Orchestrator.Run<T>(args, id => { }, progress => { }, error => throw new InvalidOperationException(error.Message), r => result = r).Wait();
        return result;
    }
}
