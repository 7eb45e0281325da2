/*
 * Sorts a delimited text file with a header row on chosen columns and writes the result to a new
 * file, using a merge sorter that works through temporary files in the input file's directory. The
 * sort column names are matched against the file's header after each header is upper-cased and
 * renamed through the given map. The position of each name in the header becomes a column index
 * for the comma-splitting comparer. Errors are printed to the console and not passed on to the
 * caller.
 */
using CsvHelper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using static MelleRa.Helpers.Sorter.CustomSorter;

namespace MelleRa.Helpers.Sorter
{
    internal class CustomSorter
    {
        public static async Task SortData(string filePath, string outputFilePath, List<string> sortColumns, IProgress<double> progress, Dictionary<string, string> MapInputHeaderColumn)
        {
            try
            {
                // When the input file does not exist, the method returns without output or error.
                if (File.Exists(filePath))
                {
                    string fileLocation = new FileInfo(filePath).DirectoryName;

                    #region Delete Extra Files
                    string[] extensions = { ".sorted", ".unsorted", ".tmp" };
                    var directoryInfo = new DirectoryInfo(fileLocation);
                    var files = directoryInfo.EnumerateFiles();
                    foreach (var file in files)
                    {
                        // Matches by substring, so any file in that directory whose name contains
                        // ".sorted", ".unsorted" or ".tmp" anywhere is removed, not only files
                        // with those endings.
                        if (extensions.Any(x => file.Name.Contains(x)))
                            File.Delete(file.FullName);
                    }
                    #endregion
                    var sortedFilePath = outputFilePath;
                    if (File.Exists(sortedFilePath))
                    {
                        // The writer below opens in append mode, so removing the old output first
                        // makes the result start empty.
                        File.Delete(sortedFilePath);
                    }

                    List<string> headerColumns = GetHeaderColumns(filePath, MapInputHeaderColumn);
                    // Sort names must be in upper case, already renamed, to be found, because the
                    // header columns are upper-cased and mapped. A name that is not found gives
                    // index -1.
                    List<(int Index, string name)> sortColumnsObj = sortColumns.Select(item => (headerColumns.IndexOf(item), item)).ToList();

                    MergeSorterOptions options = new MergeSorterOptions
                    {
                        FileLocation = fileLocation,

                        Sort = new MergeSortSortOptions
                        {
                            Comparer = new MultiColumnSort(sortColumnsObj.Select(x => x.Index).ToList(), ',')
                        },
                        //Use headerrecord to get column order
                        FileContainsHeader = true
                    };

                    var sorter = new MergeSorter(options);
                    using (var unsortedFileSteam = File.OpenRead(filePath))
                    using (var sortedFileStream = new StreamWriter(sortedFilePath, true, Encoding.UTF8, _bufferSize))
                    {
                        await sorter.Sort(unsortedFileSteam, sortedFileStream, progress);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed after it is shown, so a failed sort looks like a
                // completed call to the caller.
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Write("\n");
                Console.Write($"Error: {ex.Message}");
                Console.ResetColor();
            }

        }

        internal static List<string> GetHeaderColumns(string fileName, Dictionary<string, string> MapInputHeaderColumn)
        {
            List<string> headerColumns = new();

            using (StreamReader sr = File.OpenText(fileName))
            {
                using (CsvReader reader = new CsvReader(sr))
                {
                    // Reads only the first record as the header; the rest of the file is not read.
                    reader.Read();
                    reader.ReadHeader();
                    headerColumns = reader.Context.HeaderRecord.Select(x => MapInputHeaderColumn.ContainsKey(x.ToUpper()) ? MapInputHeaderColumn[x.ToUpper()] : x.ToUpper()).ToList();
                }
            }
            return headerColumns;
        }

        /// <summary>
        /// A 64 KiB write buffer for the sorted output stream.
        /// </summary>
        private static int _bufferSize = 65536;
    }
}
