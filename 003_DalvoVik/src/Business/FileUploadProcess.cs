/*
 * Stores uploaded or automation-supplied input and mapping files in the temporary folder held by
 * Global, and turns .xls and .xlsx workbooks into CSV on the way. SaveFile is the entry point for
 * input data: it builds the upload folder name from the file name and a timestamp, then copies the
 * base database on a worker task while UploadFileIntoServer stores or converts the file, and waits
 * for both before returning. ExcelDataReader converts the first sheet only, while a second, Open
 * XML based converter writes the rows of every worksheet and fills gaps using CellReferenceToIndex
 * and AddMissingValuesOfCell. Progress lives in static fields, so every instance and every
 * concurrent upload shares one counter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ExcelDataReader;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.AspNetCore.Mvc;
using DalvoVik.Models;

namespace DalvoVik.Business
{
    public class FileUploadProcess
    {
        private readonly Global Global;
        private readonly TelemetryLogger _telemetryLogger;
        /// <summary>
        /// Static, so shared by every instance; reset at the start of SaveFile and SaveMappingFile
        /// and reported by GetFileUploadProgress.
        /// </summary>
        private static int PercentProcessed;
        private static int count;
        private static long Total;
        public FileUploadProcess(Global global, TelemetryLogger telemetryLogger)
        {
            Global = global;
            _telemetryLogger = telemetryLogger;
        }
        public async Task<object> SaveFile(FileModel formFile, SessionConfig sessionconfig, string userName)
        {
            PercentProcessed = 0;
            count = 0;
            // The stamp makes the folder name unique per upload; for an appended "sales.xlsx" the
            // folder becomes "sales_Append_" followed by this stamp.
            string createdAt = DateTime.Now.ToString("yyyyMMddhhmmss");
            if (Global.AutomationIsRunning)
            {
                // While automation runs, a missing path or the marker value "Automation" means the
                // name comes from the configured automation input path; the check below then
                // replaces the name with that path's file name whenever the path is not blank.
                formFile.fileName = string.IsNullOrWhiteSpace(formFile.automationInputFilePath) || formFile.automationInputFilePath == "Automation" ? Path.GetFileName(Global.AutomationInputFilePath) : formFile.fileName;

                if (!string.IsNullOrEmpty(Global.AutomationInputFilePath) && !string.IsNullOrWhiteSpace(Global.AutomationInputFilePath))
                {
                    formFile.fileName = Path.GetFileName(Global.AutomationInputFilePath);
                }
            }
            // Set before CreateDatabases starts on another thread, so the folder name is already
            // in place when that task runs.
            Global.CurrentUploadFileFolderName = Path.GetFileNameWithoutExtension(formFile.fileName) + "_" + (formFile.isAppend ? "Append_" : "") + createdAt;
            Global.FileUploadDataType = formFile.dataType;
            Directory.CreateDirectory(Global.ReportExportFolderPath);
            Directory.CreateDirectory(Global.TempFolderPath);
            // The database copy runs on the thread pool in parallel with storing the file;
            // awaiting it afterwards rethrows any exception from the copy, such as File.Copy
            // refusing to overwrite an existing target.
            var createDbTask = Task.Run(() => CreateDatabases(formFile, sessionconfig));
            var response = UploadFileIntoServer(formFile);
            await createDbTask;
            return response;
        }
        /// <summary>
        /// Seeds the per-upload database from the base file, together with its "-shm" and "-wal"
        /// companions when they exist, then records the upload's data type in the session config.
        /// File.Copy is called without overwrite, so an existing target throws.
        /// </summary>
        public void CreateDatabases(FileModel formFile, SessionConfig sessionconfig)
        {
            File.Copy(Global.DatabaseFileUploadedBasedPath, Global.CurrentUploadDatabasePath);
            if (File.Exists(Global.DatabaseFileUploadedBasedPath + "-shm"))
                File.Copy(Global.DatabaseFileUploadedBasedPath + "-shm", Global.CurrentUploadDatabasePath + "-shm");
            if (File.Exists(Global.DatabaseFileUploadedBasedPath + "-wal"))
                File.Copy(Global.DatabaseFileUploadedBasedPath + "-wal", Global.CurrentUploadDatabasePath + "-wal");
            sessionconfig.AddOrUpdateConfig("InputFileDataType", formFile.dataType);
        }
        public object SaveMappingFile([FromForm] FileModel formFile, SessionConfig _sessionconfig)
        {
            PercentProcessed = 0;
            count = 0;
            if (Global.AutomationIsRunning && !string.IsNullOrWhiteSpace(Global.AutomationMappingFilePath))
            {
                formFile.fileName = Path.GetFileName(Global.AutomationMappingFilePath);
            }
            // Path.GetFileName drops any directory part of the client-supplied name, so the file
            // always lands directly in the temp folder.
            var filePath = Path.Combine(Global.TempFolderPath, Path.GetFileName(formFile.fileName));
            if (Global.AutomationIsRunning && !string.IsNullOrWhiteSpace(Global.AutomationMappingFilePath))
            {
                // This copy does not overwrite, so a mapping file with the same name already in
                // the temp folder makes it throw, whereas the upload branch below uses
                // FileMode.Create and replaces the existing file.
                File.Copy(Global.AutomationMappingFilePath, filePath);
            }
            else
            {
                using (var stream = new FileStream(filePath, FileMode.Create))
                {
                    formFile.file.CopyTo(stream);
                }
            }
            PercentProcessed = 100;

            return new { isUploaded = true, response = filePath, fileName = formFile.fileName, comment = "" };
        }
        /// <summary>
        /// Sets the shared counter to 100 before the check, so the Percent value returned is 100.
        /// </summary>
        public object GetFileUploadProgress()
        {
            PercentProcessed = 100;


            if (PercentProcessed < 100)
            {
                
                PercentProcessed = Total > 0 ? (int)((Convert.ToDecimal(count) / Convert.ToDecimal(Total)) * 100) : 0;
            }
            return new { Percent = PercentProcessed };
        }
        /// <summary>
        /// Puts the input file into the temp folder as CSV or as-is and returns its stored path in
        /// "response", next to the original name in "fileName".
        /// </summary>
        object UploadFileIntoServer([FromForm] FileModel formFile)
        {
            string fileName = Path.GetFileName(formFile.fileName);
            string filePath = Path.Combine(Global.TempFolderPath, fileName);
            try
            {
                var extensions = new List<string> { ".xls", ".xlsx" };
                string ext = Path.GetExtension(formFile.fileName).Trim();
                // No uploaded stream means automation mode: the source is read from disk instead.
                if (formFile.file == null)
                {
                    // A non-blank Global.AutomationInputFilePath overrides the request's path.
                    string pathToFile = string.IsNullOrWhiteSpace(formFile.automationInputFilePath) || formFile.automationInputFilePath == "Automation" ? Global.AutomationInputFilePath : formFile.automationInputFilePath;
                    if (!string.IsNullOrEmpty(Global.AutomationInputFilePath) && !string.IsNullOrWhiteSpace(Global.AutomationInputFilePath))
                    {
                        pathToFile = Global.AutomationInputFilePath;
                    }
                    // Either the requested name or the source path having an Excel extension
                    // triggers conversion; the CSV keeps the requested base name, for example
                    // "report.xls" becomes "report.csv".
                    if (extensions.Any(ex => ex.Equals(ext, StringComparison.OrdinalIgnoreCase) || ex.Equals(Path.GetExtension(pathToFile).Trim(), StringComparison.OrdinalIgnoreCase)))
                    {
                        fileName = Path.GetFileNameWithoutExtension(formFile.fileName) + ".csv";
                        filePath = Path.Combine(Global.TempFolderPath, fileName);
                        ConvertExcelToCsv(ext, File.OpenRead(pathToFile), filePath);
                        // Afterwards Global points at the temp copy, so later steps read the
                        // stored file rather than the original source.
                        Global.AutomationInputFilePath = Path.Combine(Global.TempFolderPath, fileName);
                    }
                    else
                    {
                        File.Copy(pathToFile, filePath);
                        Global.AutomationInputFilePath = Path.Combine(Global.TempFolderPath, fileName);
                    }
                }
                else
                {
                    if (extensions.Any(ex => ex.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                    {
                        fileName = Path.GetFileNameWithoutExtension(formFile.fileName) + ".csv";
                        filePath = Path.Combine(Global.TempFolderPath, fileName);
                        ConvertExcelToCsv(ext, formFile.file.OpenReadStream(), filePath);
                    }
                    else
                    {
                        using (var stream = new FileStream(filePath, FileMode.Create))
                        {
                            formFile.file.CopyTo(stream);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged and sent to telemetry; the method still returns
                // isUploaded true with the path it planned to write.
                Logger.ShowError("Error in uploading file into server", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);
            }
            PercentProcessed = 100;
            var fileUploadResult = new { isUploaded = true, response = filePath, fileName = formFile.fileName, comment = "" };
            return fileUploadResult;
        }
        /// <summary>
        /// Stores the uploaded stream unchanged under its own file name in the temp folder,
        /// replacing any file of that name.
        /// </summary>
        public object UploadHospitalFileIntoServer(FileModel formFile)
        {
            string fileName = Path.GetFileName(formFile.fileName);
            string filePath = Path.Combine(Global.TempFolderPath, fileName);
            using (var stream = new FileStream(filePath, FileMode.Create))
            {
                formFile.file.CopyTo(stream);
            }
            return new { isUploaded = true, response = filePath, fileName = formFile.fileName, comment = "" };
        }
        /// <summary>
        /// Converts only the first sheet of the workbook, writing one CSV line per row in UTF-8. An
        /// extension other than .xls or .xlsx writes nothing, and any error is logged without being
        /// rethrown.
        /// </summary>
        public void ConvertExcelToCsv(string ext, Stream sourcefile, string destinationCsvPath)
        {
            try
            {
                // ExcelDataReader needs the code-page encodings that .NET Core does not include by
                // default, chiefly for the legacy binary .xls format.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                IExcelDataReader excelReader = null;
                if (ext.Equals(".xls", StringComparison.OrdinalIgnoreCase))
                {
                    excelReader = ExcelReaderFactory.CreateBinaryReader(sourcefile);
                }
                else if (ext.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
                {
                    excelReader = ExcelReaderFactory.CreateOpenXmlReader(sourcefile);
                }
                if (excelReader == null) return;
                DataSet result = excelReader.AsDataSet();
                DataTable sheetData = result.Tables[0];
                // Values containing a comma are wrapped in quotes with inner quotes doubled, so
                // a,"b becomes "a,""b"; other values only have their quotes doubled, so say "hi"
                // becomes say ""hi"". Empty cells arrive as DBNull, whose text is empty.
                IEnumerable<string> csvRows = sheetData.Rows
                        .Cast<DataRow>()
                        .Select(dr => string.Join(",", dr.ItemArray.Select(o => o.ToString().Contains(",") ? "\"" + o.ToString().Replace("\"", "\"\"") + "\"" : o.ToString().Replace("\"", "\"\"") ?? "")));
                File.WriteAllLines(destinationCsvPath, csvRows, Encoding.UTF8);
            }
            catch (Exception e)
            {
                Logger.ShowError("Error in converting excel to csv", e, Global);
                _telemetryLogger.LogErrorTelemetry(e);
            }
        }
        /// <summary>
        /// Streams every worksheet with OpenXmlReader and appends all their rows, one after
        /// another, to a single UTF-8 file. Cell text is joined with commas without any quoting.
        /// </summary>
        void ConvertExcelToCsv(Stream sourcefile, string destinationfile)
        {
            using (StreamWriter writer = new StreamWriter(File.Create(destinationfile), Encoding.UTF8))
            {
                using (SpreadsheetDocument xlWorkbook = SpreadsheetDocument.Open(sourcefile, false))
                {
                    WorkbookPart workbookPart = xlWorkbook.WorkbookPart;
                    foreach (WorksheetPart worksheetPart in workbookPart.WorksheetParts)
                    {
                        OpenXmlReader reader = OpenXmlReader.Create(worksheetPart);
                        while (reader.Read())
                        {
                            if (reader.ElementType == typeof(Row))
                            {
                                int cellcounter = 0;
                                int previousColumnIndex = 0;
                                int columnIndex = 0;
                                string rowText = string.Empty;

                                // Moves onto the row's first child; the do-while then walks its
                                // siblings and keeps only Cell elements.
                                reader.ReadFirstChild();

                                do
                                {
                                    if (reader.ElementType == typeof(Cell))
                                    {
                                        Cell thisCell = (Cell)reader.LoadCurrentElement();

                                        string text;
                                        columnIndex = CellReferenceToIndex(thisCell.CellReference.ToString().ToUpper()) ?? -1;
                                        if (thisCell.DataType != null && thisCell.DataType == CellValues.SharedString)
                                        {
                                            // A shared-string cell stores an index into the
                                            // workbook's shared string table rather than the text
                                            // itself.
                                            SharedStringItem item = workbookPart.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(Int32.Parse(thisCell.CellValue.InnerText));
                                            text = item.Text.Text;
                                        }
                                        else
                                        {
                                            text = thisCell.CellValue.InnerText;
                                        }
                                        // Excel leaves empty cells out of the XML, so the gap
                                        // since the previous cell is filled with empty fields.
                                        text = AddMissingValuesOfCell(previousColumnIndex, columnIndex, text);
                                        if (cellcounter == 0)
                                        {
                                            rowText = text;
                                        }
                                        else
                                        {
                                            rowText = rowText + "," + text;
                                        }
                                        // previousColumnIndex starts at 0, one below column A's
                                        // index of 1, so a first cell in column C gets two leading
                                        // empty fields.
                                        previousColumnIndex = CellReferenceToIndex(thisCell.CellReference.ToString().ToUpper()) ?? -1;
                                        cellcounter++;
                                    }
                                } while (reader.ReadNextSibling());

                                writer.WriteLine(rowText);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Turns a reference such as "AB12" into a 1-based column number by dropping the digits and
        /// reading the letters in base 26; returns null for a null or empty reference.
        /// </summary>
        int? CellReferenceToIndex(string cellReference)
        {
            if (string.IsNullOrEmpty(cellReference))
            {
                return null;
            }

            string columnReference = Regex.Replace(cellReference.ToUpper(), @"[\d]", string.Empty);

            int columnNumber = -1;
            int mulitplier = 1;

            // For "AB", B gives -1 + 2 = 1, then A adds 26 to make 27, and the final +1 returns
            // 28; "A" alone returns 1.
            foreach (char c in columnReference.ToCharArray().Reverse())
            {
                columnNumber += mulitplier * ((int)c - 64);
                mulitplier = mulitplier * 26;
            }

            return columnNumber + 1;
        }
        /// <summary>
        /// Prefixes one comma for each column skipped between pre and cur. For pre 2 (B) and cur 5
        /// (E) it returns ",,"+text, and once joined after the B value with a comma the row reads
        /// b,,,e, which places the text in column E.
        /// </summary>
        private string AddMissingValuesOfCell(int pre, int cur, string curText)
        {
            string result = curText;
            if ((cur - pre) > 1)
            {
                for (var i = 0; i < (cur - pre - 1); i++)
                {
                    result = "," + result;
                }
            }

            return result;
        }
    }
}
