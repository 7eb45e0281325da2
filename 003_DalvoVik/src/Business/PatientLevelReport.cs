/*
 * Exports patient-level indicator reports, one file per indicator, by reading a CSV of per-record
 * indicator flags and writing the matching rows to CSV or XLSX. A bulk export runs on a background
 * thread. DoExportAll walks the requested filters, and ExportAllReportsByFilter writes one CSV per
 * module indicator into a per-filter folder under a temporary directory. ZipReports then packs
 * that directory into the requested file. Progress lives in instance fields that the worker writes
 * and ExportAllPatientStatus reads, so one instance tracks one bulk export at a time.
 * ProcessReportRequest does the filtering, searching and paging, using indicator metadata from the
 * generator's Indicators_List.csv files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DalvoVik.Constants;
using DalvoVik.Models;
using CsvHelper;
using Newtonsoft.Json;
using System.IO.Compression;
using System.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace DalvoVik.Business
{
    public class PatientLevelReport
    {
        /// <summary>
        /// Supplies the output folder holding indicators_list.qualanix, the generator path and the
        /// data version printed in report headers.
        /// </summary>
        private readonly SessionConfig _sessionconfig;
        /// <summary>
        /// Its FileUploadDataType picks the column map in QiConstants.PatientLevelReportColumns; it
        /// is also handed to QIBase when a bulk export starts.
        /// </summary>
        private readonly Global Global;
        /// <summary>
        /// Progress state written by the bulk-export thread and read by ExportAllPatientStatus;
        /// DoExportAll resets this and the next three fields at the start of each run.
        /// </summary>
        private bool isExportComplete = false;
        private string exportStatus = "start";
        private int processPercent = 0;
        private int processCount = 0;
        /// <summary>
        /// Count of comma-separated entries in the request's Type, including entries that match no
        /// report type; it is one factor of the progress denominator.
        /// </summary>
        private int reportFiltersCount = 0;
        /// <summary>
        /// Set only after a successful zip and not reset by DoExportAll, so it keeps the last
        /// successful path until another run succeeds.
        /// </summary>
        private string exportAllFilePath = null;

        //constructor

        public PatientLevelReport(SessionConfig sessionConfig, Global global)
        {
            _sessionconfig = sessionConfig;
            Global = global;
        }

        /// <summary>
        /// Removes an existing archive first, because ZipFile.CreateFromDirectory throws when the
        /// destination already exists. Entry names are relative to path, so the archive holds the
        /// per-filter folders without the temp directory's own name.
        /// </summary>
        public void ZipReports(string path, string zipFileName)
        {
            if (File.Exists(zipFileName))
            {
                File.Delete(zipFileName);
            }

            ZipFile.CreateFromDirectory(path, zipFileName);
        }

        /// <summary>
        /// Starts DoExportAll on a background thread and returns at once without waiting for it;
        /// callers poll ExportAllPatientStatus for progress. As a background thread, the export
        /// ends if the process exits.
        /// </summary>
        public QIBase ExportAllPatientReports(ExportPatientReportsRequest request, string inputFile)
        {
            QIBase results = new QIBase();

            // reset results if they have been set
            results.ClearResults(Global);

            Thread process = new Thread(() => DoExportAll(request, inputFile));
            process.IsBackground = true;
            process.Start();

            //Process Results
            results.ProcessResults(Global);

            return results;
        }

        //Function added to export reports in any background processing without session
        public bool DoExportAll(ExportPatientReportsRequest request, string inputFile)
        {
            // Resets progress so a poll during a new run does not report the previous run's
            // completion or percentage.
            isExportComplete = false;
            exportStatus = "start";
            processPercent = 0;
            processCount = 0;

            // Each entry must equal a UILabel from PatientReportTypeDictionary exactly, with no
            // trimming; in "All Discharges, Outcome of Interest (Numerator)" the second entry
            // keeps its leading space and is skipped.
            string[] filterTypes = request.Type.Split(',');
            reportFiltersCount = filterTypes.Length;

            List<string> lstOfFiles = new List<string>();
            // This one request object is reused for every file: Filter is set per report type
            // below, and ExportAllReportsByFilter overwrites Indicator and FileName per indicator,
            // which is why zipping uses the outer request.FileName.
            var exportFileRequest = new WritePatientReportFileRequest
            {
                FileName = request.FileName,
                SinglePage = false,
                ShowExclusions = request.WithExclusions,
                Module = request.Module
            };

            // The zip's folder hosts the temporary directory. FileInfo.DirectoryName is a full
            // path, so CreateTempDirectory returns a rooted path and Path.Combine yields that path
            // unchanged.
            FileInfo fileInfo = new FileInfo(request.FileName);
            string selectFolder = fileInfo.DirectoryName;
            string tmpZipDirectory = Path.Combine(selectFolder, CreateTempDirectory(selectFolder));

            try
            {
                foreach (var rpt in filterTypes)
                {
                    // Report types whose label is not found are skipped silently, though they were
                    // already counted in reportFiltersCount.
                    if (PatientReportTypeDictionary().Any(r => r.Value["UILabel"] == rpt))
                    {
                        var reportFilter = PatientReportTypeDictionary().FirstOrDefault(r => r.Value["UILabel"] == rpt);
                        exportFileRequest.Filter = reportFilter.Key;

                        // ShortLabel names the per-filter folder and file suffixes, e.g.
                        // "Numerator" rather than the longer UI label.
                        lstOfFiles.AddRange(ExportAllReportsByFilter(exportFileRequest, tmpZipDirectory, inputFile, reportFilter.Value["ShortLabel"]));
                    }
                }

                exportStatus = "Zipping files...";
                // Zipping starts only after every filter has been written; the temp directory and
                // its contents are then removed.
                ZipReports(tmpZipDirectory, request.FileName);
                System.IO.Directory.Delete(tmpZipDirectory, true);

                isExportComplete = true;
                processPercent = 100;
                exportStatus = "All selected patient reports are exported and zipped successfully.";
                exportAllFilePath = request.FileName;
            }
            catch (Exception ex)
            {
                // The "Error:" prefix is what ExportAllPatientStatus looks for to set HasError.
                // Completion is flagged so pollers stop waiting, and cleanup errors are swallowed
                // so they cannot replace this status.
                exportStatus = "Error: " + ex.Message;
                isExportComplete = true;
                try { System.IO.Directory.Delete(tmpZipDirectory, true); } catch { }
                return false;

            }

            return true;
        }

        //end function added

        public ExportAllPatientStatus ExportAllPatientStatus()
        {
            ExportAllPatientStatus result = new ExportAllPatientStatus
            {
                IsExportingDone = isExportComplete,
                SavedStatusText = exportStatus
            };

            // Reports 100 whenever the run has finished, including after an error, since
            // processPercent may not have reached 100.
            result.PercentProcessed = isExportComplete ? 100 : processPercent;

            // The error flag comes only from the status text: "Error: Access denied" gives true,
            // while an "Export: ..." line or the success message gives false.
            result.HasError = exportStatus.IndexOf("Error:", StringComparison.OrdinalIgnoreCase) >= 0 ? true : false;
            result.FilePath = exportAllFilePath;

            return result;
        }

        /// <summary>
        /// Writes one CSV per indicator of request.Module for the current request.Filter into a
        /// folder named after filterLabel, or after Filter when the label is empty. It returns the
        /// planned file paths and mutates the shared request's Indicator and FileName on each pass.
        /// </summary>
        public List<string> ExportAllReportsByFilter(WritePatientReportFileRequest request, string zipDirectory, string inputFile, string filterLabel = "")
        {
            List<string> files = new List<string>();

            // The progress denominator is filters × indicators. With 2 filters and 10 indicators
            // it is 20, so after the 5th file 5 * 100 / 20 gives 25 percent. processCount is not
            // reset here and keeps counting across filters within one run.
            var maxCount = reportFiltersCount * GetIndicators(request.Module).Count;

            // create directory for report type exports
            var filtertypeDirectory = Path.Combine(zipDirectory, "Patient Level Report (" + (!string.IsNullOrEmpty(filterLabel) ? filterLabel : request.Filter) + ")");
            // Creating the folder only when missing lets a repeated filter label reuse it, and
            // File.CreateText then overwrites same-named files.
            if (!Directory.Exists(filtertypeDirectory))
                Directory.CreateDirectory(filtertypeDirectory);

            // GetIndicators reads and parses indicators_list.qualanix again here, separately from
            // the count above.
            foreach (var indicator in GetIndicators(request.Module))
            {
                request.Indicator = indicator.Indicator;
                // Module, indicator and label form the name: "PSI", "03" and "Numerator" give
                // "PSI03 (Numerator).csv". The .csv extension makes ExportOneReport pick the CSV
                // writer.
                request.FileName = Path.Combine(filtertypeDirectory, request.Module + indicator.Indicator + " (" + (!string.IsNullOrEmpty(filterLabel) ? filterLabel : request.Filter) + ").csv");

                // call export
                ExportOneReport(request, inputFile);
                // The path is recorded whatever ExportOneReport returns, so the list names every
                // file attempted, including ones it declined to write.
                files.Add(request.FileName);

                exportStatus = String.Format("Export: {0}", request.FileName);
                processCount++;
                // Integer division truncates; the zero guard covers a module with no indicators.
                processPercent = maxCount > 0 ? processCount * 100 / maxCount : 0;
            }

            return files;
        }

        /// <summary>
        /// Ensures selectFolder exists and returns selectFolder\temp_export_patient, emptying it
        /// when an earlier run left it behind. The name is fixed, so exports into the same folder
        /// use the same directory.
        /// </summary>
        public string CreateTempDirectory(string selectFolder)
        {
            if (!Directory.Exists(selectFolder))
                Directory.CreateDirectory(selectFolder);

            string tempDirectory = Path.Combine(selectFolder, "temp_export_patient");
            if (!Directory.Exists(tempDirectory))
            {
                Directory.CreateDirectory(tempDirectory);
            }
            else
            {
                // The directory is emptied rather than deleted and recreated, so the directory
                // itself persists.
                DeleteFilesFromDirectory(tempDirectory);
            }

            return tempDirectory;
        }

        /// <summary>
        /// Empties a directory tree depth-first. Files go first, then each subdirectory is emptied
        /// recursively before its non-recursive Delete, which needs it empty. The top directory
        /// itself is kept.
        /// </summary>
        public void DeleteFilesFromDirectory(string directoryPath)
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(directoryPath);

            // Delete files in the current directory
            foreach (FileInfo file in directoryInfo.GetFiles())
            {
                file.Delete();
            }

            // Recursively delete files in subdirectories
            foreach (DirectoryInfo subDirectory in directoryInfo.GetDirectories())
            {
                DeleteFilesFromDirectory(subDirectory.FullName);
                subDirectory.Delete();
            }
        }
        /// <summary>
        /// Reads the indicator list that SaveIndicatorsWithNumAndDenCounts writes, parses it as
        /// JSON, and keeps entries whose Module matches case-insensitively. The file is read again
        /// on every call.
        /// </summary>
        public List<IndicatorItem> GetIndicators(string module)
        {
            string path = SessionConfig.PathCombine(_sessionconfig.OutputFolderPath, "indicators_list.qualanix");
            string json = System.IO.File.ReadAllText(path);
            List<IndicatorItem> indicators = JsonConvert.DeserializeObject<List<IndicatorItem>>(json);

            return indicators.Where(o => o.Module.Equals(module, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>
        /// Builds indicator metadata from the generator's module folders. Each subfolder whose name
        /// contains module, or every subfolder when module is empty, contributes rows from
        /// Data\Indicators_List.csv. Returns an empty list when the generator path does not exist.
        /// </summary>
        public List<IndicatorItem> GetIndicatorsForGenIndService(string module = "")
        {
            List<IndicatorItem> indicators = new List<IndicatorItem>();
            if (Directory.Exists(_sessionconfig.GetGeneratorPath()))
            {
                var dirGenInService = new DirectoryInfo(_sessionconfig.GetGeneratorPath());
                var directories = dirGenInService.GetDirectories();

                foreach (var directoryItem in directories)
                {
                    // Folder names pass a case-sensitive substring test, while rows below need an
                    // exact match on column 1; callers pass upper-cased module names.
                    if (directoryItem.Name.Contains(module))
                    {
                        string indicatorCsvPath = Path.Combine(directoryItem.FullName, "Data", "Indicators_List.csv");
                        if (File.Exists(indicatorCsvPath))
                        {
                            using var sr = new StreamReader(indicatorCsvPath);
                            using var csv = new CsvReader(sr);
                            // With MissingFieldFound cleared, reading a column a row lacks, such
                            // as 11 or 12, does not throw.
                            csv.Configuration.MissingFieldFound = null;

                            // The first record is taken as the header and never returned as an
                            // indicator.
                            csv.Read();
                            csv.ReadHeader();

                            while (csv.Read())
                            {
                                // Each matching folder adds its own rows, so the result can hold
                                // the same indicator more than once.
                                if (string.IsNullOrEmpty(module) || module == csv.GetField(1))
                                {
                                    // Columns are read by position: 0 report type, 1 module, 2
                                    // indicator, 3 description, and 11 and 12 the two module
                                    // prefixes that ProcessReportRequest uses to build field
                                    // names.
                                    indicators.Add(new IndicatorItem
                                    {
                                        ReportType = csv.GetField(0),
                                        Module = csv.GetField(1),
                                        ModuleInSAS = csv.GetField(11),
                                        ModuleForND = csv.GetField(12),
                                        Indicator = csv.GetField(2), // starts at zero
                                        Description = csv.GetField(3)
                                    });
                                }
                            }
                        }
                    }
                }
            }
            return indicators;
        }

        /// <summary>
        /// Writes each header line as a one-field record, then the column header row, then one
        /// record per data row, with CsvWriter quoting values that need it. An empty header line
        /// becomes a blank line. Exceptions propagate to the caller; otherwise it returns true.
        /// </summary>
        public bool ExportOneReportCSV(string fileName, List<string> HeaderLines, List<string> HeaderTextList, List<List<string>> Data)
        {
            using (StreamWriter sw = System.IO.File.CreateText(fileName))
            using (CsvWriter csv = new CsvWriter(sw))
            {
                foreach (var item in HeaderLines)
                {
                    csv.WriteField<string>(item);
                    csv.NextRecord();
                }
                //Write Data Header
                foreach (var item in HeaderTextList) csv.WriteField<string>(item);
                csv.NextRecord();

                //Write Each Row
                foreach (var item in Data)
                {
                    foreach (var itemfield in item)
                    {
                        csv.WriteField<string>(itemfield);
                    }
                    csv.NextRecord();
                }
            }
            return true;
        }

        /// <summary>
        /// Builds a one-sheet workbook with every cell stored as text. Header lines go in column A,
        /// each merged across the following columns, then come the column header row and the data
        /// rows. Any exception, such as an unwritable path, returns false instead of throwing.
        /// </summary>
        public bool ExportOneReportXlsx(string fileName, List<string> HeaderLines, List<string> HeaderTextList, List<List<string>> Data)
        {
            try
            {
                using (SpreadsheetDocument spreadsheetDocument = SpreadsheetDocument.Create(fileName, SpreadsheetDocumentType.Workbook))
                {
                    spreadsheetDocument.AddWorkbookPart();
                    spreadsheetDocument.WorkbookPart.Workbook = new Workbook();
                    DefinedNames definedNames1 = new DefinedNames();

                    spreadsheetDocument.WorkbookPart.Workbook.Append(
                        new BookViews(
                            new OpenXmlElement[] { new WorkbookView() }
                        )
                    );

                    // Styles come from ExcelHelpers, and the styles part gets the explicit
                    // relationship id rId3.
                    WorkbookStylesPart workbookStylesPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorkbookStylesPart>("rId3");
                    DalvoVik.Helpers.ExcelHelpers.GenerateWorkbookStylesPartContentNew(workbookStylesPart);

                    // Fixed widths for columns 1 to 7: 15 for A–B and 20 for C–G; further columns
                    // keep the default width.
                    var worksheet = new Worksheet();
                    var columns = new DocumentFormat.OpenXml.Spreadsheet.Columns();
                    columns.Append(
                        new DocumentFormat.OpenXml.Spreadsheet.Column[]
                        {
                            new DocumentFormat.OpenXml.Spreadsheet.Column { Min = 1, Max = 2, Width = 15, CustomWidth = true }
                        });
                    columns.Append(
                        new DocumentFormat.OpenXml.Spreadsheet.Column[]
                        {
                            new DocumentFormat.OpenXml.Spreadsheet.Column { Min = 3, Max = 3, Width = 20, CustomWidth = true }
                        });
                    columns.Append(
                        new DocumentFormat.OpenXml.Spreadsheet.Column[]
                        {
                             new DocumentFormat.OpenXml.Spreadsheet.Column { Min = 4, Max = 5, Width = 20, CustomWidth = true }
                        });
                    columns.Append(
                        new DocumentFormat.OpenXml.Spreadsheet.Column[]
                        {
                             new DocumentFormat.OpenXml.Spreadsheet.Column { Min = 6, Max = 7, Width = 20, CustomWidth = true }
                        });
                    // Columns must precede SheetData in a worksheet, so they are appended first.
                    worksheet.Append(new OpenXmlElement[] { columns });

                    Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.AppendChild<Sheets>(new Sheets());

                    WorksheetPart worksheetPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorksheetPart>();
                    SheetData sheetData = new SheetData();

                    // Header lines fill rows 1..n of column A, with explicit row indexes and cell
                    // references.
                    for (int i = 0; i < HeaderLines.Count; i++)
                    {
                        var headerRow = new DocumentFormat.OpenXml.Spreadsheet.Row();
                        headerRow.RowIndex = (uint) (i + 1);

                        var cell = new Cell()
                        {
                            CellReference = $"A{i + 1}",
                            DataType = CellValues.String,
                            CellValue = new CellValue(HeaderLines[i]),

                        };

                        headerRow.AppendChild(cell);
                        sheetData.AppendChild(headerRow);
                    }

                    // The column header row follows directly: 6 header lines put it in row 7, with
                    // data starting in row 8.
                    var rowOffest = HeaderLines.Count + 1;

                    var row = new DocumentFormat.OpenXml.Spreadsheet.Row();
                    row.RowIndex = (uint)(rowOffest);

                    foreach (string header in HeaderTextList)
                    {
                        var headerCell = new Cell()
                        {
                            DataType = CellValues.String,
                            CellValue = new CellValue(header)
                        };
                        row.Append(headerCell);
                    }

                    sheetData.AppendChild(row);
                    var index = rowOffest + 1;
                    foreach (var rows in Data)
                    {
                        var dataRow = new DocumentFormat.OpenXml.Spreadsheet.Row();

                        foreach (var col in rows)
                        {
                            var dataCell = new Cell()
                            {
                                DataType = CellValues.String,
                                CellValue = new CellValue(col)
                            };
                            dataRow.Append(dataCell);
                        }

                        sheetData.AppendChild(dataRow);
                        index++;
                    }


                    worksheet.Append(sheetData);

                    IgnoredErrors ignoredErrors1 = new IgnoredErrors();

                    // Suppresses Excel's number-stored-as-text warning for columns A–Z, since
                    // numeric values are written as strings.
                    IgnoredError ignoredError2 = new IgnoredError() { NumberStoredAsText = true, SequenceOfReferences = new ListValue<StringValue>() { InnerText = "A:Z" } };

                    ignoredErrors1.AppendChild(ignoredError2);

                    worksheet.Append(ignoredErrors1);

                    worksheetPart.Worksheet = worksheet;

                    var mergeCells = new MergeCells();

                    // Header row i is merged from A to the column Count places after A. With 6
                    // header lines, 'A' + 6 is 'G', giving A1:G1 through A6:G6.
                    for (int i = 1; i < HeaderLines.Count + 1; i++)
                    {

                        mergeCells.Append(
                            new OpenXmlElement[]
                            {
                              new MergeCell 
                              {
                                Reference = new StringValue($"A{i}:{char.ConvertFromUtf32((int)('A' + HeaderLines.Count))}{i}")
                              }
                            }
                        );
                    }

                    // Inserted right after SheetData because the schema orders mergeCells after
                    // sheetData and before ignoredErrors, which has already been appended.
                    worksheetPart.Worksheet.InsertAfter(mergeCells, worksheetPart.Worksheet.Elements<SheetData>().First());

                    // Links the sheet entry to the single worksheet part created above.
                    Sheet sheet = new Sheet()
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
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Exports one indicator's patient rows to request.FileName, choosing CSV or XLSX by
        /// extension. Any other extension, an indicator missing from the generator list, or an
        /// error while processing returns false.
        /// </summary>
        public bool ExportOneReport(WritePatientReportFileRequest request, string inputFile)
        {
            List<IndicatorItem> indicators = GetIndicatorsForGenIndService(request.Module.ToUpper());
            // ReportType "Area" maps to "A" and anything else to "P"; no match gives "" and the
            // export is skipped. The letter also selects the column map.
            var moduleType = indicators.Where(i => i.Module == request.Module.ToUpper() &&
                                                                i.Indicator == request.Indicator)
                               .Select(i => i.ReportType == "Area" ? "A" : "P").DefaultIfEmpty("").First();

            if (string.IsNullOrEmpty(moduleType)) return false;

            #region Prep Report Data
            // Inverts the column map for this data type and report type, so keys are source field
            // names and values are display headers. The expected-age-sex entry is dropped here and
            // re-added below only where it applies. ToDictionary throws if two headers share a
            // field name.
            var report_columns = QiConstants.PatientLevelReportColumns
                .Where(m => m.Key == Global.FileUploadDataType + "-" + moduleType)
                .Select(m => m.Value).FirstOrDefault()
                .Where(m => !string.IsNullOrEmpty(m.Value) && m.Key != "Expected Age Sex")
                .ToDictionary(m => m.Value, m => m.Key);

            // For PSI, every indicator except 18 and 19 gets the expected age-sex column.
            if (request.Module.ToUpper() == "PSI" && request.Indicator != "18" && request.Indicator != "19")
            {
                report_columns.Add("ExpectedAgeSex", "Expected Age Sex");
            }

            var reportType = PatientReportTypeDictionary();
            //Prepare export content
            List<string> HeaderLines = new List<string>();
            // Six header lines: version, export time, title, blank, indicator with filter label,
            // blank. The filter's UILabel is shown when Filter is a known key, otherwise Filter
            // itself.
            HeaderLines.Add("QUALITY INDICATORS VERSION: v" + _sessionconfig.GetConfigValue("Current Data Version"));
            HeaderLines.Add("Date Exported: " + DateTime.Now.ToString("MM/dd/yyyy h:mm:ss tt"));
            HeaderLines.Add("Patient Level Report");
            HeaderLines.Add("");
            HeaderLines.Add($"Indicator: {request.Module.ToUpper()}{request.Indicator}- {(reportType.ContainsKey(request.Filter) ? reportType[request.Filter]["UILabel"] : request.Filter)}");
            HeaderLines.Add("");

            //Column Headers
            List<string> HeaderTextList = new List<string>();
            // Header order follows report_columns enumeration, and the row loop below walks the
            // same dictionary, keeping each value under its header.
            foreach (var item in report_columns)
            {
                HeaderTextList.Add(item.Value);
            }

            //Return Data
            var fileType = System.IO.Path.GetExtension(request.FileName);
            try
            {
                // Every matching row is fetched unless request.SinglePage limits the result to one
                // page; only Records is used here.
                var tmpdata = ProcessReportRequest(request, inputFile);
                List<Dictionary<string, dynamic>> resData = tmpdata.Item1;


                //Create Data List
                List<List<string>> data = new List<List<string>>();
                foreach (var item in resData)
                {
                    List<string> datarow = new List<string>();

                    foreach (var columnitem in report_columns)
                    {
                        var datavalue = "";
                        if (columnitem.Key == "ExpectedAgeSex")
                        {
                            double num = 0;
                            // Expected values get six decimals in the current culture, so
                            // "0.1234567" becomes "0.123457". Unparsable values and missing keys
                            // become empty.
                            datavalue = item.ContainsKey(columnitem.Key) ? ((double.TryParse(item[columnitem.Key], out num)) ? string.Format("{0:N6}", num) : "") : "";
                        }
                        else
                        {
                            // Other missing keys and null values become empty strings.
                            datavalue = item.ContainsKey(columnitem.Key) ? item[columnitem.Key] != null ? item[columnitem.Key].ToString() : "" : "";
                        }
                        datarow.Add(datavalue);
                    }

                    data.Add(datarow);

                }
                #endregion

                bool ret;
                // The extension match is case-sensitive, so ".CSV" falls to the default case and
                // nothing is written.
                switch (fileType)
                {
                    case ".csv":
                        ret = ExportOneReportCSV(request.FileName, HeaderLines, HeaderTextList, data);
                        break;
                    case ".xlsx":
                        ret = ExportOneReportXlsx(request.FileName, HeaderLines, HeaderTextList, data);
                        break;
                    default:
                        ret = false;
                        break;
                }
                return ret;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the indicator output CSV and returns the rows matching request.Filter and
        /// request.Search as column-name/value dictionaries. With SinglePage, only the requested
        /// page is returned and RecordCount is the total number of matches. Otherwise every match
        /// is returned and RecordCount stays 0.
        /// </summary>
        public (List<Dictionary<string, object>> Records, int RecordCount) ProcessReportRequest(PatientReportRequest request, string reportfile)
        {
            using (var sr = new StreamReader(reportfile))
            using (var csv = new CsvReader(sr))
            {

                // rowInFile counts the header as row 1, so the first data row is 2, matching its
                // line in the file when no record spans lines.
                var rowInFile = 0;
                csv.Read();
                csv.ReadHeader();
                var fieldHeaders = new List<string>(csv.Context.HeaderRecord);
                rowInFile++;
                List<IndicatorItem> indicators = GetIndicatorsForGenIndService(request.Module.ToUpper());
                var moduleType = indicators.Where(i => i.Module.ToUpper() == request.Module.ToUpper() && i.Indicator == request.Indicator)
                               .Select(i => i.ReportType == "Area" ? "A" : "P").DefaultIfEmpty("").First();
                // The field-name prefix is ModuleForND when set, else ModuleInSAS, taken from the
                // first list entry with this indicator.
                var headerOfAdminFile = indicators.Where(i => request.Indicator == i.Indicator)
                              .Select(i => !string.IsNullOrEmpty(i.ModuleForND) ? i.ModuleForND : i.ModuleInSAS).DefaultIfEmpty("").First();
                // Names join a letter, report type, module prefix and indicator: type "P", prefix
                // "PS" and indicator "03" give PPPS03, TPPS03 and EHATPS03, the pattern
                // GetCoputPerIndicator also uses.
                string denom_field = $"P{moduleType}{headerOfAdminFile}{request.Indicator}";
                string num_field = $"T{moduleType}{headerOfAdminFile}{request.Indicator}";
                string expected_field = $"EHAT{headerOfAdminFile}{request.Indicator}";
                var counter = 0;
                var totalCounter = 0;
                // Number of matches to skip before the page: RowsPerPage 50 and CurrentPage 3 skip
                // 100, so matches 101–150 are returned.
                var fr = request.RowsPerPage * (request.CurrentPage - 1);
                // The map's values are the source field names; unlike in ExportOneReport, no entry
                // other than empty ones is excluded.
                var return_columns = QiConstants.PatientLevelReportColumns
                    .Where(m => m.Key == Global.FileUploadDataType + "-" + moduleType)
                    .Select(m => m.Value).FirstOrDefault()
                    .Where(m => !string.IsNullOrEmpty(m.Value))
                    .Select(m => m.Value).ToList();
                List<Dictionary<string, object>> reportData = new List<Dictionary<string, object>>();
                while (csv.Read())
                {

                    // Person-level reports read the denominator field as is. Area-level reports
                    // have none, so a row counts as "1" when its numerator flag is "1" or "0", and
                    // "" otherwise. Absent fields give "".
                    var denom = (moduleType  == "P"
                        ? (fieldHeaders.IndexOf(denom_field) >= 0 ? csv.GetField(denom_field) : "")
                        : (fieldHeaders.IndexOf(num_field) >= 0 ? (csv.GetField(num_field) == "1" || csv.GetField(num_field) == "0") ? "1" : "" : ""));
                    var num = fieldHeaders.IndexOf(num_field) >= 0 ? csv.GetField(num_field) : "";

                    if (request.SinglePage)
                    {
                        rowInFile++;
                        // All keeps every row. Denominator and Numerator keep flag "1", and flag
                        // "0" as well when ShowExclusions is set.
                        if ((request.Filter == "All") || ((request.Filter == "Denominator") && (denom == "1" || (request.ShowExclusions && denom == "0"))) || ((request.Filter == "Numerator") && (num == "1" || (request.ShowExclusions && num == "0"))))
                        {
                            // Search is a case-sensitive substring test on KEY; an empty search
                            // keeps every row.
                            if ((!string.IsNullOrEmpty(request.Search) && csv.GetField("KEY").Contains(request.Search)) || string.IsNullOrEmpty(request.Search))
                            {
                                totalCounter++;

                                // totalCounter counts every match for the total, but rows are
                                // built only after fr matches have passed and until the page is
                                // full.
                                if (totalCounter > fr && counter < request.RowsPerPage)
                                {
                                    counter++;
                                    Dictionary<string, object> reportRow = new Dictionary<string, object>();
                                    foreach (var returnColumnItem in return_columns)
                                    {
                                        switch (returnColumnItem)
                                        {
                                            case "RowinFile":
                                                // RowinFile prefers an integer ROWNUM column and
                                                // falls back to the counted line.
                                                reportRow.Add(returnColumnItem, fieldHeaders.IndexOf("ROWNUM") >= 0 ? (int.TryParse(csv.GetField("ROWNUM"), out var tmprwofile) ? tmprwofile : rowInFile) : rowInFile);
                                                break;
                                            case "Den":
                                                reportRow.Add(returnColumnItem, denom);
                                                break;
                                            case "Num":
                                                reportRow.Add(returnColumnItem, num);
                                                break;
                                            case "ExpectedAgeSex":
                                                reportRow.Add(returnColumnItem, fieldHeaders.IndexOf(expected_field) >= 0 ? csv.GetField(expected_field) : null);
                                                break;
                                            default:
                                                // Other columns are looked up by upper-cased name in
                                                // the CSV header; missing ones give "".
                                                reportRow.Add(returnColumnItem, fieldHeaders.IndexOf(returnColumnItem.ToUpper()) >= 0 ? csv.GetField(returnColumnItem.ToUpper()) : "");
                                                break;
                                        }

                                    }
                                    reportData.Add(reportRow);
                                }
                            }                           
                        }

                    }

                    else
                    {
                        // Same filter, search and row building as above, but without paging or
                        // totalCounter.
                        rowInFile++;
                        if ((request.Filter == "All") || ((request.Filter == "Denominator") && (denom == "1" || (request.ShowExclusions && denom == "0"))) || ((request.Filter == "Numerator") && (num == "1" || (request.ShowExclusions && num == "0"))))
                        {
                            if ((!string.IsNullOrEmpty(request.Search) && csv.GetField("KEY").Contains(request.Search)) || string.IsNullOrEmpty(request.Search))
                            {
                                counter++;
                                Dictionary<string, object> reportRow = new Dictionary<string, object>();
                                foreach (var returnColumnItem in return_columns)
                                {
                                    switch (returnColumnItem)
                                    {
                                        case "RowinFile":
                                            reportRow.Add(returnColumnItem, fieldHeaders.IndexOf("ROWNUM") >= 0 ? (int.TryParse(csv.GetField("ROWNUM"), out var tmprwofile) ? tmprwofile : rowInFile) : rowInFile);

                                            break;
                                        case "Den":
                                            reportRow.Add(returnColumnItem, denom);

                                            break;
                                        case "Num":
                                            reportRow.Add(returnColumnItem, num);

                                            break;
                                        case "ExpectedAgeSex":
                                            reportRow.Add(returnColumnItem, fieldHeaders.IndexOf(expected_field) >= 0 ? csv.GetField(expected_field) : null);

                                            break;
                                        default:
                                            reportRow.Add(returnColumnItem, fieldHeaders.IndexOf(returnColumnItem.ToUpper()) >= 0 ? csv.GetField(returnColumnItem.ToUpper()) : "");

                                            break;
                                    }

                                }
                                reportData.Add(reportRow);
                            }                           
                        }

                    }

                }

                return (reportData, totalCounter);
            }
        }

        /// <summary>
        /// Returns {denominator, numerator} counts of rows whose PPPS&lt;indicator&gt; or
        /// TPPS&lt;indicator&gt; flag is "1". Each is counted only when filters[0] is "Denominator"
        /// or filters[1] is "Numerator", so filters needs at least two entries; a missing file
        /// gives {0, 0}.
        /// </summary>
        public int[] GetCoputPerIndicator(string indicator, string[] filters, string reportfile)
        {
            List<PatientReportItem> denomList = new List<PatientReportItem>();
            List<PatientReportItem> numList = new List<PatientReportItem>();
            if (System.IO.File.Exists(reportfile))
            {
                using (var sr = new StreamReader(reportfile))
                using (var csv = new CsvReader(sr))
                {

                    // Line counter starting at 1 for the header; each counted row stores it as
                    // RowinFile.
                    int rwqFile = 0;
                    csv.Read();
                    csv.ReadHeader();

                    rwqFile++;
                    string denom_field = $"PPPS{indicator}";
                    string num_field = $"TPPS{indicator}";
                    while (csv.Read())
                    {
                        rwqFile++;
                        if (filters[0] == "Denominator" && csv.GetField(denom_field) == "1")
                            denomList.Add(new PatientReportItem
                            {
                                RowinFile = rwqFile,
                                Key = csv.GetField("KEY"),
                                HospitalID = csv.GetField("HOSPID"),
                                Age = csv.GetField("AGE"),
                                Sex = csv.GetField("SEX"),
                                MDC = csv.GetField("MDC"),
                                DRG = csv.GetField("DRG"),
                                DRGVer = "-1",
                                Den = csv.GetField(denom_field),
                                Num = csv.GetField(num_field)
                            });
                        if (filters[1] == "Numerator" && csv.GetField(num_field) == "1")
                            numList.Add(new PatientReportItem
                            {
                                RowinFile = rwqFile,
                                Key = csv.GetField("KEY"),
                                HospitalID = csv.GetField("HOSPID"),
                                Age = csv.GetField("AGE"),
                                Sex = csv.GetField("SEX"),
                                MDC = csv.GetField("MDC"),
                                DRG = csv.GetField("DRG"),
                                DRGVer = "-1",
                                Den = csv.GetField(denom_field),
                                Num = csv.GetField(num_field)
                            });
                    }
                }

            }
            return new int[] { denomList.Count, numList.Count };
        }

        /// <summary>
        /// Overwrites indicators_list.qualanix, the file GetIndicators reads, with the given items;
        /// failures return false instead of throwing.
        /// </summary>
        public bool SaveIndicatorsWithNumAndDenCounts(List<IndicatorItem> indicatorItems)
        {
            var indicatorsListPath = SessionConfig.PathCombine(_sessionconfig.OutputFolderPath, "indicators_list.qualanix");
            try
            {
                RecordAPICalls.SaveToFile(indicatorItems, indicatorsListPath);
                return true;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a fresh dictionary on every call. Keys are the filter values ProcessReportRequest
        /// tests. UILabel is matched against bulk-export Type entries and shown in report headers,
        /// and ShortLabel names export folders and files.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> PatientReportTypeDictionary()
        {
            // Filter Values - used by all Patient Report methods
            return new Dictionary<string, Dictionary<string, string>> {
                { "All", new Dictionary<string, string> {
                    { "UILabel", "All Discharges" },
                    { "ShortLabel", "All Discharges"},
                    }},
                { "Numerator", new Dictionary<string, string> {
                    { "UILabel", "Outcome of Interest (Numerator)" },
                    { "ShortLabel", "Numerator"},
                    }},
                { "Denominator", new Dictionary<string, string> {
                    { "UILabel", "Population at Risk (Denominator)" },
                    { "ShortLabel", "Denominator"},
                    }}};

        }

        /// <summary>
        /// Saves dataObj as indented JSON at filePath and registers it through RecordAPICalls as a
        /// Patient template. It returns an anonymous object with success and, on failure, an error
        /// message that may contain an HTML line break. An existing file is never overwritten.
        /// </summary>
        public dynamic CreateTemplatePatientReport(object dataObj, string filePath, string fileName, string inputFile, string fileDescription, string userName)
        {
            // The parent folder is created first so the write below has somewhere to go.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            }

            if (File.Exists(filePath))
            {
                return new { success = false, error = "The template name '" + fileName + "' is already used! Please rename your template and try again.<br/>" };
            }

            try
            {
                string output = JsonConvert.SerializeObject(dataObj, Newtonsoft.Json.Formatting.Indented);

                // Write the file out
                File.WriteAllText(filePath, output);

                // Registration runs after the write; if it throws, the catch below removes the
                // written file too.
                RecordAPICalls.UpdateMyTemplateFiles(filePath, true, false, inputFile, userName, fileDescription, "Patient");
            }
            catch (Exception e)
            {
                // delete file if it did not save properly - otherwise it pops up as available to reload
                try { File.Delete(filePath); } catch { }
                return new { success = false, error = "There was error creating the template. Error: " + e.Message };
            }
            return new { success = true };
        }
    }
}
