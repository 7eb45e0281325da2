/*
 * Reads a comma- or tab-separated text file and passes each parsed row to _fileReaderSender.
 * LoopThroughFile drives the import: it records the file size, wraps LoopThroughFileInternal
 * between StartProcessingFile and FinishWithFile, and fails when no data row was read.
 * LoopThroughFileInternal first parses and checks the header row when one is expected. It then
 * parses the remaining lines in parallel while keeping file order, and feeds each result through
 * ProcessLineResult on the enumerating thread. ReadLineAsArray writes no shared state and returns
 * a ReadLineAsArrayResponse, so counters, messages and progress change only in ProcessLineResult
 * and its helpers.
 */
using DalvoVik.Business.FileFormats;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;


namespace DalvoVik.Business.FileImportProcess.FileFormats
{
    public class ReadCSV : CFileReader
    {
        private readonly string _filename;
        private readonly Global Global;

        /// <summary>
        /// Headers that mark inpatient data. Header names are upper-cased before the lookup, so
        /// matching ignores case. A match in an Emergency upload raises a confirmation warning.
        /// </summary>
        private readonly HashSet<string> _inpatientSpecificHeaders = new HashSet<string>(new[] { "DRGVER", "DRG", "MDC" });
        /// <summary>
        /// Headers that mark emergency department data. A match in an Inpatient upload raises a
        /// confirmation warning.
        /// </summary>
        private readonly HashSet<string> _emergencySpecificHeaders = new HashSet<string>(new[] { "VISITLINK", "EDADMIT", "RESIDENT", "DIED_VISIT" });
        /// <summary>
        /// Budget of row-level messages, shared by comma errors and truncation errors. At zero
        /// further messages are dropped, but the flags and counters on _fileReaderSender are still
        /// set.
        /// </summary>
        private int numberOfTimesToShowErrorMessage = 25;
        /// <summary>
        /// While this is false, double quotes are kept as ordinary data and a separator always
        /// splits the value.
        /// </summary>
        private bool quoteDelimitedStrings = false;

        public ReadCSV(SessionConfig sessionConfig, FileReader senderscreen, string filename, Global global)
            : base(sessionConfig, senderscreen)
        {
            Global = global;
            _filename = filename;
        }

        public override bool LoopThroughFile()
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();

            Logger.Log("    Reading Text File " + (Global.OtherOptions.SelSeparator == "Comma" ? "(CSV)" : "(tab delimited)"), Global);
            try
            {
                // The byte length is the denominator for percentProcessed in UpdateReadProgress,
                // so it must be set before any line is processed. The sender receives it in whole
                // kilobytes.
                fileSizeInBytes = new FileInfo(_filename).Length;
                _fileReaderSender.StartProcessingFile(fileSizeInBytes / 1024);
                LoopThroughFileInternal();
                _fileReaderSender.FinishWithFile();

                if (_fileReaderSender.emptyRowsRead > 0)
                {
                    Logger.Log($"    Skipped {_fileReaderSender.emptyRowsRead} empty rows.", Global);
                }

                // rowsRead includes the header row and empty rows, so a file holding only a header
                // fails here. A blank header also leaves rowsRead at zero, because
                // LoopThroughFileInternal returns before the data pass.
                if (rowsRead == 0 || (rowsRead == 1 && Global.CurrentMapping.firstRowIsColumnHeadings))
                {
                    Global.AddError("Could not read any rows from the input file.  Please go back and select a different file.");
                    return false;
                }

                Console.WriteLine("Total time took to read the file: " + stopwatch.Elapsed.TotalSeconds + " seconds.");
                return true;
            }
            catch (FileImportException exFile)
            {
                // Every failure, including a FileImportException from deeper code, is rethrown as
                // a new FileImportException with a user-facing message and the original exception
                // as its inner exception.
                throw new FileImportException("Error reading input file. Please select another file.", exFile);
            }
            catch (System.IO.IOException exIO)
            {
                throw new FileImportException("Error reading input file. Please select another file.", exIO);
            }
            catch (Exception exGeneric)
            {
                throw new FileImportException("Unexpected error reading input file. Please select another file.", exGeneric);
            }
        }

