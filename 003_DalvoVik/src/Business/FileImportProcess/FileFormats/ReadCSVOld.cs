/*
 * Reads a comma- or tab-separated text file one line at a time with a StreamReader and passes each
 * parsed row to _fileReaderSender. Parsing works through shared instance state: a caller stores
 * the text in line, GetValsFromLine fills vals and numvals from it, and the caller then reads
 * those two fields. Each parse must therefore finish before the next line is loaded.
 * LoopThroughFile reads the whole file, updates progress after each line and runs the header
 * checks on row 1. ReadColumnNamesFromFile and GetSampleDataFromInputFile reuse the same parser on
 * the first lines, and every parse can lower the shared Global.MAXCOLS.
 */
using DalvoVik.Business.FileFormats;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using DalvoVik.Models;

namespace DalvoVik.Business.FileImportProcess.FileFormats
{
    public class ReadCSVOld : CFileReader
    {
        /// <summary>
        /// Set by each caller before GetValsFromLine, which reads it.
        /// </summary>
        private string line;                        // the current line from the CSV$ file
        /// <summary>
        /// Reused for every line and sized from Global.MAXCOLS at construction. GetValsFromLine
        /// only ever lowers MAXCOLS, so its indexes stay within this buffer.
        /// </summary>
        private string[] vals;                      // the values in the current line of the CSV$ file
        private int numvals;                        // the number of values in the current line
        private string _filename { get; set; }
        private SessionConfig _sessionConfig { get; set; }
        private Global Global;

        /// <summary>
        /// Budget shared by truncation and comma messages. At zero the messages stop, but the flags
        /// on _fileReaderSender keep being set.
        /// </summary>
        private int numberOfTimesToShowErrorMessage = 25;

        public ReadCSVOld(SessionConfig sessionConfig, FileReader senderscreen, string filename, Global global)
            : base(sessionConfig, senderscreen)
        {
            Global = global;
            vals = new string[Global.MAXCOLS];
            _sessionConfig = sessionConfig;
            _filename = filename;
        }


        /// <summary>
        /// Works in kilobytes with integer division once the file is at least 1024 bytes, and in
        /// bytes below that, where bytesRead is capped at the file size. Example: a 10240-byte file
        /// with 3000 bytes read gives 2 of 10 KB, so percentProcessed is 20 and bytesProcessed is
        /// 2048. A 500-byte file with 600 counted bytes caps at 500 and gives 100.
        /// </summary>
        protected virtual void UpdateReadProgress(int rowsRead, long bytesRead, long fileSizeInBytes)
        {
            var fileSizeInKb = fileSizeInBytes >= 1024 ? fileSizeInBytes / 1024 : fileSizeInBytes;
            var processingInKb = fileSizeInBytes >= 1024 ? bytesRead / 1024 : bytesRead > fileSizeInBytes ? fileSizeInBytes : bytesRead;
            percentProcessed = fileSizeInKb > 0 ? (int)((Convert.ToDecimal(processingInKb) / Convert.ToDecimal(fileSizeInKb)) * 100) : 0;

            // bytesProcessed is rebuilt from the truncated percentage, so it moves in
            // whole-percent steps rather than by line size.
            bytesProcessed = (long)(fileSizeInBytes * (percentProcessed / 100.0));

            // Subtracting 1 from rowsRead only if the first row is meant to be the header instead of data 
            if (Global.CurrentMapping.firstRowIsColumnHeadings)
                Global.totalFileRecords = rowsRead - 1;
            else
                Global.totalFileRecords = rowsRead;

        }

