/*
 * Builds the indicator and category lists for the PQE module from Indicators_List.csv in the
 * assembly's Data folder, keeping only rows whose target matches the requested one. ParseArgs
 * requires a single target parameter, and Generate passes it to GenerateList on a worker thread.
 * Each matching row yields one Indicator and one or more IndicatorCategory entries. The categories
 * come from header columns whose names start with "by ", or from a single "By Module" grouping
 * when there are none. Both lists are sorted and reported together in one result, and any
 * exception becomes an error event instead.
 */
using DalvoVik.Generator.Common;
using DalvoVik.Generator.Common.Indicators.Models;
using DalvoVik.Generator.Infrastructure;
using DalvoVik.Generator.Infrastructure.Models;
using DalvoVik.Generator.Infrastructure.Models.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Data;
using CsvHelper.Configuration.Attributes;
using CsvHelper.Expressions;
using CsvHelper;
using System.Threading;
using System.Threading.Tasks;

namespace MelleRa.Reports
{
    [Generator("PQE", "getindicatorslist")]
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
                // Only rows whose program-area column equals this value, ignoring case, are kept,
                // and it is the only module returned.
                var currentModule = "PQE";
                var indicatorsListLocation = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Data", "Indicators_List.csv");

                //load indicators
                var indList = new List<Indicator>();

                //load categories
                var indCatList = new List<IndicatorCategory>();