        public void LoopThroughFileInternal()
        {
            var sep = Global.OtherOptions.SelSeparator == "Comma" ? ',' : '\t';

            if (Global.CurrentMapping.firstRowIsColumnHeadings)
            {
                // The header is read in its own pass over the file. The data pass below opens the
                // file again and skips this line.
                var header = File.ReadLines(_filename).Take(1).FirstOrDefault();
                if (string.IsNullOrWhiteSpace(header))
                {
                    return;
                }

                var headerData = ReadLineAsArray(header, 1, sep);
                // The header goes through the same path as data rows, so it reaches ProcessRow as
                // row 1 and is counted in rowsRead. UpdateReadProgress subtracts it again for
                // totalFileRecords.
                ProcessLineResult(headerData);

                var columns = headerData.Columns;
                // One column usually means the wrong separator is set; for example, a comma file
                // read as tab-delimited yields the whole line as one value. Duplicates are only
                // checked when there is more than one column.
                if (columns.Length == 1)
                {
                    Global.AddWarning("Your file contains a single header. Please make sure the column separator character (tab, comma) is set correctly in the Program Options screen.");
                }
                else
                {
                    var duplicateColumns = _fileReaderSender.CheckDuplicateInHeaderRow(columns);
                    if (duplicateColumns?.Length > 0)
                    {
                        Global.AddWarning("Your file contains duplicate headers: " + string.Join(",", duplicateColumns));
                    }
                }

                var messageToDisplay = "";

                // A mismatch between the selected upload type and the type-specific headers only
                // raises a warning; the import carries on.
                if (Global.FileUploadDataType == "Emergency")
                {
                    if (columns.Any(v => !string.IsNullOrEmpty(v) && _inpatientSpecificHeaders.Contains(v.ToUpperInvariant())))
                    {
                        messageToDisplay = "Confirm your uploaded file reflects emergency department data.";
                    }
                }
                else if (Global.FileUploadDataType == "Inpatient")
                {
                    if (columns.Any(v => !string.IsNullOrEmpty(v) && _emergencySpecificHeaders.Contains(v.ToUpperInvariant())))
                    {
                        messageToDisplay = "Confirm your uploaded file reflects inpatient data.";
                    }
                }

                if (messageToDisplay != "")
                {
                    Global.AddWarning(messageToDisplay);
                    // Under automation the warning is also written to the log, the console and the
                    // session's automation log.
                    if (Global.AutomationIsRunning)
                    {
                        Logger.Log(messageToDisplay, Global);

                        Console.WriteLine(messageToDisplay);
                        AutomationList.AddToLogDictionary(Global.SessionId, "<br/>" + messageToDisplay + "<br/><br/>");
                    }
                }
            }

            // Index is zero-based over all lines, so Index + 1 is the 1-based file line number;
            // with a header, the first data line is row 2. AsParallel parses lines concurrently,
            // and AsOrdered makes the foreach receive results in file order, so rows reach
            // ProcessRow in sequence.
            var lines = File.ReadLines(_filename)
                .Select((line, index) => new { Line = line, Index = index })
                .Skip(Global.CurrentMapping.firstRowIsColumnHeadings ? 1 : 0)
                .AsParallel()
                .AsOrdered()
                .Select(line => ReadLineAsArray(line.Line, line.Index + 1, sep));

            // Cancel is checked before each line, as in the old reader, and the cancel is reported
            // as an error.
            foreach (var line in lines)
            {
                // Breaking out stops the enumeration, so lines not yet consumed are never
                // processed. FinishWithFile still runs afterwards.
                if (CancelPressed)
                {
                    Global.AddError("Cancel Reading File Process.");
                    break;
                }
                ProcessLineResult(line);
            }
        }

