/*
 * Extends InputFlow with the generation calls: select a module, send back the generator's own
 * option flags, start the run and poll GetStatus. Two subclasses give the class fixtures a fully
 * generated Inpatient session and a fully generated Emergency session.
 */
using Newtonsoft.Json.Linq;

namespace DalvoVik.Tests;

/// <summary>
/// An input file brought in, then its indicators generated through GenerateIndicatorsService as a
/// user calls it; every GetStatus answer until completion is kept.
/// </summary>
public class GenerationFlow : InputFlow
{
    public List<JToken> Statuses { get; } = new();
    public string Output => Path.Combine(UploadFolder, "Output", "2024");

    /// <summary>
    /// The base constructor uploads, maps and loads the file before Generate runs.
    /// </summary>
    public GenerationFlow(string session, string dataType, string fileName, string[] lines, string module) : base(session, dataType, fileName, lines) => Generate(module);

    public GenerationFlow(HttpClient client, string session) : base(client, session)
    {
    }

    public void Generate(string module)
    {
        Answers["GetModuleStatusReact"] = ProgramHost.Get(Client, "GenerateIndicatorsService/GetModuleStatusReact");
        Answers["SetSelectedModule"] = ProgramHost.Post(Client, "GenerateIndicatorsService/SetSelectedModule", new Dictionary<string, bool> { [module + "ModuleSelected"] = true });
        var flags = ProgramHost.Get(Client, "GenerateIndicatorsService/GetGenerateOptionFlags");
        // The options sent are the ones GetGenerateOptionFlags reports, so the generator's
        // defaults are kept.
        Answers["SetGeneratorOptions"] = ProgramHost.Post(Client, "GenerateIndicatorsService/SetGeneratorOptions", new { CovidFlag = (int)flags["GeneratedCovidFlag"], PRDAYFlag = (int)flags["GeneratedPRDAYFlag"], MDCFlag = (bool)flags["GeneratedMDCFlag"] });
        Answers["GetMissingRequiredFields"] = ProgramHost.Get(Client, "GenerateIndicatorsService/GetMissingRequiredFields");
        Answers["StartGeneration"] = ProgramHost.Post(Client, "GenerateIndicatorsService/StartGeneration", new { });
        // Makes up to 240 tries, 250 ms apart, which is about a minute. It stops once the last
        // status is Completed, so Statuses[^1] is the final answer, or the last one seen if time
        // runs out.
        for (var tries = 0; tries < 240 && (Statuses.Count == 0 || (string)Statuses[^1]["Status"] != "Completed"); tries++, Thread.Sleep(250))
            Statuses.Add(ProgramHost.Get(Client, "GenerateIndicatorsService/GetStatus"));
    }
}

/// <summary>
/// Each subclass uses its own session id, so the two fixtures log in as separate sessions.
/// </summary>
public class InpatientGenerated() : GenerationFlow("inpatient-generated", "Inpatient", "inpatient.csv", InpatientInput.InpatientLines, "PSI");

public class EmergencyGenerated() : GenerationFlow("emergency-generated", "Emergency", "emergency.csv", EmergencyInput.EmergencyLines, "PQE");
