/*
 * Rebuilds the data-check reports from two CSV files left by an upload, not from session state.
 * ReadFile parses each file by header name into DataColumnError or DataColumnsStatistics rows, and
 * returns an empty list when the file is absent. Statistics are filtered by pass, or by a text
 * match on a property chosen by name. StatisticsRows then flattens them into a header row plus
 * string rows, which the CSV, TSV, Excel, PDF and load-report exporters write. Each Save* method
 * goes through Save, which turns an empty or relative path, or any exception, into an error QIBase
 * instead of throwing.
 */
using DalvoVik.Business;
using DalvoVik.Helpers;
using DalvoVik.Models;
using CsvHelper;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using iTextSharp.text.pdf;
using Newtonsoft.Json;

namespace DalvoVik.Controllers
{
    /// <summary>
    /// Data check reports read from the upload's dataColumnErrors.csv and dataColumnStatistics.csv,
    /// for a session that no longer holds the errors and statistics of its last load.
    /// </summary>
    public class DataCheck
    {
        /// <summary>
        /// Read only for the "Current Data Version" value that goes into the error reports.
        /// </summary>
        private readonly SessionConfig _sessionConfig;
        /// <summary>
        /// Supplies the paths of the errors file and the statistics file.
        /// </summary>
        private readonly Global Global;

        public DataCheck(SessionConfig sessionConfig, Global global)
        {
            _sessionConfig = sessionConfig;
            Global = global;
        }

        /// <summary>
        /// Reads the error rows of every pass and hands them, with pass and level, to
        /// DataLoaderProcess.GetErrors to choose from. An empty target_column becomes null through
        /// NullIfEmpty. num_rows is read as int? so the field may be left blank.
        /// </summary>
        public List<DataErrorItem> GetReport(int pass, WarningLevelsToDisplay level) =>
            DataLoaderProcess.GetErrors(ReadFile(Global.DataColumnErrors, csv => new DataColumnError
            {
                Pass = csv.GetField<int>("pass"),
                ColumnName = NullIfEmpty(csv.GetField("target_column")),
                Severity = csv.GetField<int>("severity"),
                RecordsAffected = csv.GetField<int?>("num_rows"),
                Message = csv.GetField("message"),
                SortOrder = csv.GetField<int>("sort_order")
            }), pass, level);

        /// <summary>
        /// Filters the whole file in memory, and the file is read again on each call.
        /// </summary>
        public List<DataColumnsStatistics> GetColumnsStatistics(int pass) => GetAllColumnsStatistics().Where(s => s.Pass == pass).ToList();

