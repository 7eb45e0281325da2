/*
 * Builds the indicator and category lists for one report target from the Indicators_List.csv data
 * file beside the assembly. Generate passes the "target" parameter to GenerateList, which reads
 * the CSV once with CsvHelper. It keeps rows whose target matches and whose module column is PSI.
 * Each kept row becomes one Indicator plus one or more IndicatorCategory entries taken from the
 * header columns that begin with "By ". Both lists are sorted and returned with a module list
 * holding only PSI, and any exception becomes an error event.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Common.Indicators.Models;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models.Events;
using DalvoVik.Generator.Infrastructure.Models;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading;
using CsvHelper;

namespace PSIGenerator.Reports
{
    [GeneratorAttribute("PSI", "getindicatorslist")]
    public class IndicatorsList : ResultGeneratorBase<DalvoVik.Generator.Common.Indicators.Models.IndicatorsList>
    {
        public override async Task Generate(GenParams args, CancellationToken cancellationToken)
        {
            string reportTarget = args.parameters["target"];
            await Task.Run(() => GenerateList(reportTarget));
        }

        public void GenerateList(string reportTarget)
        {
            try
            {

                var primaryMeasure = "PSI";

                var dataFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "Indicators_List.csv");
                var indicatorsList = new List<Indicator>();
                var indicatorsCategories = new List<IndicatorCategory>();
                var modules = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { primaryMeasure, $"Patient Safety Indicators" } };

                // Combining with an empty string returns dataFile unchanged.
                var filePath = Path.Combine(dataFile, "");

                using (StreamReader reader = new StreamReader(filePath))
                using (var lists = new CsvReader(reader))
                {
                    // With MissingFieldFound cleared, reading a field past the end of a short row
                    // gives null instead of throwing. The null checks below rely on this to skip
                    // such rows.
                    lists.Configuration.MissingFieldFound = null;
                    lists.Read();
                    lists.ReadHeader();

                    List<string> headerList = lists.Context.HeaderRecord.ToList();

                    // Category dimensions are all headers that start with "by " in any case, such
                    // as "By Composites". Their positions in headerList are used below to read the
                    // matching field from each row.
                    List<string> level1Headers = headerList.Where(h => h.ToLower().StartsWith("by ")).ToList();

                    while (lists.Read())
                    {
                        // The column positions are fixed: 0 is the target, 1 the module code, 2
                        // the indicator number, 3 the name, 9 the short display name and 10 the
                        // display order. For module "PSI", number "03" and name "X", displayName
                        // is "PSI 03" and fullName is "PSI 03: X".
                        var pmRecordVal = lists.GetField(1);
                        var pmRecordVal_number = lists.GetField(2);
                        var target = lists.GetField(0);
                        var displayName = lists.GetField(1) + " " + lists.GetField(2);
                        var name = lists.GetField(3);
                        var fullName = displayName + ": " + name;
                        var shortName = lists.GetField(9);
                        int displayOrder = 0;
                        // A missing or non-numeric display order leaves 0, so such rows sort ahead
                        // of numbered ones.
                        int.TryParse(lists.GetField(10), out displayOrder);

                        if (pmRecordVal == null || pmRecordVal_number == null || target == null || name == null)
                            continue;
                        // The target comparison ignores case. The module must equal PSI ignoring
                        // case, so modules[pmRecordVal] below always finds its entry in the
                        // case-insensitive dictionary.
                        if (target.ToLower() == reportTarget.ToLower() && primaryMeasure.Equals(pmRecordVal, StringComparison.OrdinalIgnoreCase))
                        {

                            // indID keeps the first two characters of the module code and appends
                            // the number, so "PSI" with "03" becomes "PS03".
                            indicatorsList.Add(new Indicator()
                            {
                                indID = pmRecordVal.Remove(2) + pmRecordVal_number,
                                module = pmRecordVal,
                                indicatorNumber = pmRecordVal_number,
                                target = target,
                                name = fullName,
                                displayName = shortName,
                                displayOrder = displayOrder
                            });

                            // Without any "By " columns, each indicator gets a single By Module
                            // category named after its module.
                            if (level1Headers.Count == 0)
                            {
                                indicatorsCategories.Add(new IndicatorCategory()
                                {
                                    level1 = "By Module",
                                    level2 = pmRecordVal,
                                    indicatorNumber = pmRecordVal_number,
                                    moduleName = pmRecordVal,
                                    moduleDesc = modules[pmRecordVal],
                                    displayName = shortName,
                                    displayOrder = displayOrder
                                });
                            }
                            else
                            {
                                foreach (string columnHeader in level1Headers)
                                {

                                    int headIdx = headerList.IndexOf(columnHeader);
                                    // Only the "By Composites" header is renamed, to "Composites";
                                    // other headers become level1 unchanged, prefix included.
                                    string level1 = columnHeader == "By Composites" ? "Composites" : columnHeader;
                                    var level2 = lists.GetField(headIdx);
                                    if (!string.IsNullOrEmpty(level2) && !string.IsNullOrWhiteSpace(level2))
                                    {
                                        // A value separated by ';' gives one category per
                                        // non-empty part, each trimmed, so "A; B;" yields A and B.
                                        // A single value is kept untrimmed.
                                        if (level2.IndexOf(";") > -1)
                                        {
                                            string[] categoryNames = level2.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

                                            foreach (var s in categoryNames)
                                            {

                                                indicatorsCategories.Add(new IndicatorCategory()
                                                {
                                                    level1 = level1,
                                                    level2 = s.Trim(),
                                                    indicatorNumber = pmRecordVal_number,
                                                    moduleName = pmRecordVal,
                                                    moduleDesc = modules[pmRecordVal],
                                                    displayName = shortName,
                                                    displayOrder = displayOrder
                                                });

                                            }
                                        }
                                        else
                                        {
                                            indicatorsCategories.Add(new IndicatorCategory()
                                            {
                                                level1 = level1,
                                                level2 = level2,
                                                indicatorNumber = pmRecordVal_number,
                                                moduleName = pmRecordVal,
                                                moduleDesc = modules[pmRecordVal],
                                                displayName = shortName,
                                                displayOrder = displayOrder
                                            });

                                        }

                                    }
                                }

                            }
                        }
                    }
                }
                if (indicatorsList.Count > 0)
                {
                    // Indicators are ordered by displayOrder, and equal orders keep file order.
                    indicatorsList = indicatorsList.OrderBy(x => x.displayOrder).ToList();
                }
                if (indicatorsCategories.Count > 0)
                    indicatorsCategories = indicatorsCategories.OrderBy(x => x.level1).OrderBy(x => x.level2).OrderBy(x => x.displayOrder).ToList();

                // Modules lists only PSI, matching the module filter above.
                OnResultGenerated(new ResultCallBackEvent<DalvoVik.Generator.Common.Indicators.Models.IndicatorsList> { Result = new DalvoVik.Generator.Common.Indicators.Models.IndicatorsList { Indicators = indicatorsList, Categories = indicatorsCategories, Modules = new List<string>() { primaryMeasure } } });
            }
            catch (Exception ex)
            {
                this.OnErrorOccurred(new ErrorCallBackEvent { Message = ex.Message, StackTrace = ex.StackTrace });

            }
        }

        /// <summary>
        /// Exactly one parameter, "target", is accepted, and Generate reads it directly.
        /// </summary>
        public override void ParseArgs(ref GenParams args)
        {
            if (args.parameters.Count != 1)
            {
                throw new ArgumentException("Error: Invalid number of arguments.");
            }
            if (!args.parameters.ContainsKey("target"))
            {
                throw new ArgumentException("Error: A valid report target was not provided");
            }
        }
    }

}
