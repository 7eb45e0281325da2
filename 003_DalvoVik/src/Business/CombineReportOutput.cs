/*
 * Reads one CSV per module from the output folder, picking the risk-adjusted or observed file and
 * the provider or area naming, and writes a merged table to <targetReport>_Combined.csv in the
 * same folder. CombineAllOutputIntoOne owns the loop and the file reading and writing.
 * CombineDataTables builds the merged table, with rows keyed by the selected stratifier columns
 * and with columns whose names contain TYPE left out. The combined file is rewritten after each
 * module from every table read so far, so the copy left at the end covers all of Allmlist. An
 * empty list writes no file.
 */
using System.Data;
using DalvoVik.Repositories;
using CsvHelper;

namespace DalvoVik.Business
{
    public class CombineReportOutput
    {
        public void CombineAllOutputIntoOne(string outputFolder, string targetReport, List<string> Allmlist, bool hasRA, List<string> selectedStrats)
        {
            // Keys are the module name as passed plus _RA or _Observed, while file names use the
            // upper-cased module; a module listed twice makes Add throw ArgumentException.
            Dictionary<string, DataTable> rNRAlist = new Dictionary<string, DataTable>();

            foreach (string m in Allmlist)
            {
                var csvRNRAFileName = "";
                if (hasRA)
                {
                    // Any targetReport other than provider, in any casing, selects the Area file;
                    // for example m = ab with provider reads AB_ProvRA.csv.
                    csvRNRAFileName = targetReport.Equals("provider", StringComparison.OrdinalIgnoreCase) ? m.ToUpper() + "_ProvRA.csv" : m.ToUpper() + "_AreaRA.csv";
                    using (var reader = new StreamReader(Path.Combine(outputFolder, csvRNRAFileName)))
                    using (var csvReader = new CsvReader(reader))
                    using (var csvDataReader = new CsvDataReader(csvReader))
                    {
                        var csv = new DataTable();
                        // Load takes column names from the CSV header row; a missing file makes
                        // the StreamReader throw FileNotFoundException, which nothing here
                        // catches.
                        csv.Load(csvDataReader);
                        rNRAlist.Add(m + "_RA", csv);
                    }
                }
                else
                {
                    csvRNRAFileName = targetReport.Equals("provider", StringComparison.OrdinalIgnoreCase) ? m.ToUpper() + "_ProvObserved.csv" : m.ToUpper() + "_AreaObserved.csv";
                    using (var reader = new StreamReader(Path.Combine(outputFolder, csvRNRAFileName)))
                    using (var csvReader = new CsvReader(reader))
                    using (var csvDataReader = new CsvDataReader(csvReader))
                    {
                        var csv = new DataTable();
                        csv.Load(csvDataReader);
                        rNRAlist.Add(m + "_Observed", csv);
                    }
                }

                DataTable combinedtable = new DataTable();
                if (rNRAlist.Count > 0)
                {
                    combinedtable = CombineDataTables(rNRAlist, selectedStrats);
                }

                // The path constructor overwrites the file, so each pass replaces the previous
                // pass's output.
                using (StreamWriter sw = new StreamWriter(Path.Combine(outputFolder, targetReport + "_Combined.csv")))
                {
                    // Fields are joined with bare commas; a cell value that contains a comma,
                    // quote or line break is quoted so the columns stay aligned.
                    sw.WriteLine(string.Join(",", combinedtable.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList()));
                    foreach (var dataRow in combinedtable.Rows.Cast<DataRow>().Select(x => x).ToList())
                    {
                        List<string> rowLine = new List<string> { };
                        foreach (DataColumn dc in combinedtable.Columns)
                        {
                            // A DBNull cell, such as a column a source table never filled, becomes
                            // an empty string.
                            rowLine.Add(dataRow[dc].ToString());
                        }

                        sw.WriteLine(string.Join(",", rowLine.Select(ReportGenerator.EscapeCsvValue)));
                    }
                }
            }
        }