                //get the proper module names for level 1 category headers
                var moduleDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
                    { "PQE", "ED Prevention Quality Indicators" }
                };

                //read indicator spreadsheet
                string filepath = Path.Combine(indicatorsListLocation, "");
                // filepath equals indicatorsListLocation, since combining with an empty string
                // adds nothing.
                using (StreamReader sr = new StreamReader(filepath)){
                    using (CsvReader csv = new CsvReader(sr)){
                        // With MissingFieldFound set to null, CsvHelper returns null for a column
                        // the row lacks instead of throwing. The null checks and the display-order
                        // default below rely on this.
                        csv.Configuration.MissingFieldFound = null;
                        // The first Read followed by ReadHeader loads the header row, which must
                        // happen before HeaderRecord is available and before data rows are read.
                        csv.Read();
                        csv.ReadHeader();
                        var headers = csv.Context.HeaderRecord.ToList();
                        // Category columns are found by a name prefix, ignoring case, so their
                        // number and order follow the file's header.
                        var displayCatNames = headers.Where(h => h.ToLower().StartsWith(@"by ")).ToList();

                        while (csv.Read()){

                            // Columns are read by position, not by header name, so reordering the
                            // file's columns changes what lands in each field.
                            var programName = csv.GetField(1);
                            var indNum = csv.GetField(2);
                            var indTarget = csv.GetField(0);
                            var indName = csv.GetField(1) + " " + csv.GetField(2);
                            var indLabel = csv.GetField(3);
                            var fullName = indName +": "+ indLabel;
                            var displayName = csv.GetField(9);
                            var indStrData = csv.GetField(10)!=null?csv.GetField(10):"0";
                            var displayOrder = 0;
                            // A display order that is missing or not an integer becomes 0, so such
                            // entries sort ahead of positive orders.
                            int.TryParse(indStrData, out displayOrder);

                            //indicator must have values or skip
                            //fields: Module,Program Area,Measure #,Target,Full Measure Name,Label,Indicator
                            //autofilter these based on target: PQE
                            if(programName!=null && indNum!=null && indTarget!=null && indLabel!=null){
                                // Both the target and the module comparisons ignore case.
                                if (indTarget.ToLower()==reportTarget.ToLower() && currentModule.Equals(programName, StringComparison.OrdinalIgnoreCase)){
                                    // indID joins the first two characters of the program name
                                    // with the measure number, so "PQE" and "05" give "PQ05".
                                    indList.Add(new Indicator{
                                        indID = programName.Remove(2) + indNum,
                                        module = programName,
                                        indicatorNumber = indNum,
                                        target = indTarget,
                                        name = fullName,
                                        displayName = displayName,
                                        displayOrder = displayOrder,
                                        indLabel = indLabel,
                                    });
                                    //Categories: have no indicator IDs, but have all the nice category headers in columns leading up to module name
                                    if(displayCatNames.Count == 0){
                                        // Without any "by " columns, each indicator falls under
                                        // one "By Module" heading named after its program. The
                                        // moduleDescriptions lookup ignores case and programName
                                        // already matched "PQE", so the key is found.
                                        indCatList.Add(new IndicatorCategory{
                                            level1 = "By Module",
                                            level2 = programName,
                                            indicatorNumber = indNum,
                                            moduleName = programName,
                                            moduleDesc = moduleDescriptions[programName],
                                            displayName = displayName,
                                            displayOrder = displayOrder,
                                        });
                                    } else {
                                        foreach(var e in displayCatNames){
                                            var catIndex = headers.IndexOf(e);
                                            // The "By Composites" column is labelled "Composites";
                                            // other category columns keep their header text as
                                            // level1.
                                            var catType = (e=="By Composites")? "Composites":e;
                                            var catName = csv.GetField(catIndex);
                                            // Blank or whitespace-only cells add no category for
                                            // that column.
                                            if(!string.IsNullOrEmpty(catName) && !string.IsNullOrWhiteSpace(catName)){
                                                if(catName.IndexOf(";")>-1){
                                                    // A cell such as "A; B" yields two categories, "A"
                                                    // and "B", after trimming.
                                                    var catNames = catName.Split(';', StringSplitOptions.RemoveEmptyEntries);
                                                    foreach(var cn in catNames){
                                                        indCatList.Add(new IndicatorCategory{
                                                            level1 = catType,
                                                            level2 = cn.Trim(),
                                                            indicatorNumber = indNum,
                                                            moduleName = programName,
                                                            moduleDesc = moduleDescriptions[programName],
                                                            displayName = displayName,
                                                            displayOrder = displayOrder,
                                                        });
                                                    }
                                                } else {
                                                    indCatList.Add(new IndicatorCategory{
                                                        level1 = catType,
                                                        level2 = catName,
                                                        indicatorNumber = indNum,
                                                        moduleName = programName,
                                                        moduleDesc = moduleDescriptions[programName],
                                                        displayName = displayName,
                                                        displayOrder = displayOrder,
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }
                }

                //return the final list in the proper order
                if(indList.Count>0) indList = indList.OrderBy(x => x.displayOrder).ToList();
                // LINQ's OrderBy is stable and each call re-sorts the whole sequence, so the last
                // key wins. Categories end up ordered by displayOrder, ties by level2, and any
                // remaining ties by level1.
                if(indCatList.Count>0) indCatList = indCatList.OrderBy(x=>x.level1).OrderBy(x=>x.level2).OrderBy(x => x.displayOrder).ToList();

                // Modules holds just the single PQE module name.
                OnResultGenerated(new ResultCallBackEvent<DalvoVik.Generator.Common.Indicators.Models.IndicatorsList>()
                    {
                        Result = new DalvoVik.Generator.Common.Indicators.Models.IndicatorsList {
                            Indicators = indList,
                            Categories = indCatList,
                            Modules = new List<string> { currentModule }
                        }
                    });

            }
            catch (Exception ex)
            {
                // File-open, CSV and lookup failures all end up here, so no partial list is
                // reported.
                OnErrorOccurred(new ErrorCallBackEvent()
                {
                    Message = ex.Message,
                    StackTrace = ex.StackTrace
                });
            }
        }

        public override void ParseArgs(ref GenParams args)
        {
            // Exactly one parameter is accepted, and it must be named target.
            if (args.parameters.Count!=1) {
                throw new ArgumentException("Error: Invalid number of arguments.");
            }
            if (!args.parameters.ContainsKey("target")) {
                throw new ArgumentException("Error: A valid report target was not provided"); 
            }
        }
    }
}