        private void ProcessLineResult(ReadLineAsArrayResponse response)
        {
            // Errors are reported before the row is passed on, and a row with a comma error or
            // truncation is still processed.
            if (response.CommaValueErrorColumnNumber.HasValue)
            {
                ProcessCommaValueError(response.Row, response.CommaValueErrorColumnNumber.Value);
            }

            if (response.IsTruncatedRow)
            {
                ProcessTruncatedRows(response.Row);
            }

            // A line whose values all finalize to null is counted as empty instead of processed.
            // Examples are an empty line, or " , . " with a comma separator.
            if (response.HasNonNullColumn)
            {
                _fileReaderSender.ProcessRow(response.Row, response.Columns, response.Columns.Length);
            }
            else
            {
                _fileReaderSender.emptyRowsRead++;
            }

            // Progress advances for every line, empty ones included, so rowsRead counts file lines
            // rather than processed rows.
            UpdateReadProgress(response.LineSize);
        }

        private void ProcessCommaValueError(int row, int column)
        {
            _fileReaderSender.someRowsHasCommaValue = true;
            // Only the last column holding a separator character is reported for a line, because
            // ReadLineAsArray overwrites the recorded position for each such value.
            ProcessErrorMessageDisplay($"Your data has comma(s) in your input file on line #{row} Column #{column}. The system won't accept values with comma(s) hence your file cannot be processed.");
        }

        private void ProcessTruncatedRows(int row)
        {
            _fileReaderSender.someRowsWereTruncated = true;
            _fileReaderSender.numberOfRowsTruncated++;
            ProcessErrorMessageDisplay($"Too many values on line #{row}. Skipping rest of line.");
        }

        private void ProcessErrorMessageDisplay(string message)
        {
            // Example with the budget of 25: the 25th message drops it to zero and adds the
            // closing notice once. From the 26th message on, nothing is shown.
            if (numberOfTimesToShowErrorMessage > 0)
            {
                Global.AddError(message);
                Logger.ShowError(message, Global);
                numberOfTimesToShowErrorMessage--;
                if (numberOfTimesToShowErrorMessage == 0)
                {
                    Global.AddError("Additional messages will not be displayed");
                    Logger.ShowError("Additional messages will not be displayed", Global);
                }
            }
        }

        protected virtual void UpdateReadProgress(long lineBytes)
        {
            rowsRead++;
            bytesProcessed += lineBytes;

            // The percentage is rounded up and guarded against a zero-size file. Example: 150 of
            // 1000 bytes gives 15, and 151 gives 16. Line sizes count a two-byte line end, so a file
            // with one-byte line ends would pass 100: the percentage stops there.
            percentProcessed = fileSizeInBytes > 0 ? Math.Min(100, Math.Ceiling((bytesProcessed * 100.0) / fileSizeInBytes)) : 0;

            // Example: a header plus three data lines gives rowsRead 4 and totalFileRecords 3.
            if (Global.CurrentMapping.firstRowIsColumnHeadings)
                Global.totalFileRecords = rowsRead - 1;
            else
                Global.totalFileRecords = rowsRead;
        }