        /// <summary>
        /// With one table the input table itself is returned, not a copy. With more, the columns
        /// are the non-empty stratifiers in their given order, then every other non-TYPE column of
        /// every table, de-duplicated and sorted by name.
        /// </summary>
        private DataTable CombineDataTables(Dictionary<string, DataTable> reportData, List<string> selectStrats)
        {
            // Merge Into One Data Table.
            DataTable combinedTable = new DataTable();

            if (reportData.Count == 1)
            {
                combinedTable = reportData.FirstOrDefault().Value;
            }
            else
            {
                List<string> allcolumns = new List<string>();
                foreach (KeyValuePair<string, DataTable> pair in reportData)
                {
                    // This TYPE test is case-sensitive, while the row copies below upper-case the
                    // name before testing; every table must hold every non-empty stratifier column
                    // for the lookups below.
                    var columns = pair.Value.Columns.Cast<DataColumn>().Where(x => !allcolumns.Contains(x.ColumnName) && !selectStrats.Contains(x.ColumnName) && x.ColumnName.IndexOf("TYPE") < 0).Select(x => x.ColumnName).ToList();
                    allcolumns = allcolumns.Concat(columns).OrderBy(c => c).ToList();
                }

                // A name repeated in selectStrats makes Columns.Add below throw
                // DuplicateNameException.
                allcolumns = selectStrats.Where(wh => wh != "").Concat(allcolumns).ToList();
                foreach (var c in allcolumns)
                {
                    combinedTable.Columns.Add(c);
                }

                int counter = 0;
                foreach (var table in reportData.Select(r => r.Value))
                {
                    counter++;
                    foreach (DataRow r in table.Rows)
                    {
                        // The first table the dictionary yields seeds the result, one new row per
                        // source row, with no matching.
                        if (counter == 1) // fist table
                        {
                            var newRow = combinedTable.NewRow();
                            foreach (DataColumn dc in table.Columns)
                            {
                                if (dc.ColumnName.ToUpper().IndexOf("TYPE") < 0)
                                    newRow[dc.ColumnName] = r[dc.ColumnName];
                            }
                            combinedTable.Rows.Add(newRow);
                        }
                        else // Rest of the table.
                        {
                            // Narrow all combined rows, including ones added from this same table,
                            // to those equal to r in every non-empty stratifier, compared as
                            // strings. Example: strats AGE and SEX with a row AGE=1,SEX=F; an
                            // incoming AGE=1,SEX=F merges into it, AGE=2,SEX=F becomes a new row.
                            // With no non-empty stratifier every row matches.
                            var targetRows = combinedTable.Rows.Cast<DataRow>().Select(x => x).ToList();
                            foreach (var strat in selectStrats.Where(wh => wh != ""))
                            {
                                targetRows = targetRows.Where(x => x[strat].ToString() == r[strat].ToString()).Select(x => x).ToList();
                            }

                            if (targetRows.Count() > 0)
                            {
                                var dr = targetRows.FirstOrDefault();
                                foreach (DataColumn dc in table.Columns)
                                {
                                    // Only empty cells are filled, DBNull included, so a value set
                                    // by an earlier table is kept.
                                    if (dc.ColumnName.ToUpper().IndexOf("TYPE") < 0 && (dr[dc.ColumnName] == null || string.IsNullOrEmpty(dr[dc.ColumnName].ToString())))
                                        dr[dc.ColumnName] = r[dc.ColumnName];
                                }
                            }
                            else
                            {
                                var newRow = combinedTable.NewRow();
                                foreach (DataColumn dc in table.Columns)
                                {
                                    if (dc.ColumnName.ToUpper().IndexOf("TYPE") < 0)
                                        newRow[dc.ColumnName] = r[dc.ColumnName];
                                }
                                combinedTable.Rows.Add(newRow);
                            }
                        }
                    }
                }
            }

            return combinedTable;
        }
    }
}
