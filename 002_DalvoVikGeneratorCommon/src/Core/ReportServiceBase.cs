/*
 * Builds report metadata for one module from files in the ModuleDataPath folder. GetIndicators
 * reads Indicators_List.csv, keeps rows whose target matches the report target and whose module is
 * in the comma-separated selection, and turns each into an Indicator plus category entries taken
 * from the "By ..." columns. GetStratifierCodes loads each selected module's formats CSV through
 * the private GetCSVResource and keeps rows whose name is a requested stratifier. GetCountyNames
 * reads lookupcounty.json into nested dictionaries. Subclasses supply the population reference and
 * stratifier list, and ModuleDataPath and ModuleName must be set before any of these methods run.
 */
using DalvoVik.Generator.Common.Indicators.Models;
using DalvoVik.Generator.Common.QIFormats;
using DalvoVik.Generator.Infrastructure.Interfaces.Services;
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;

namespace DalvoVik.Generator.Common.Core
{
    public abstract class ReportServiceBase : IReportService
    {
        public string ModuleAssemblyPath { get; set; }
        /// <summary>
        /// Folder that holds Indicators_List.csv, the per-module formats CSVs and
        /// lookupcounty.json.
        /// </summary>
        public string ModuleDataPath { get; set; }
        public string ModuleName { get; set; }

        public abstract System.Collections.Generic.Dictionary<string, double> GetPopulationRef();

        public abstract string GetStratifiers();
        public string ModuleDescription { get; set; }

        public virtual IndicatorsList GetIndicators(string reportTarget, string modules)
        {
            // Holds only this module's own name, so a selected row naming any other module gets a
            // null description when its category is built.
            Dictionary<string, string> modNameDesc = new() { { ModuleName, ModuleDescription } };
            var indicators = new List<Indicator>();
            var indicatorCategories = new List<IndicatorCategory>();
            // Entries are not trimmed, so "AB, CD" yields " CD", which never equals a module cell.
            string[] selectedModules = modules.Split(",");

            string dataPath = this.ModuleDataPath;
            string csv = Path.Combine(dataPath, "Indicators_List.csv");

            // Read and process each line
            using var stream = new StreamReader(csv);
            using var csvReader = new CsvReader(stream);

            // With no handler, short rows do not throw, and a missing field reads as null, which
            // the check below relies on.
            csvReader.Configuration.MissingFieldFound = null;
            // Read must run before ReadHeader so that HeaderRecord is filled; the data loop then
            // starts at the next row.
            csvReader.Read();
            csvReader.ReadHeader();

            List<string> headers = csvReader.Context.HeaderRecord.ToList();
            // Any header starting with "by " in any case marks a category column, such as "By
            // Domain".
            List<string> categoryHeaders = headers.Where(h => h.ToLower().StartsWith("by ")).ToList();

            while (csvReader.Read())
            {
                // Fixed layout: column 0 target, 1 module, 2 indicator number, 3 label, 9 display
                // name, 10 display order.
                string module = csvReader.GetField(1);
                string indicatorNumber = csvReader.GetField(2);
                string target = csvReader.GetField(0);
                string name = csvReader.GetField(1) + " " + csvReader.GetField(2) + ": " + csvReader.GetField(3);
                string displayName = csvReader.GetField(9);
                int displayOrder = 0;
                // A blank or non-numeric order leaves displayOrder at 0.
                int.TryParse(csvReader.GetField(10), out displayOrder);


                if (module != null && indicatorNumber != null && target != null && csvReader.GetField(3) != null)
                {
                    // Target matching ignores case, but module matching is exact.
                    if (target.ToLower() == reportTarget.ToLower() && selectedModules.Contains(module))
                    {
                        // The ID joins the first two characters of the module to the number, e.g.
                        // "PQI" and "01" give "PQ01"; Remove(2) throws for module names shorter
                        // than two characters.
                        indicators.Add(new Indicator() {
                            indID = module.Remove(2) + indicatorNumber,
                            module = module,
                            indicatorNumber = indicatorNumber,
                            target = target,
                            name = name,
                            displayName = displayName,
                            displayOrder = displayOrder});

                        //add indicators by module categories
                        if (categoryHeaders.Count == 0)
                        {
                            // With no category columns, each indicator is grouped only under its
                            // module.
                            indicatorCategories.Add(new IndicatorCategory() {
                                level1 = "By Module",
                                level2 = module,
                                indicatorNumber = indicatorNumber,
                                moduleName = module,
                                moduleDesc = modNameDesc.GetValueOrDefault(module), 
                                displayName = displayName,
                                displayOrder = displayOrder});
                        }
                        else
                        {
                            // Each non-blank category cell adds one or more categories for this
                            // indicator.
                            foreach (string header in categoryHeaders)
                            {
                                int formatIdx = headers.IndexOf(header);

                                // Only "By Composites" is renamed; other headers keep their "By "
                                // prefix as the top level.
                                string category = header == "By Composites" ? "Composites" : header;
                                string level = csvReader.GetField(formatIdx);

                                if (!string.IsNullOrEmpty(level) && !string.IsNullOrWhiteSpace(level))
                                {
                                    if (level.IndexOf(";") > -1)
                                    {
                                        // "A; B;" gives the levels "A" and "B": empty pieces are
                                        // dropped and each piece is trimmed.
                                        string[] lvlArray = level.Split(new char[] { ';' },StringSplitOptions.RemoveEmptyEntries);
                                        foreach(string lvl in lvlArray)
                                        {
                                            indicatorCategories.Add(new IndicatorCategory() {
                                                level1 = category,
                                                level2 = lvl.Trim(),
                                                indicatorNumber = indicatorNumber,
                                                moduleName = module,
                                                moduleDesc = modNameDesc.GetValueOrDefault(module),                                                
                                                displayName = displayName,
                                                displayOrder= displayOrder});
                                        }
                                    }
                                    else
                                    {
                                        // A single value is stored as read, without trimming.
                                        indicatorCategories.Add(new IndicatorCategory() {
                                            level1 = category,
                                            level2 = level,
                                            indicatorNumber = indicatorNumber,
                                            moduleName = module,
                                            moduleDesc = modNameDesc.GetValueOrDefault(module),
                                            displayName = displayName,
                                            displayOrder = displayOrder });
                                    }

                                }
                            }
                        }
                    }
                }

            };
            if (indicators.Count > 0)
            {
                // OrderBy is stable, so indicators with equal displayOrder keep their file order.
                indicators = indicators.OrderBy(x => x.displayOrder).ToList();
            }
            if (indicatorCategories.Count > 0)
                indicatorCategories = indicatorCategories.OrderBy(x => x.level1).OrderBy(x => x.level2).OrderBy(x => x.displayOrder).ToList();

            // Modules holds the raw request split again, including names that matched no rows.
            IndicatorsList Indicators = new() { Indicators = indicators, Categories = indicatorCategories, Modules = modules.Split(",") };

            return Indicators;
        }