        /// <summary>
        /// The column statistics of every pass; filterType names a column of the report and filter
        /// the text its value must contain.
        /// </summary>
        public List<DataColumnsStatistics> GetDataLoadAdvancedReport(string filterType, string filter)
        {
            // Matches property names ignoring case, so "qivariable" finds QiVariable. If no
            // property matches, property stays null and every row passes the filter below.
            var property = typeof(DataColumnsStatistics).GetProperties().FirstOrDefault(p => p.Name.Equals(filterType, StringComparison.OrdinalIgnoreCase));
            // A null property value becomes "" before Contains. The match ignores case and is a
            // substring test, so filterType "MinVal" with filter "1" keeps minimums of 1, 10 and
            // 21. Rows come out by pass, then SortOrder.
            return GetAllColumnsStatistics()
                .Where(s => property == null || string.IsNullOrEmpty(filter) || (Convert.ToString(property.GetValue(s)) ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.Pass).ThenBy(s => s.SortOrder).ToList();
        }

        /// <summary>
        /// The default export format is CSV.
        /// </summary>
        public QIBase SaveAdvancedReport(string fileName) => SaveAdvancedReportCsv(fileName);

        public QIBase SaveAdvancedReportCsv(string fileName) => Save(fileName, () => WriteDelimited(fileName, ","));

        public QIBase SaveAdvancedReportTsv(string fileName) => Save(fileName, () => WriteDelimited(fileName, "\t"));

        /// <summary>
        /// Serializes the objects of the unfiltered report rather than the string rows, so numbers
        /// keep their types and a missing MinVal or MaxVal appears as null.
        /// </summary>
        public QIBase SaveAdvancedReportJson(string fileName) => Save(fileName, () => File.WriteAllText(fileName, JsonConvert.SerializeObject(GetDataLoadAdvancedReport("", ""), Formatting.Indented)));

        public QIBase SaveAdvancedReportExcel(string fileName) => Save(fileName, () =>
        {
            // The using disposes the package at the end of the lambda, inside Save's try, so a
            // failure while writing the file is reported as an error result.
            using var document = SpreadsheetDocument.Create(fileName, DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook);
            document.AddWorkbookPart();
            document.WorkbookPart.Workbook = new Workbook();
            // The stylesheet gives the single cell format 0 that the cells below use by default.
            ExcelHelpers.GenerateWorkbookStylesPartContentNew(document.WorkbookPart.AddNewPart<WorkbookStylesPart>());
            var worksheetPart = document.WorkbookPart.AddNewPart<WorksheetPart>();
            var sheetData = new SheetData();
            foreach (var line in AdvancedReportRows())
                sheetData.AppendChild(new Row(line.Select(value => new Cell { CellValue = new CellValue(value), DataType = CellValues.String })));
            worksheetPart.Worksheet = new Worksheet(sheetData);
            // The sheet must be listed in Sheets with the relationship id of its worksheet part,
            // otherwise the workbook shows no sheet.
            document.WorkbookPart.Workbook.AppendChild(new Sheets()).Append(new Sheet { Id = document.WorkbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Sheet1" });
            document.WorkbookPart.Workbook.Save();
        });

        public QIBase SaveAdvancedReportPDF(string fileName) => Save(fileName, () =>
        {
            using var stream = File.Create(fileName);
            var document = new iTextSharp.text.Document();
            // Binds the document to the file stream; this has to happen before Open.
            PdfWriter.GetInstance(document, stream);
            document.Open();
            var rows = AdvancedReportRows();
            // StatisticsRows always adds the header, so rows[0] exists. An empty report still
            // gives a seven-column table that holds only the header.
            var table = new PdfPTable(rows[0].Length);
            // AddCell fills the table left to right and wraps after seven cells, so the flattened
            // values land back in their rows.
            foreach (var value in rows.SelectMany(r => r)) table.AddCell(value);
            document.Add(table);
            document.Close();
        });

        /// <summary>
        /// The last argument tells WriteDataErrorsReport whether the name ends in ".csv", ignoring
        /// case.
        /// </summary>
        public QIBase SaveDataErrorsReport(string fileName, int pass) => Save(fileName, () =>
            DataLoaderProcess.WriteDataErrorsReport(fileName, GetReport(pass, WarningLevelsToDisplay.AllWarnings), _sessionConfig.GetConfigValue("Current Data Version"), fileName.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)));

        /// <summary>
        /// The load report: the errors of the pass, then its column statistics.
        /// </summary>
        public QIBase SaveDataLoadReport(string fileName, int pass) => Save(fileName, () =>
        {
            // The errors are written first with the flag set to true, and the statistics are
            // appended to the same file afterwards. The error report must have released the file
            // before AppendText opens it.
            DataLoaderProcess.WriteDataErrorsReport(fileName, GetReport(pass, WarningLevelsToDisplay.AllWarnings), _sessionConfig.GetConfigValue("Current Data Version"), true);
            using var writer = File.AppendText(fileName);
            using var csv = new CsvWriter(writer);
            // A record with no fields writes a blank line between the errors section and the
            // statistics section.
            csv.NextRecord();
            foreach (var line in StatisticsRows(GetColumnsStatistics(pass)))
            {
                foreach (var value in line) csv.WriteField(value);
                csv.NextRecord();
            }
        });

        /// <summary>
        /// Header names must match the file exactly, including "sortOrder", which is camel case
        /// while the other names use underscores.
        /// </summary>
        private List<DataColumnsStatistics> GetAllColumnsStatistics() => ReadFile(Global.DataColumnsStatisitcsFilePath, csv => new DataColumnsStatistics
        {
            Pass = csv.GetField<int>("pass"),
            QiVariable = csv.GetField("target_column"),
            NullRows = csv.GetField<int>("null_rows"),
            PercentNull = csv.GetField<float>("percent_null"),
            MinVal = csv.GetField<int?>("min_val"),
            MaxVal = csv.GetField<int?>("max_val"),
            TotalBadRows = csv.GetField<int>("total_bad_rows"),
            SortOrder = csv.GetField<int>("sortOrder")
        });

        private List<string[]> AdvancedReportRows() => StatisticsRows(GetDataLoadAdvancedReport("", ""));

        /// <summary>
        /// Builds the header plus one row per statistic. A missing Min or Max becomes an empty
        /// string, and SortOrder is not exported.
        /// </summary>
        private static List<string[]> StatisticsRows(List<DataColumnsStatistics> statistics)
        {
            var rows = new List<string[]> { new[] { "Pass", "QI Variable", "Null Rows", "Percent Null", "Min Value", "Max Value", "Total Bad Rows" } };
            rows.AddRange(statistics.Select(s => new[] { s.Pass.ToString(), s.QiVariable, s.NullRows.ToString(), s.PercentNull.ToString(), s.MinVal?.ToString() ?? "", s.MaxVal?.ToString() ?? "", s.TotalBadRows.ToString() }));
            return rows;
        }

        private void WriteDelimited(string fileName, string delimiter)
        {
            using var writer = File.CreateText(fileName);
            using var csv = new CsvWriter(writer);
            // TSV and CSV differ only in this delimiter; CsvWriter quotes the fields that need it.
            csv.Configuration.Delimiter = delimiter;
            foreach (var line in AdvancedReportRows())
            {
                foreach (var value in line) csv.WriteField(value);
                csv.NextRecord();
            }
        }

        private static QIBase Save(string fileName, Action write)
        {
            // A relative name such as "report.csv" returns an error and nothing is written. A
            // rooted path such as "C:\out\report.csv" goes on to write.
            if (string.IsNullOrEmpty(fileName) || !Path.IsPathRooted(fileName))
                return new QIBase(EResultCode.Error, "Please specify the file name/the directory which the report will be exported to.");
            try
            {
                write();
                return new QIBase(EResultCode.OK, fileName);
            }
            catch (Exception e)
            {
                // The exception message becomes the result, so callers have to check the result
                // code rather than catch.
                return new QIBase(EResultCode.Error, e.Message);
            }
        }

        private static List<T> ReadFile<T>(string path, Func<CsvReader, T> read)
        {
            var list = new List<T>();
            // A missing file gives an empty report, not an error.
            if (!File.Exists(path)) return list;
            using var reader = new StreamReader(path);
            using var csv = new CsvReader(reader);
            // The first record is taken as the header, so the field reads above can find columns
            // by name.
            csv.Read();
            csv.ReadHeader();
            while (csv.Read()) list.Add(read(csv));
            return list;
        }

        private static string NullIfEmpty(string value) => string.IsNullOrEmpty(value) ? null : value;
    }
}
