using System;
using System.Linq;

namespace DalvoVik.Business.FileImportProcess
{
    /// <summary>
    /// Holds the counters for one import run; the counters are public fields that start at zero and
    /// are never reset here, so a fresh instance is needed per import.
    /// </summary>
    public class DataLoaderProgress
    {
        public DateTime StartTime { get; private set; }
        public void LogStart()
        {
            // Local wall-clock time, so a duration taken from it can be off across a
            // daylight-saving change.
            StartTime = DateTime.Now;
        }

        // these are counters that are used after the import is complete to provide visibility to the results of the import
        public int InputRowsParsed = 0;           // total rows read from the input file, including the header row, empty rows skipped by the Excel spreadsheet reader, and malformed rows that cause an exception to be thrown while reading
        public int InputRowsProcessed = 0;        // total rows processed after skipping the header row (if any) and any rows that can't be split into the right number of columns
        public int InputRowsAccepted = 0;         // rows that pass all validation steps; it's flagged for upload to the QI server
        public int InputRowsRejected = 0;         // rows rejected because of data validation errors or exceptions other than malformed rows
        public int OutputRowsQueued = 0;          // rows we were successful in extracting and translating from input into database formats; this could later fail to import in the background worker, so some queued rows possibly don't get saved
        public int OutputRowsSaved_Total = 0;     // rows we were successful in extracting and translating from input into database formats and successfully saved in the background worker
        /// <summary>
        /// Saved counts are split by target table; the split counters sit beside
        /// OutputRowsSaved_Total and are not summed into it here.
        /// </summary>
        public int OutputRowsSaved_Main = 0;      // rows we were successful in extracting and translating from input into database formats and successfully saved in the background worker
        public int OutputRowsSaved_Diagnoses = 0; // rows we were successful in extracting and translating from input into database formats and successfully saved in the background worker
        public int OutputRowsSaved_Procedures = 0;// rows we were successful in extracting and translating from input into database formats and successfully saved in the background worker
        public int InputRowsICD10OutOfRange = 0;      // rows with at least one ICD 10 diagnosis or procedure value outside of the valid range
        public int InputRowsWithoutRequiredFields = 0; // rows with at least one null required field (e.g., age, admit date)
        public int InputRowsWithTooManyValues = 0;     // rows that have more values than the mapping layer expects to find (to handle weird hospital CSV files)
        public int InputRowsWithTooFewValues = 0;      // rows that have fewer values than the mapping layer expects to find (to handle weird hospital CSV files)
        /// <summary>
        /// Incremented by callers; nothing in this class reads it.
        /// </summary>
        public int ExceptionCount = 0;

        // For printing progress bar status update
        public int RowsToNextLogMessage = 0;

    };
}
