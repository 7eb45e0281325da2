/*
 * Merges an input CSV with a second "measure" CSV into one CSV whose columns and labels come from
 * DataExportModel entries. Both merge methods sort the columns by Order and write a header line
 * built from the Labels. They then build each data row by placing input values at the positions of
 * matching ColumnKeys and filling further values from the measure row whose ROWNUM equals the
 * input row's line number. Lines are split on every comma, and quotes are stripped only from
 * header names and ROWNUM values. CombineCSVFiles writes what CombineCSVFiles1 yields lazily,
 * using precomputed index maps, while CombineCSVFilesOriginal rescans headers and the whole
 * measure file for every row and then writes with its own writer.
 */
using DalvoVik.Models.ReportModels;

namespace DalvoVik.Business.Helper
{
    public static class CsvHelpers
    {
        public static String CombineCSVFilesOriginal(String inputFilePath, String outputMeasurePath, String outputFile, List<DataExportModel> headerColumns)
        {
            headerColumns = headerColumns.OrderBy(x => x.Order).ToList();
            var outputList = new List<String>();
            String[] outputHeaderArray = headerColumns.Select(x => x.Label).ToArray();
            string outputHeaders= String.Join(",", outputHeaderArray);
            outputList.Add(outputHeaders);
            String[] columnNames =  headerColumns.Select(x => x.ColumnKey).ToArray();

            // If either file is missing, outputList holds only the header, so the written file has
            // a single line.
            if (System.IO.File.Exists(inputFilePath) && System.IO.File.Exists(outputMeasurePath)) {
                var outputLines = System.IO.File.ReadAllLines(outputMeasurePath);
                var inputLines = System.IO.File.ReadAllLines(inputFilePath);
                var outputHeaderArray1 = outputLines[0].Split(",", StringSplitOptions.None).Select(x=>x.Replace("\"","")).ToArray();
                var indexOfROWNUM = Array.IndexOf(outputHeaderArray1,"ROWNUM");
                var inputHeaderArray = inputLines[0].Split(",", StringSplitOptions.None).Select(x=>x.Replace("\"","")).ToArray();
                // Only these keys, absent from the input header, are taken from the measure file,
                // so input values are never replaced by measure values.
                var otherArray = columnNames.Where(x => !inputHeaderArray.Contains(x)).Select(x => x).ToArray();
                var dataWriteWithoutRange = outputLines.Skip(1).ToArray();
                int rountNum = 0;

                foreach (String eachLine in inputLines)
                {
                    // The post-increment skips the header, and rountNum is already 2 at the first
                    // data row, so each row is matched by its 1-based file line: the fifth line
                    // pairs with ROWNUM 5.
                    if (rountNum++ >= 1) {
                        var lineArray = new String[headerColumns.Count];
                        var inputLineValues = eachLine.Split(",", StringSplitOptions.None);

                        foreach (var eachColumn in inputHeaderArray) {
                            if (Array.IndexOf(columnNames, eachColumn) > -1) {
                                // Slots with no source stay null, and String.Join writes them as
                                // empty fields.
                                lineArray[Array.IndexOf(columnNames, eachColumn)] = inputLineValues[Array.IndexOf(inputHeaderArray, eachColumn)];
                            }
                        }

                        if (indexOfROWNUM > -1) {
                            // Every measure row is scanned for each input row; if several share a
                            // ROWNUM, the last one's values remain.
                            foreach (var outputLine in dataWriteWithoutRange) {
                                var outputLineValues = outputLine.Split(",", StringSplitOptions.None);
                                var isRowNumValid = Int32.TryParse(outputLineValues[indexOfROWNUM].Trim('"'), out int rowNumValue);
                                
                                if (isRowNumValid) {
                                    if (rowNumValue == rountNum) {
                                        foreach (var eachColumn in otherArray) {
                                            if (Array.IndexOf(outputHeaderArray1, eachColumn) > -1) {
                                                lineArray[Array.IndexOf(columnNames, eachColumn)] = outputLineValues[Array.IndexOf(outputHeaderArray1, eachColumn)];
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        outputList.Add(String.Join(",", lineArray));
                    }
                }
            }

            // Passing false overwrites any existing file instead of appending.
            using (StreamWriter writer = new StreamWriter(outputFile, false)) {
                foreach (var item in outputList) {
                    writer.WriteLine(item);
                }
            }

            return outputFile;
        }
        public static String CombineCSVFiles(String inputFilePath, String outputMeasurePath, String outputFile, List<DataExportModel> headerColumns)
        {
            // WriteAllLines enumerates the iterator, so both files are read only here; with no
            // input file nothing is yielded and outputFile is written empty.
            File.WriteAllLines(outputFile, CombineCSVFiles1(inputFilePath, outputMeasurePath, outputFile, headerColumns));
            return outputFile;
        }

        public static IEnumerable<string> CombineCSVFiles1(String inputFilePath, String outputMeasurePath, String outputFile, List<DataExportModel> headerColumns)
        {
            var reportHeaderColumns = headerColumns.ToList();
            // Columns with these option keys are dropped here and re-added below only when the
            // input header holds their ColumnKey with the same case.
            reportHeaderColumns.RemoveAll(x => x.OptionKey.Contains("ProcAndDiag") || x.OptionKey.Contains("POA"));

            if (File.Exists(inputFilePath)) {
                var inputFileLines = File.ReadAllLines(inputFilePath);
                var inputHeaderArray = inputFileLines[0].Split(",", StringSplitOptions.None).Select(x=>x.Replace("\"","")).ToArray();

                var reportHeaderColumnsForWork = headerColumns.Where(x => inputHeaderArray.Contains(x.ColumnKey) && (x.OptionKey.Contains("ProcAndDiag") || x.OptionKey.Contains("POA"))).ToList();

                // Sorting after the concat puts the re-added columns back at their Order
                // positions.
                headerColumns = reportHeaderColumns.Concat(reportHeaderColumnsForWork).OrderBy(x => x.Order).ToList();

                var outputHeaders = String.Join(",", headerColumns.Select(x => x.Label).ToArray());

                // The header is yielded before the measure file is read, so it reflects only the
                // input header and the column list.
                yield return outputHeaders;

                var columnNames =  headerColumns.Select(x => x.ColumnKey).ToArray();

                // Maps each output position to its key; blank keys get no entry, so those columns
                // stay empty in every row.
                var headerColumnList = columnNames.Select((x, index) => new { x, index }).Where(x => !String.IsNullOrWhiteSpace(x.x)).ToDictionary(x => x.index, x => x.x);

                var measureHgeaderNameIndexes = new Dictionary<string, int>();
                Dictionary<int, int> outputRowNumberDictionary = new Dictionary<int, int>();
                var indexOfOutputROWNUM = -1;
                int roundNum = 0;
                var outputFileData = new List<string>();
                var inputFileMatchingFieldToOutputFileIndex = new List<(int HeaderIndex, int InputFileIndex)>();
                var outputFileMatchingFieldToOutputFileIndex = new List<(int HeaderIndex, int MeasureFileIndex)>();

                if (File.Exists(outputMeasurePath)) {
                    var outputLines = File.ReadAllLines(outputMeasurePath);
                    var joinFieldNames = outputLines.Take(1).First().Split(",", StringSplitOptions.None).Select(x=>x.Replace("\"","")).ToArray();
                    // Upper-casing makes name matching case-insensitive; two names equal after
                    // upper-casing make ToDictionary throw.
                    measureHgeaderNameIndexes = joinFieldNames.Select((x, index) => new { x, index }).Where(x => !String.IsNullOrWhiteSpace(x.x)).ToDictionary(x => x.x.ToUpperInvariant(), x => x.index);

                    outputFileData = outputLines.Skip(1).ToList();
                    indexOfOutputROWNUM = measureHgeaderNameIndexes.GetValueOrDefault("ROWNUM", -1);
                    var containsRowNum = indexOfOutputROWNUM > -1;

                    if (containsRowNum) {
                        // build a dictionary of row number(index) to the row number in the data
                        var rowNumber = 0;
                        foreach (var outputLine in outputFileData) {
                            // Maps each ROWNUM value to its data-row position; values that fail to
                            // parse are skipped, and a repeated ROWNUM makes Add throw.
                            if (int.TryParse(outputLine.Split(",", StringSplitOptions.None)[indexOfOutputROWNUM].Trim('"'), out int outputFileRowNumber)) {
                                outputRowNumberDictionary.Add(outputFileRowNumber, rowNumber);
                            }
                            ++rowNumber;
                        }
                    }
                }

                var inputFileHeaderNameIndexes = inputHeaderArray.Select((x, index) => new { x, index }).Where(x => !String.IsNullOrWhiteSpace(x.x)).ToDictionary(x => x.x.ToUpperInvariant(), x => x.index);

                // Pairs each output position with its input column, dropping keys the input header
                // lacks, so the row loop needs no name lookups.
                inputFileMatchingFieldToOutputFileIndex = headerColumnList.Select(x => (HeaderIndex: x.Key, InputFileIndex: inputFileHeaderNameIndexes.GetValueOrDefault(x.Value.ToUpperInvariant(), -1)))
                    .Where(x => x.InputFileIndex > -1).ToList();

                outputFileMatchingFieldToOutputFileIndex = headerColumnList.Select(x => (HeaderIndex: x.Key, MeasureFileIndex: measureHgeaderNameIndexes.GetValueOrDefault(x.Value.ToUpperInvariant(), -1)))
                    .Where(x => x.MeasureFileIndex > -1).ToList();

                // Starting at 1 and incrementing before use numbers the first data row 2, the same
                // line-based numbering as CombineCSVFilesOriginal.
                roundNum = 1;

                foreach (String eachLine in inputFileLines.Skip(1)) {
                    ++roundNum;
                    var lineArray = new String[headerColumns.Count];
                    var inputLineValues = eachLine.Split(",", StringSplitOptions.None);

                    foreach (var eachColumn in inputFileMatchingFieldToOutputFileIndex) {
                            // An input row with fewer fields than a mapped index throws
                            // IndexOutOfRangeException.
                            lineArray[eachColumn.HeaderIndex] = inputLineValues[eachColumn.InputFileIndex];
                    }

                    var containsRowNum = indexOfOutputROWNUM > -1;
                    
                    if (containsRowNum) {
                        // An input row whose number has no ROWNUM entry keeps only its input
                        // values.
                        var measureFileRow = outputRowNumberDictionary.GetValueOrDefault(roundNum, -1);

                        if (measureFileRow != -1) {
                            var outputLineValues = outputFileData[measureFileRow].Split(",", StringSplitOptions.None);

                            // Measure values are applied after input values, so a key present in
                            // both files takes the measure value, unlike CombineCSVFilesOriginal.
                            foreach (var eachColumn in outputFileMatchingFieldToOutputFileIndex) {
                                lineArray[eachColumn.HeaderIndex] = outputLineValues[eachColumn.MeasureFileIndex];
                            }
                        }
                    }

                    // Each row is yielded as soon as it is built, with null slots written as empty
                    // fields.
                    yield return string.Join(",", lineArray);
                }
            }
        }
    }
}