        /// <summary>
        /// Splits one line on sep into at most Global.MAXCOLS values. Example with ',': "a,,b"
        /// gives Columns ["a", null, "b"] and HasNonNullColumn true, while an empty line gives one
        /// null column and counts as empty. A line with MAXCOLS values that ends in a separator is
        /// also flagged as truncated.
        /// </summary>
        private ReadLineAsArrayResponse ReadLineAsArray(string line, int row, char sep)
        {
            var isInQuotedString = false;
            var sb = new StringBuilder();
            var vals = new string[Global.MAXCOLS];
            var totalNonNullCount = 0;
            var numValsBuilt = 0;
            int? commaValueErrorColumnNumber = null;
            var isTruncatedRow = false;

            foreach (var c in line)
            {
                if (!isInQuotedString && c == sep)
                {
                    vals[numValsBuilt] = FinalizeRawValue(sb);
                    if (vals[numValsBuilt] != null)
                    {
                        totalNonNullCount++;
                        // With a tab separator, any comma inside a value triggers this. A
                        // separator can only sit inside a value when quote handling keeps it
                        // there.
                        if (vals[numValsBuilt].Contains(',') || vals[numValsBuilt].Contains(sep))
                        {
                            commaValueErrorColumnNumber = numValsBuilt;
                        }
                    }
                    numValsBuilt++; // our count of values
                    // The limit is checked right after a value is stored. Reaching it drops the
                    // rest of the line and skips the final-value step below, so vals never holds
                    // more than MAXCOLS entries.
                    if (numValsBuilt == Global.MAXCOLS)
                    {
                        isTruncatedRow = true;
                        break;
                    }
                    sb.Length = 0; // reset string builder to start fresh for next val
                }
                else if (quoteDelimitedStrings && c == '"')
                {
                    isInQuotedString = !isInQuotedString;  // toggle whether we're in a quoted string or not
                }
                else
                {
                    sb.Append(c);
                }
            }
            // Stores the text after the last separator. This step is skipped after truncation
            // because the array is full.
            if(numValsBuilt < Global.MAXCOLS)
            {
                vals[numValsBuilt] = FinalizeRawValue(sb);
                if (vals[numValsBuilt] != null)
                {
                    totalNonNullCount++;
                    if (vals[numValsBuilt].Contains(',') || vals[numValsBuilt].Contains(sep))
                    {
                        commaValueErrorColumnNumber = numValsBuilt;
                    }
                }
            }

            // Take(numValsBuilt + 1) keeps the values built plus the trailing one. After
            // truncation numValsBuilt equals MAXCOLS, and Take returns all MAXCOLS entries.
            return new ReadLineAsArrayResponse
            {
                Columns = vals.Take(numValsBuilt + 1).ToArray(),
                HasNonNullColumn = totalNonNullCount > 0,
                CommaValueErrorColumnNumber = commaValueErrorColumnNumber,
                IsTruncatedRow = isTruncatedRow,
                Row = row,
                //length of line plus carriage return, linefeed
                LineSize = line.Length + 2,
            };
        }
        /// <summary>
        /// Trims the buffered text and maps blank text, a lone '.', and the exact lowercase text
        /// "null" to null. The check is case-sensitive, so "NULL" stays a value.
        /// </summary>
        private static string FinalizeRawValue(StringBuilder sb)
        {
            var value = sb.ToString().Trim();
            var length = value.Length;
            if (length == 0 || (length == 1 && value[0] == '.')) // return null for values we deem null
                return null;
            if (length == 4 && value[0]=='n' && value[1]=='u' && value[2]=='l' && value[3]=='l')
                return null;
            return value;
        }

        /// <summary>
        /// Parses the first line as names whether or not the mapping marks it as headings. Blank
        /// names come back as null entries.
        /// </summary>
        public override string[] ReadColumnNamesFromFile()
        {
            try
            {
                var sep = Global.OtherOptions.SelSeparator == "Comma" ? ',' : '\t';

                Logger.Log("    Reading column names from the first row in the file", Global);
                var line = File.ReadLines(_filename).FirstOrDefault();
                if (line == null) throw new FileImportException("The file is empty or unreadable. Please select a different file.");

                var response = ReadLineAsArray(line, 0, sep);
                Logger.Log($"     Read {response.Columns.Length} values from first row.", Global);
                return response.Columns;
            }
            catch (FileImportException)
            {
                // An empty file's own exception passes through unchanged; any other exception is
                // wrapped.
                throw;
            }
            catch (Exception exGeneric)
            {
                throw new FileImportException("Unexpected error reading column names from input file. Please select another file.", exGeneric);
            }
        }

        public List<object> GetSampleDataFromInputFile()
        {
            try
            {
                var sep = Global.OtherOptions.SelSeparator == "Comma" ? ',' : '\t';

                // Takes the first 51 lines, including a header, and returns each parsed value
                // array as an object. Row numbers here start at 0.
                return File.ReadLines(_filename)
                    .Take(51)
                    .Select((line, row) => ReadLineAsArray(line, row, sep).Columns)
                    .ToList<object>();
            }
            catch (Exception exGeneric)
            {
                throw new FileImportException("Unexpected error reading column names from input file. Please select another file.", exGeneric);
            }
        }

        /// <summary>
        /// Per-line parse result that carries the output of the parallel parse step to the
        /// sequential processing step.
        /// </summary>
        public class ReadLineAsArrayResponse
        {
            public string[] Columns { get; set; }
            public bool HasNonNullColumn { get; set; }
            public int? CommaValueErrorColumnNumber { get; set; }
            public bool IsTruncatedRow { get; set; }
            public int Row { get; set; }
            public long LineSize { get; set; }
        }
    }
}