        /// <summary>
        /// Reads the file and loads the progress status.
        /// </summary>
        public override bool LoopThroughFile()
        {
            var sw = new Stopwatch();
            sw.Start();

            long bytesRead = 0;

            Logger.Log("    Reading Text File " + (Global.OtherOptions.SelSeparator == "Comma" ? "(CSV)" : "(tab delimited)"), Global);
            try
            {
                string[] header = null;
                using (var sr = new StreamReader(File.OpenRead(_filename)))
                {
                    // The length is taken before reading so progress has its denominator. The
                    // sender receives it in whole kilobytes.
                    fileSizeInBytes = sr.BaseStream.Length;
                    _fileReaderSender.StartProcessingFile(fileSizeInBytes / 1024);

                    Logger.Log("    File is " + fileSizeInBytes.ToString() + " characters.", Global);

                    // Cancel is checked before each line and simply ends the loop. No error is
                    // added, and the rows read so far are still judged below.
                    while (!CancelPressed && ((line = sr.ReadLine()) != null))
                    {
                        rowsRead++;
                        bytesRead += line.Length + 2;  //length of line plus carriage return, linefeed

                        // Progress is updated before the line is parsed, so it counts empty lines
                        // and the header as well.
                        UpdateReadProgress(rowsRead, bytesRead, fileSizeInBytes);

                        if (_fileReaderSender != null)
                        {
                            // A line is parsed only when a sender exists. A line whose values all
                            // finalize to null counts as empty instead of being processed.
                            if (!GetValsFromLine())
                            {
                                _fileReaderSender.emptyRowsRead++;
                            }
                            else
                            {
                                // When the file has a header, that row is passed to ProcessRow as
                                // row 1 like any data row.
                                _fileReaderSender?.ProcessRow(rowsRead, vals, numvals);
                            }
                        }
                        // Header checks run once, on the first line, after it has been parsed and
                        // processed. A single value suggests the wrong separator. Duplicates are
                        // looked for only when headings are expected, and the result is reported
                        // after the whole file is read.
                        if (rowsRead == 1)
                        {
                            if (numvals == 1)
                            {
                                Global.AddWarning("Your file contains a single header. Please make sure the column separator character (tab, comma) is set correctly in the Program Options screen.");
                            }
                            else if (Global.CurrentMapping.firstRowIsColumnHeadings)
                            {
                                header = _fileReaderSender.CheckDuplicateInHeaderRow(vals);
                            }

                            // An upload type that disagrees with the type-specific headers only
                            // raises a warning; the import continues.
                            if (Global.CurrentMapping.firstRowIsColumnHeadings)
                            {
                                string messageToDisplay = "";
                                if (Global.FileUploadDataType == "Emergency" && vals.Any(v => !string.IsNullOrEmpty(v) && _inpatientSpecificHeaders.Contains(v.ToUpperInvariant())))
                                {
                                    messageToDisplay = "Confirm your uploaded file reflects emergency department data.";
                                }
                                else if (Global.FileUploadDataType == "Inpatient" && vals.Any(v => !string.IsNullOrEmpty(v) && _emergencySpecificHeaders.Contains(v.ToUpperInvariant())))
                                {
                                    messageToDisplay = "Confirm your uploaded file reflects inpatient data.";
                                }

                                if (messageToDisplay != "")
                                {
                                    // Under automation the warning also goes to the log, the
                                    // console and the session's automation log.
                                    if (Global.AutomationIsRunning)
                                    {
                                        Global.AddWarning(messageToDisplay);
                                        Logger.Log(messageToDisplay, Global);

                                        Console.WriteLine(messageToDisplay);
                                        AutomationList.AddToLogDictionary(Global.SessionId, "<br/>" + messageToDisplay + "<br/><br/>");
                                    }
                                    Global.AddWarning(messageToDisplay);

                                }
                            }
                        }
                    }
                    sr.Close();
                }

                Logger.Log("    Read " + bytesRead.ToString() + " characters from file, total of " + rowsRead.ToString() + " rows", Global);

                if (_fileReaderSender?.emptyRowsRead > 0)
                {
                    Logger.Log("    Skipped " + _fileReaderSender?.emptyRowsRead + " empty rows.", Global);
                }

                _fileReaderSender.FinishWithFile();
                // rowsRead includes the header, so a file with only a heading line fails here. The
                // duplicate-header warning below is added only when this check passes.
                if (rowsRead == 0 || (rowsRead == 1 && Global.CurrentMapping.firstRowIsColumnHeadings))
                {
                    Global.AddError("Could not read any rows from the input file.  Please go back and select a different file.");
                    return false;
                }

                if (header?.Length > 0)
                {
                    Global.AddWarning("Your file contains duplicate headers: " + string.Join(",", header));
                }

                Console.WriteLine("Total time took to read the file: " + sw.Elapsed.TotalSeconds + " seconds.");
                return true;
            }
            catch (FileImportException exFile)
            {
                // Every failure, a FileImportException included, is wrapped in a new
                // FileImportException with a user-facing message and the original exception as its
                // inner exception.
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


        /// <summary>
        /// Names are compared after upper-casing, so matching ignores case. This set marks
        /// inpatient data and the next set marks emergency data.
        /// </summary>
        private static HashSet<string> _inpatientSpecificHeaders = new HashSet<string>(new string[] { "DRGVER", "DRG", "MDC" });
        private static HashSet<string> _emergencySpecificHeaders = new HashSet<string>(new string[] { "VISITLINK", "EDADMIT", "RESIDENT", "DIED_VISIT" });

        /// <summary>
        /// Returns an array of strings from the header
        /// </summary>
        public override string[] ReadColumnNamesFromFile()
        {
            try
            {
                Logger.Log("    Reading column names from the first row in the file", Global);
                // Only the first line is read. The parse below runs whether or not the mapping
                // treats it as headings, and it can lower Global.MAXCOLS like any other line.
                using (var sr = new StreamReader(_filename))
                {
                    line = sr.ReadLine();
                }

                if (line == null) throw new FileImportException("The file is empty or unreadable. Please select a different file.");
                GetValsFromLine();
                Logger.Log("     Read " + numvals.ToString() + " values from first row.", Global);
                return GetValsStringArray();
            }
            catch (FileImportException)
            {
                throw;
            }
            catch (Exception exGeneric)
            {
                throw new FileImportException("Unexpected error reading column names from input file. Please select another file.", exGeneric);
            }
        }

        public List<Object> GetSampleDataFromInputFile()
        {
            List<Object> lstOfData = new List<Object>();

            try
            {
                int row = 0;
                using (var sr = new StreamReader(File.OpenRead(_filename)))
                {
                    // Reads at most 50 lines, including the header line when there is one.
                    while (row < 50 && ((line = sr.ReadLine()) != null))
                    {
                        GetValsFromLine();
                        // vals is reused for every line, so the clone keeps each sample row from
                        // being overwritten by the next parse. The clone has the buffer's full
                        // length, not numvals.
                        lstOfData.Add(vals.Clone());
                        row++;
                    }
                    sr.Close();
                }
            }
            catch (Exception exGeneric)
            {
                throw new FileImportException("Unexpected error reading column names from input file. Please select another file.", exGeneric);
            }

            return lstOfData;
        }

        /// <summary>
        /// Creates a properly sized string array to copy first row from the file.
        /// Needed for Preview Data in Select Columns ui
        /// </summary>
        private string[] GetValsStringArray()
        {
            var retvals = new string[numvals];
            for (int i = 0; i < numvals; i++)
                retvals[i] = vals[i];
            return retvals;
        }


        /// <summary>
        /// Splits line on the selected separator into vals and numvals, and returns whether any
        /// value is non-null. Example with ',' and a larger MAXCOLS: "a,,b" stores "a", null and
        /// "b", sets numvals to 3, lowers Global.MAXCOLS to 3 and returns true. A blank line stores
        /// one null value and returns false.
        /// </summary>
        private bool GetValsFromLine()
        {
            var inq = false;                                  // keeps track of state while scanning through a parsed value: are we inside a quoted string?
            var sb = new StringBuilder();                     // builds the current value in the CSV$ line
            numvals = 0;                                      // the number of values in this CSV$ line
            var nonNullCount = 0;
            vals[0] = "";
            // The separator is read on every call, so a change to the option takes effect on the
            // next parsed line.
            char sep = Global.OtherOptions.SelSeparator == "Comma" ? ',' : '\t';  //selected column separator
            foreach (var c in line)                            // loop through every character of the line
            {
                if (!inq && c == sep)                       // if the character is a column seperator and not located within a quoted string, process the value inside
                {
                    if (numvals < Global.MAXCOLS)              // if the maximum has already been reached, we ignore.
                    {
                        vals[numvals] = FinalizeRawValue(sb);
                        if (vals[numvals] != null)
                        {
                            nonNullCount++;
                            if (vals[numvals].Contains(',') || vals[numvals].Contains(sep))
                            {
                                // Column numbers in these messages are 1-based.
                                ShowCommaValueError(numvals + 1);
                            }
                        }
                    }
                    numvals++;
                    // Reaching MAXCOLS separators marks the row truncated and drops the rest of
                    // the line. The final-value step below is then skipped, so numvals stays at
                    // MAXCOLS. A line whose MAXCOLS-th separator is its last character is flagged
                    // too.
                    if (numvals == Global.MAXCOLS)
                    {
                        if (_fileReaderSender != null)
                        {
                            _fileReaderSender.someRowsWereTruncated = true;
                            _fileReaderSender.numberOfRowsTruncated++;
                        }
                        if (numberOfTimesToShowErrorMessage > 0)
                        {
                            // The row number shown is rowsRead, the count kept by LoopThroughFile.
                            Global.AddWarning("Too many values on line #" + rowsRead.ToString() + ". Skipping rest of line.");
                            Logger.ShowError("Too many values on line #" + rowsRead.ToString() + ". Skipping rest of line.", Global);
                            numberOfTimesToShowErrorMessage--;
                            if (numberOfTimesToShowErrorMessage == 0)
                            {
                                Global.AddWarning("Additional messages will not be displayed");
                                Logger.ShowError("Additional messages will not be displayed", Global);
                            }
                        }
                        break;
                    }
                    sb.Length = 0;
                }
                else if (c == '"' && Global.CurrentMapping.quoteDelimitedStrings) inq = !inq;  // toggle whether we're in a quoted string or not
                else sb.Append(c);  // not a separator or quote, append the current char to the value being built
            }
            if (numvals < Global.MAXCOLS)                       // if the last char was not a separator, build the partial value and add it to list
            {
                // Because numvals + 1 never exceeds the current MAXCOLS, this only lowers the
                // limit. Example: a 3-value header sets it to 3, and a later 4-value line is cut
                // at its third separator.
                Global.MAXCOLS = numvals + 1;       // if fewer than the budgeted colums.  Should only happen once, but this is a quick operation so let it run.
                vals[numvals] = FinalizeRawValue(sb);
                if (vals[numvals] != null)
                {
                    nonNullCount++;
                    if (vals[numvals].Contains(',') || vals[numvals].Contains(sep))
                    {
                        ShowCommaValueError(numvals + 1);
                    }
                }
                numvals++;
            }
            return nonNullCount > 0;
        }

        /// <summary>
        /// Sets the comma flag on the sender, then spends one unit of the shared message budget.
        /// The error list gets the line number, and the shown error also gets the column.
        /// </summary>
        private void ShowCommaValueError(int column)
        {
            if (_fileReaderSender != null)
            {
                _fileReaderSender.someRowsHasCommaValue = true;
            }
            if (numberOfTimesToShowErrorMessage > 0)
            {
                Global.AddError($"Your data has comma(s) in your input file on line #{rowsRead}. The system won’t accept values with comma(s) hence your file cannot be processed.");
                Logger.ShowError("Your data has comma(s) in your input file on line #" + rowsRead + " Column #" + column + ". The system won’t accept values with comma(s) hence your file cannot be processed.", Global);
                numberOfTimesToShowErrorMessage--;
                if (numberOfTimesToShowErrorMessage == 0)
                {
                    Global.AddError("Additional messages will not be displayed");
                    Logger.ShowError("Additional messages will not be displayed", Global);
                }
            }
        }

        // for CSV$ processing, returns the trimmed value from the line, or null if the string is empty or has a single dot. This can be
        // overridden to change behavior (if nulls turn into dots, for example)
        private string FinalizeRawValue(StringBuilder sb)
        {
            var val = sb.ToString().Trim();
            var length = val.Length;
            if (length == 0 || (length == 1 && val[0] == '.'))
                return null;
            // The exact lowercase text "null" also maps to null. The check is case-sensitive.
            if (length == 4 && val[0]=='n' && val[1]=='u' && val[2]=='l' && val[3]=='l')
                return null;
            return val;
        }


    }
}
