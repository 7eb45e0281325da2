/*
 * Builds a code-set report for the current session and returns it as JSON, or writes it to a CSV
 * or XLSX file in the user's download folder. Both endpoints go through GetCodeSetReportObject,
 * which fetches the code list as a JSON string from ReportServiceProvider, drops "**OTHER**"
 * entries, optionally pages the rest, and wraps them in an anonymous result object. The save
 * endpoint checks the target path with IsInsideFolder before ExportObjectReport reads that same
 * object dynamically to write rows. Session-scoped collaborators are looked up again from the
 * provider on every property access, keyed by the request's session id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Generator;
using DalvoVik.Helpers;
using DalvoVik.Services;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DalvoVik.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json.Serialization;

namespace DalvoVik.Controllers
{
    [Route("api/[controller]")]
    [ApiController]
    public class CodeSetReportService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;

        /// <summary>
        /// Every property below calls GetOrSet with this id on each access, so they all resolve
        /// against whatever session the current request carries.
        /// </summary>
        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(HttpContext.Request);
        private SessionConfig _sessionconfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        private GenOrchestrator _genOrchestrator => _qualanixServiceProvider.GetOrSet<GenOrchestrator>(sessionId);
        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);
        public CodeSetReportService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI]
        [HttpPost("[action]")]
        public IActionResult GetCodeSetReport([FromBody] dynamic postParams)
        {
            // Item1 says whether a report was built; on success Item2 is the anonymous result
            // object, and on failure it is an error message string.
            var codeSetReportResult = GetCodeSetReportObject(postParams);

            // The success object is serialized with Newtonsoft into a string before it is passed
            // to Ok, so the body carries that JSON text.
            if (codeSetReportResult.Item1)
                return Ok(JsonConvert.SerializeObject(codeSetReportResult.Item2));
            else
                return BadRequest(codeSetReportResult.Item2);
        }

        /// <summary>
        /// Returns (true, result) only when the service gives back a non-empty JSON string; an
        /// empty result or any exception, including a missing codeSet or codeType causing a null
        /// dereference, falls through to (false, "Do not get output.").
        /// </summary>
        private Tuple<bool,object> GetCodeSetReportObject(dynamic postParams)
        {
            try
            {
                var codeSet = (string)postParams.codeSet;
                var repSvc = new ReportServiceProvider(_sessionconfig, this._genOrchestrator, this.Global);
                // The code set name is upper-cased for the lookup, while the original casing is
                // kept for the title built below.
                string retVal = repSvc.GetCodeSetList(Global.PatientLevelReportSelectedModule, codeSet.ToUpper());
                int page = -1;//default not paging

                if (postParams["page"] != null)
                {
                    // A value that cannot be parsed leaves page at 0, which still counts as
                    // paging: Skip(500 * -1) skips nothing, so page 0 returns the same first 500
                    // items as page 1.
                    int.TryParse((string)postParams.page, out page);
                }

                // check for Newtonsoft serialized JSON
                if (!string.IsNullOrEmpty(retVal))
                {
                    dynamic resultData = JsonConvert.DeserializeObject<object>(retVal);

                    string codeType = (string) postParams.codeType;
                    JArray QIFormats = (JArray)resultData.QIFormats;
                    // The filter is lazy and is enumerated twice, once for the item list and once
                    // for totalItems, so totalItems counts every non-OTHER code rather than just
                    // the current page.
                    IEnumerable<JToken> codeinfoList = QIFormats.Where(s => !s["Code"].ToString().Contains("**OTHER**"));
                    string name = ((string)postParams.codeSet) + " " + resultData.SetNameDescription;

                    var obj = new
                    {
                        success = true,
                        resultData = new
                        {
                            codeSetTitle = (codeType.ToLower() == "procedure" ? "Procedure set " : codeType + " set ") + name,
                            resultFooter = "",
                            codeinfoList = page > -1 ? codeinfoList.Select(s => new { codeNo = s["Code"].ToString(), codeDescription = s["Description"].ToString() }).Skip((500 * (page - 1))).Take(500).ToArray() : codeinfoList.Select(s => new { codeNo = s["Code"].ToString(), codeDescription = s["Description"].ToString() }).ToArray(),
                            currentPageNumber = 1,
                            nextPage = page,
                            totalItems = codeinfoList.Count()
                        }
                    };

                    return new Tuple<bool, object>(true, obj);
                }
            }
            catch (Exception ex)
            {
                Logger.ShowError("", ex, Global);
                _telemetryLogger.LogErrorTelemetry(ex);
            }

            return new Tuple<bool, object>(false, "Do not get output.");
        }


        [DalvoVikAPI]
        [HttpPost("[action]")]
        public object SaveCodeSetReportReact([FromBody] JObject postParams)
        {
            string format = "";
            string name = "";
            string description = "";
            string filePath = "";

            if (postParams != null)
            {
                format = postParams.GetValue("format", StringComparison.OrdinalIgnoreCase).Value<string>();
                // The format is appended directly to the name, so it must include the dot, e.g.
                // name "report" with format ".csv" gives "report.csv"; ExportObjectReport matches
                // ".csv" and ".xlsx" exactly.
                name = postParams.GetValue("name", StringComparison.OrdinalIgnoreCase).Value<string>() + format;
                description = postParams.GetValue("description", StringComparison.OrdinalIgnoreCase).Value<string>();

                string downPath = Global.DownloadFolderPath(User.GetUserDir());
                if (!Directory.Exists(downPath))
                {
                    Directory.CreateDirectory(downPath);
                }

                filePath = Path.Combine(downPath, name);
                // Rejects names such as "..\\other" that Path.Combine would resolve outside the
                // user's download folder.
                if (!IsInsideFolder(downPath, filePath))
                    return null;

                Tuple<bool, object> obj = GetCodeSetReportObject(postParams);
                if (!obj.Item1)
                    return null;

                // An unsupported format still returns a response with the file path and name, but
                // Result holds the error code, and no file is written.
                var result = ExportObjectReport(obj.Item2, filePath, format);

                return new
                {
                    Result = result,
                    Name = name,
                    FilePath = filePath,
                    Description = description
                };
            }

            return null;
        }

        private static bool IsInsideFolder(string folder, string path)
        {
            // A separator is appended so that a sibling such as "downloads2" does not pass as
            // inside "downloads". The length check rejects the folder itself, and the ordinal
            // comparison is case-sensitive.
            string baseFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
            string pathFull = Path.GetFullPath(path);
            return pathFull.StartsWith(baseFull, StringComparison.Ordinal) && pathFull.Length > baseFull.Length;
        }

        /// <summary>
        /// The input is the anonymous object from GetCodeSetReportObject, so resultData,
        /// codeSetTitle and codeinfoList are read through dynamic binding.
        /// </summary>
        private object ExportObjectReport(dynamic input, string filePath, string format)
        {
            if (format == ".csv")
            {
                // ToLines yields Environment.NewLine as a line of its own, and WriteAllLines adds
                // its own line break after it, so two blank lines separate the title from the
                // header row.
                System.IO.File.WriteAllLines(filePath, ToLines(input.resultData));

                return new { ResultCode = EResultCode.OK };
            }
            else if (format == ".xlsx")
            {
                // Create a spreadsheet document by supplying the filepath.
                using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(filePath, SpreadsheetDocumentType.Workbook))
                {
                    // Add a WorkbookPart to the document.
                    spreadsheetDocument.AddWorkbookPart();
                    spreadsheetDocument.WorkbookPart.Workbook = new DocumentFormat.OpenXml.Spreadsheet.Workbook();

                    DefinedNames definedNames1 = new DocumentFormat.OpenXml.Spreadsheet.DefinedNames();

                    spreadsheetDocument.WorkbookPart.Workbook.Append(new BookViews(new WorkbookView()));

                    // The styles part is created with the fixed relationship id "rId3" and filled
                    // by ExcelHelpers.
                    var stylesPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorkbookStylesPart>("rId3");
                    ExcelHelpers.GenerateWorkbookStylesPartContentNew(stylesPart);

                    Worksheet worksheet = new Worksheet();
                    Columns columns = new Columns();

                    // Columns 1 to 3 are 20 wide and columns 4 to 8 are 100 wide; the report
                    // itself only fills A and B.
                    columns.Append(new Column { Min = 1, Max = 3, Width = 20, CustomWidth = true });
                    columns.Append(new Column { Min = 4, Max = 8, Width = 100, CustomWidth = true });

                    worksheet.Append(columns);

                    var sheets = spreadsheetDocument.WorkbookPart.Workbook.
                       AppendChild<Sheets>(new Sheets());

                    // Append a new worksheet and associate it with the workbook.
                    var worksheetPart = spreadsheetDocument.WorkbookPart.
                        AddNewPart<WorksheetPart>();
                    SheetData sheetData = new SheetData();

                    // Row layout: row 1 is the title, row 2 is blank, row 3 holds the Code and
                    // Description headers, and data starts at row 4.
                    int rowIndex = 1;

                    Row row = new Row() { RowIndex = (UInt32)rowIndex };
                    Cell cell = new Cell()
                    {
                        CellReference = $"A{rowIndex}",
                        DataType = CellValues.String,
                        CellValue = new CellValue(input.resultData.codeSetTitle)
                    };
                    row.AppendChild(cell);
                    sheetData.AppendChild(row);

                    rowIndex += 1;
                    row = new Row() { RowIndex = (UInt32)rowIndex };
                    cell = new Cell()
                    {
                        CellReference = $"A{rowIndex}",
                        DataType = CellValues.String,
                        CellValue = new CellValue("")
                    };
                    row.AppendChild(cell);
                    sheetData.AppendChild(row);

                    rowIndex += 1;
                    row = new Row() { RowIndex = (UInt32)rowIndex };
                    cell = new Cell()
                    {
                        CellReference = $"A{rowIndex}",
                        DataType = CellValues.String,
                        CellValue = new CellValue("Code")
                    };
                    row.AppendChild(cell);

                    // The "Description" header goes in the same row as the "Code" header, at B3.
                    cell = new Cell()
                    {
                        CellReference = $"B{rowIndex}",
                        DataType = CellValues.String,
                        CellValue = new CellValue("Description")
                    };
                    row.AppendChild(cell);
                    sheetData.AppendChild(row);

                    rowIndex += 1;
                    foreach (var codeinfo in input.resultData.codeinfoList)
                    {
                        // Data rows and cells get no RowIndex or CellReference, so their position
                        // comes from document order after the three numbered rows; rowIndex is
                        // still incremented but is no longer read.
                        Row row2 = new Row() { };
                        cell = new Cell() { DataType = CellValues.String };
                        cell.CellValue = new CellValue(codeinfo.codeNo);
                        row2.Append(cell);

                        cell = new Cell() { DataType = CellValues.String };
                        // Null or whitespace descriptions are written as empty strings, the same
                        // as in the CSV output.
                        cell.CellValue = new CellValue(!String.IsNullOrWhiteSpace(codeinfo.codeDescription) ? codeinfo.codeDescription : string.Empty);
                        row2.Append(cell);

                        sheetData.AppendChild(row2);
                        rowIndex += 1;
                    }

                    worksheet.Append(sheetData);

                    IgnoredErrors ignoredErrors = new IgnoredErrors();
                    // Codes are stored as text cells, so the "number stored as text" warning is
                    // suppressed for columns A to Z.
                    ignoredErrors.AppendChild(new IgnoredError() { NumberStoredAsText = true, SequenceOfReferences = new ListValue<StringValue>() { InnerText = "A:Z" } });

                    worksheet.Append(ignoredErrors);

                    worksheetPart.Worksheet = worksheet;

                    // The title and blank rows are merged across A and B to span both data
                    // columns.
                    MergeCells mergeCells = new MergeCells();
                    mergeCells.Append(new MergeCell() { Reference = new StringValue("A1:B1") });
                    mergeCells.Append(new MergeCell() { Reference = new StringValue("A2:B2") });

                    // MergeCells must follow SheetData in the worksheet schema order, and
                    // IgnoredErrors comes later still, so inserting directly after SheetData keeps
                    // the elements in valid order.
                    worksheetPart.Worksheet.InsertAfter(mergeCells, worksheetPart.Worksheet.Elements<SheetData>().First());

                    Sheet sheet = new DocumentFormat.OpenXml.Spreadsheet.Sheet()
                    {
                        Id = spreadsheetDocument.WorkbookPart.GetIdOfPart(spreadsheetDocument.WorkbookPart.WorksheetParts.First()),
                        SheetId = 1,
                        Name = "Sheet1"
                    };
                    sheets.Append(sheet);

                    // An empty DefinedNames element is appended after Sheets before the workbook
                    // is saved.
                    spreadsheetDocument.WorkbookPart.Workbook.Append(definedNames1);
                    spreadsheetDocument.WorkbookPart.Workbook.Save();

                    return new { ResultCode = EResultCode.OK };
                }
            }

            // Reached for any format other than the exact strings ".csv" and ".xlsx", including
            // different casing.
            return new { ResultCode = EResultCode.Error, Data = "Not Implemented" };
        }

        private IEnumerable<string> ToLines(dynamic result)
        {
            // Each field is wrapped in double quotes, so commas inside a description stay within
            // one CSV field.
            string tmp = "\"{0}\"";
            yield return string.Format(tmp, result.codeSetTitle);
            yield return Environment.NewLine;
            yield return "Code,Description";
            foreach (var item in result.codeinfoList)
            {
                string result1 = "\"{0}\",\"{1}\"";
                var itemCode = item.codeNo;
                var itemValue = !String.IsNullOrWhiteSpace(item.codeDescription) ? item.codeDescription : string.Empty;
                yield return string.Format(result1, itemCode, itemValue);
            }
        }
    }
}
