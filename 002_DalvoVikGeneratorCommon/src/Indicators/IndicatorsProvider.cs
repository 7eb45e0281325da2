/*
 * Both methods read Data/Indicators_List.csv beside the running assembly, using its first row as
 * the header row, and reread the file on every call. GetIndicatorDesc builds keys by joining
 * column 1 and column 2 with a space, and maps each key to column 3. GetIndicatorList keeps rows
 * whose target (column 0) matches reportTarget, ignoring case, and whose module (column 1) is in
 * modules. It turns each such row into one Indicator and into one or more IndicatorCategory
 * entries, grouped by the header columns that start with "by ". It then sorts both lists and
 * returns them together with the caller's modules list.
 */
using System.Reflection;
using DalvoVik.Generator.Common.Indicators.Models;
using CsvHelper;
using CsvHelper.Configuration;

namespace DalvoVik.Generator.Common.Indicators;

public class IndicatorsProvider
{
    public static string GetIndicatorDesc(string Indicator)
    {
        string ind_list_path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "Indicators_List.csv");

        Dictionary<string, string> Indicators = new Dictionary<string, string>();

        string indtype = null, indcode = null, indname = null;
        string key = null;
        using (var reader = new StreamReader(ind_list_path))
        {
            using (var csv = new CsvReader(reader))
            {
                csv.Configuration.MissingFieldFound = null;

                // discard first line of headers
                csv.Read();

                // read headers
                csv.ReadHeader();

                while (csv.Read())
                {
                    indtype = csv.GetField(1);
                    indcode = csv.GetField(2);
                    indname = csv.GetField(3);
                    if (indtype != null && indcode != null && indname != null)
                    {
                        // For example, column 1 "PSI" and column 2 "03" give the key "PSI 03"; a
                        // repeated key makes Add throw ArgumentException.
                        key = indtype + " " + indcode;
                        Indicators.Add(key, indname);
                    }
                }
            }
        }

        if (Indicators.ContainsKey(Indicator))
            return Indicators[Indicator];
        return "";
    }

    public static IndicatorsList GetIndicatorList(string reportTarget, List<string> modules)
    {
        // The indexer lookups below throw KeyNotFoundException for any module code that is
        // requested and present in the file but missing from these six.
        var moduleNames = new Dictionary<string, string> { { "IQI", "Inpatient Quality Indicators" }, { "PDI", "Pediatric Quality Indicators" }, { "PSI", "Patient Safety Indicators" }, { "PQI", "Prevention Quality Indicators" }, { "NQI", "Neonatal Quality Indicators" }, {"PQE","ED Prevention Quality Indicators" } };
        var indicators = new List<Indicator>();
        var categories = new List<IndicatorCategory>();

        string ind_list_path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Data", "Indicators_List.csv");
        
        List<string> headerRecords;
        var level2Headers = new List<string>();

        using (var reader = new StreamReader(ind_list_path))
        {
            using (var csv = new CsvReader(reader))
            {
                csv.Configuration.MissingFieldFound = null;

                // discard first line of headers
                csv.Read();

                // read headers
                csv.ReadHeader();

                headerRecords = csv.Context.HeaderRecord.ToList();

                // find those header columns starting with "by "
                level2Headers = headerRecords.Where(h => h.ToLower().StartsWith("by ")).ToList();

                while (csv.Read())
                {
                    var mod = csv.GetField(1);
                    var ind = csv.GetField(2);
                    var tgt = csv.GetField(0);

                    // For example, module "IQI" and number "08" give the name "IQI 08", and the
                    // display becomes "IQI 08: " followed by the description.
                    var name = csv.GetField(1) + " " + csv.GetField(2);

                    var desc = csv.GetField(3);
                    var display = name + ": " + desc;

                    // Column 9 is stored in displayName; column 10 becomes displayOrder, and
                    // TryParse leaves it at 0 when the cell is empty or not a number.
                    var indDispOrder = csv.GetField(9);
                    var dispOrder = 0;
                    int.TryParse(csv.GetField(10),out dispOrder);

                    // Rows missing any of these four fields are skipped, even though their fields
                    // were already read above.
                    if (mod == null || ind == null || tgt == null || desc == null) continue;

                    // check if it matches our report target
                    if (tgt.ToLower() != reportTarget.ToLower()) 
                        continue;

                    // check if the module is one of those desired
                    if (!modules.Contains(mod)) 
                        continue;

                    indicators.Add(new Indicator
                    {
                        indID = mod.Remove(2)+ind,
                        module = mod,
                        indicatorNumber = ind,
                        target = tgt,
                        name = display,
                        displayName = indDispOrder,
                        displayOrder = dispOrder
                    });

                    // Without any "by " columns, each row gets a single category under "By
                    // Module", keyed by its module code.
                    if (!level2Headers.Any())
                    {
                        // this is NOT a composite
                        categories.Add(new IndicatorCategory
                        {
                            level1 = "By Module",
                            level2 = mod,
                            indicatorNumber = ind,
                            moduleName = mod,
                            moduleDesc = moduleNames[mod],
                            displayName = indDispOrder,
                            displayOrder = dispOrder
                        });
                    }
                    else
                    {
                        // parse out level2-ish break ups
                        foreach (var header in level2Headers)
                        {
                            var index = headerRecords.IndexOf(header);
                            // Only a header spelled exactly "By Composites" is renamed; every
                            // other header is used as the level-1 name with its "By " prefix
                            // intact.
                            var lvl1 = header == "By Composites" ? "Composites" : header;
                            var lvl2 = csv.GetField(index);

                            // A blank or whitespace-only cell adds no category for that header.
                            if (string.IsNullOrEmpty(lvl2) || string.IsNullOrWhiteSpace(lvl2)) continue;

                            // "A; B" becomes two categories, "A" and "B". Parts are trimmed only
                            // here, so a single value keeps any surrounding spaces.
                            if (lvl2.IndexOf(";") > -1)
                            {
                                // split it out and make multiple records
                                var Lvl2s = lvl2.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (var l2 in Lvl2s)
                                {
                                    categories.Add(new IndicatorCategory
                                    {
                                        level1 = lvl1,
                                        level2 = l2.Trim(),
                                        indicatorNumber = ind,
                                        moduleName = mod,
                                        moduleDesc = moduleNames[mod],
                                        displayName = indDispOrder,
                                        displayOrder = dispOrder
                                    });
                                }
                            }
                            else
                            {
                                categories.Add(new IndicatorCategory
                                {
                                    level1 = lvl1,
                                    level2 = lvl2,
                                    indicatorNumber = ind,
                                    moduleName = mod,
                                    moduleDesc = moduleNames[mod],
                                    displayName = indDispOrder,
                                    displayOrder = dispOrder
                                });
                            }
                        }
                    }

                }
            }
        }

        if (indicators.Count> 0)
        {
            // OrderBy is a stable sort, so rows with equal displayOrder keep their file order.
            indicators = indicators.OrderBy(x=> x.displayOrder).ToList();
        }

        if (categories.Count > 0)
            categories = categories.OrderBy(x => x.level1).OrderBy(x=>x.level2).OrderBy(x=>x.displayOrder).ToList();

        // Modules is the same list object the caller passed in.
        var ret = new IndicatorsList { Indicators = indicators, Categories = categories, Modules = modules };
        return ret;
    }
}
