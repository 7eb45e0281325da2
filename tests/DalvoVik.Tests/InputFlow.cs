/*
 * Drives one session through the input screens over HTTP with ProgramHost's Get, Post and Poll,
 * keeping each JSON answer in Answers. The constructors log in and load the landing page. Prepare
 * then uploads, validates, maps and saves the crosswalk, and Load must follow it to load the rows.
 * Upload and UploadFolder read the path from the upload answer, so they work only after Prepare.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json.Linq;

namespace DalvoVik.Tests;

/// <summary>
/// One DalvoVik session that brings an input file in through the HTTP API, in the order a user
/// calls it: landing, upload, select, file options, readability check, mapping, mapping check,
/// prepare crosswalk, recoding and load. Each answer is kept under the name of its call.
/// </summary>
public class InputFlow
{
    public HttpClient Client { get; }
    public Dictionary<string, JToken> Answers { get; } = new();
    private readonly string session;
    /// <summary>
    /// The server's answer to the upload carries the stored file path in its response field.
    /// </summary>
    public string Upload => (string)Answers["UploadSelectedFile"]["response"];
    /// <summary>
    /// Two folders above the uploaded file, where the generation output is read.
    /// </summary>
    public string UploadFolder => Path.GetDirectoryName(Path.GetDirectoryName(Upload));

    /// <summary>
    /// Chains to the session constructor, which logs in and loads the landing page, and then runs
    /// the whole input flow.
    /// </summary>
    public InputFlow(string session, string dataType, string fileName, string[] lines) : this(session)
    {
        Prepare(dataType, fileName, lines, false);
        Load();
    }

    public InputFlow(string session) : this(ProgramHost.Shared.LoggedInClient(session), session)
    {
    }

    public InputFlow(HttpClient client, string session)
    {
        this.session = session;
        Client = client;
        // Every constructor path loads the landing page first, as a user would open it.
        Answers["LoadPage"] = ProgramHost.Get(Client, "LandingService/LoadPage");
    }

    /// <summary>The calls from the upload to the saved crosswalk; an appended file's options are
    /// set twice, as when the user steps back to the options screen.</summary>
    public void Prepare(string dataType, string fileName, string[] lines, bool append)
    {
        // A name ending in .xlsx is sent as a workbook built from the lines. Any other name is
        // sent as the lines joined with newlines, plus a trailing newline.
        var content = new MultipartFormDataContent
        {
            { new StringContent(fileName), "fileName" },
            { new StringContent(dataType), "dataType" },
            { new StringContent(append.ToString().ToLower()), "isAppend" },
            { new ByteArrayContent(fileName.EndsWith(".xlsx") ? Workbook(lines) : System.Text.Encoding.UTF8.GetBytes(string.Join("\n", lines) + "\n")), "file", fileName }
        };
        Answers["UploadSelectedFile"] = JToken.Parse(Client.PostAsync("/api/FileUploadService/UploadSelectedFile", content).Result.Content.ReadAsStringAsync().Result);
        Answers["SelectFile"] = ProgramHost.Post(Client, "SelectInputFileService/SelectFile", new { selectFile = Upload, appendFile = append });
        // Runs once, or twice when appending.
        for (var times = append ? 2 : 1; times > 0; times--)
            Answers["SetOptions"] = ProgramHost.Post(Client, "SelectFileOptionsService/SetOptions", new { FirstRowContainsNames = true, ValuesAreEnclosedInQuotes = false, UnknownFormatOption = true });
        // This GET only starts the validation. Its answer is not kept, and Poll then waits for 100
        // percent.
        ProgramHost.Get(Client, "ImportReadabilityService/PerformReadabilityValidation");
        Answers["GetStatusReadabilityValidation"] = ProgramHost.Poll(Client, "ImportReadabilityService/GetStatusReadabilityValidation");
        Answers["GetReadabilityValidationStats"] = ProgramHost.Get(Client, "ImportReadabilityService/GetReadabilityValidationStats");
        var mapping = ProgramHost.Get(Client, "MappingService/GetMapping");
        Answers["GetMapping"] = mapping;
        // Maps each DXPOA column to a Present on Admission name before the mapping is sent back,
        // so DXPOA3 becomes Present on Admission 3.
        foreach (var column in mapping["InputVars"].Where(c => ((string)c["ColumnName"]).StartsWith("DXPOA")))
            column["QiVariableName"] = "Present on Admission " + ((string)column["ColumnName"]).Substring(5);
        Answers["SetMapping"] = ProgramHost.Post(Client, "MappingService/SetMapping", mapping["InputVars"]);
        Answers["GetMappingCheckVars"] = ProgramHost.Get(Client, "MappingCheckService/GetMappingCheckVars");
        // This endpoint's answer is read from the filePath response header, not from the body.
        Answers["SaveMappingCheckRecommendedVarsReact"] = JToken.FromObject(Client.PostAsync("/api/MappingCheckService/SaveMappingCheckRecommendedVarsReact", new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(new { format = ".csv", name = session + "_mapcheck", description = "" }), System.Text.Encoding.UTF8, "application/json")).Result.Headers.GetValues("filePath").First());
        ProgramHost.Post(Client, "PrepareCrosswalkService/StartPrepare", new { });
        Answers["GetPrepareCrosswalkProgress"] = ProgramHost.Poll(Client, "PrepareCrosswalkService/GetPrepareCrosswalkProgress");
        Answers["GetCrossWalkVars"] = ProgramHost.Get(Client, "CrosswalkService/GetCrossWalkVars");
        // Saves the crosswalk unchanged, as it was fetched.
        Answers["SaveCrossWalkVars"] = ProgramHost.Post(Client, "CrosswalkService/SaveCrossWalkVars", Answers["GetCrossWalkVars"]["resultData"]);
    }

    public void Load()
    {
        Answers["StartDataLoad"] = ProgramHost.Post(Client, "DataLoaderService/StartDataLoad", new { });
        Answers["GetStatus"] = ProgramHost.Poll(Client, "DataLoaderService/GetStatus");
        Answers["GetDataLoadReport"] = ProgramHost.Get(Client, "DataLoaderService/GetDataLoadReport");
        Answers["GetTotalRecordInputFile"] = ProgramHost.Get(Client, "DataCheckService/GetTotalRecordInputFile");
    }

    /// <summary>
    /// Each line becomes one row, split at every comma, and each value is stored as an inline text
    /// cell.
    /// </summary>
    private static byte[] Workbook(string[] lines)
    {
        using var stream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbook = document.AddWorkbookPart();
            workbook.Workbook = new Workbook();
            var sheet = workbook.AddNewPart<WorksheetPart>();
            sheet.Worksheet = new Worksheet(new SheetData(lines.Select(line => new Row(line.Split(',').Select(v => new Cell { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(v)) })))));
            workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Sheet1" }));
        }
        // The stream is read after the document's using block has closed it, so the package has
        // already been written to the stream.
        return stream.ToArray();
    }
}