        public virtual List<QIFormat>? GetStratifierCodes(string modules, string stratifiers)
        {
            // Null rather than an empty list when either argument is missing.
            if (string.IsNullOrEmpty(modules) || string.IsNullOrEmpty(stratifiers)) return null;

            string[] selectedModules = modules.Split(",");
            var qiFormats = new List<QIFormat>();

            foreach (string module in selectedModules)
            {
                // Every selected module must have its own formats file, or opening the file
                // throws.
                List<QIFormat> qiFormatCSV = GetCSVResource(module);
                if (stratifiers.Contains(","))
                {
                    // Names are matched exactly and not trimmed; results follow module order, then
                    // the order of the requested stratifiers, and a repeated stratifier adds its
                    // rows twice.
                    string[] stratArray = stratifiers.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string stratValue in stratArray)
                    {
                        qiFormats.AddRange(qiFormatCSV.Where(p => p.Name == stratValue).ToList());
                    }
                }
                else
                {
                    qiFormats.AddRange(qiFormatCSV.Where(p => p.Name == stratifiers).ToList());
                }
            }
            return qiFormats;
        }


        public List<QIFormat> GetCSVResource() //calc for current module
        {
            return GetCSVResource(this.ModuleName);
        }

        /// <summary>
        /// Reads ModuleDataPath/&lt;module&gt;_Formats.csv and turns every data row after the
        /// FMTNAME header row into a QIFormat.
        /// </summary>
        private List<QIFormat> GetCSVResource(string module)
        {
            string dataPath = this.ModuleDataPath;
            string cqiFormats = Path.Combine(dataPath, module + "_Formats.csv");

            var qiFormats = new List<QIFormat>();
            string col1val = null;
            // Once set, the flag stays true, so every later row with a non-empty first cell
            // counts, and rows above the header are skipped.
            bool logic = false;
            using (var reader = new StreamReader(cqiFormats))
            using (var csvReader = new CsvReader(reader))
            {
                csvReader.Configuration.MissingFieldFound = null;
                // Rows with malformed quoting are read anyway instead of throwing.
                csvReader.Configuration.BadDataFound = null;
                while (csvReader.Read())
                {
                    col1val = csvReader.GetField(0);
                    if (col1val == "FMTNAME")
                    {
                        logic = true;
                    }
                    if (logic && col1val != "FMTNAME" && !string.IsNullOrEmpty(col1val))
                    {

                        // Column 3 is not passed to QIFormat.
                        QIFormat qiFormat = new QIFormat
                        (
                            csvReader.GetField(0),
                            csvReader.GetField(1),
                            csvReader.GetField(2),
                            csvReader.GetField(4),
                            csvReader.GetField(5),
                            csvReader.GetField(6),
                            csvReader.GetField(7),
                            csvReader.GetField(8)
                        );

                        qiFormats.Add(qiFormat);
                    }
                }
            }
            return qiFormats;
        }

        /// <summary>
        /// Returns null when the JSON file is absent; otherwise each top-level key maps to an inner
        /// string dictionary.
        /// </summary>
        public virtual Dictionary<string, Dictionary<string, string>>? GetCountyNames()
        {
            string dataPath = this.ModuleDataPath;
            string cqiLookupCounty = Path.Combine(dataPath, "lookupcounty.json");

            if (!System.IO.Path.Exists(cqiLookupCounty)) return null;

            using var stream = new StreamReader(cqiLookupCounty);
            var text = stream.ReadToEnd();
            var counties = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(text);
            return counties;
        }
    }
}
