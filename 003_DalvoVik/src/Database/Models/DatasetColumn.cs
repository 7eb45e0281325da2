/*
 * Describes one target column of a dataset: the stored part holds its type, required flag, numeric
 * and string-length limits and where it lives in the database, while the many properties marked
 * NotMapped are in-memory counters and flags that Entity Framework does not save. The constructor
 * copies an error-logging limit from global options, and the two static bounds seed the minimum
 * and maximum value trackers.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoVik.Database.Models
{
    public class DatasetColumn
    {
        #region constructor

        public DatasetColumn()
        {
            // Reads Global.options at construction, so the options must be loaded before any
            // instance is made, including instances Entity Framework creates when reading rows.
            numberOfErrorsToLog = Global.options.MaxIndividualErrorsToLog;
        }

        #endregion constructor

        #region declarations

        /// <summary>
        /// Starting values for MinValueRead and MaxValueRead; they are mutable public statics, so
        /// changing them affects every instance created afterwards.
        /// </summary>
        public static int MYMAXINT = 2000000000;
        public static int MYMININT = -999999999;

        #endregion declarations

        /// <summary>
        /// TargetColumn is the primary key, so two rows cannot share the same target column name.
        /// </summary>
        [Key]
        public string TargetColumn
        {
            get; set;
        }

        public bool IsRequired { get; set; }

        public string Description { get; set; }

        public string TargetType { get; set; }

        public bool IsRecommendedVariable { get; set; }

        public bool ExpectLeadingZero { get; set; }

        public string PairedNullCheck { get; set; }

        public string DatabaseTable { get; set; }

        public string DatabaseColumn { get; set; }

        public int MinValue { get; set; }

        public int MaxValue { get; set; }

        public int MinStringLength { get; set; }

        public int MaxStringLength { get; set; }

        public bool WarnOnDecimals { get; set; }

        public string WarningMessage { get; set; }

        public string Source { get; set; }

        public int DatabaseNumber { get; set; }

        public bool SetNullsToZero { get; set; }

        public int IntBytes { get; set; }

        public int SortOrder { get; set; }

        /// <summary>
        /// From here on, properties marked NotMapped are not table columns; their values exist only
        /// on the object in memory and start from their initializers, or zero and false where none
        /// is given, each time an instance is built.
        /// </summary>
        [NotMapped]
        public int ColumnOrder { get; set; }

        [NotMapped]
        public int ColumnNumber { get; set; }

        public string ColumnHeading { get; set; }

        [NotMapped]
        public int TruncatedDueToDatalength { get; set; } = 0;

        [NotMapped]
        public bool HasNullWarning { get; set; }

        [NotMapped]
        public bool HasMapping { get; set; }

        [NotMapped]
        public int ExcludeDueToEmptyRequiredValue { get; set; } = 0;

        [NotMapped]
        public int CountOfOnNullWarnings { get; set; }

        [NotMapped]
        public int CountOfNullWithNonNullPredecesssors { get; set; }

        [NotMapped]
        public int ExcludeDueToMapping { get; set; } = 0;

        [NotMapped]
        public int ExcludeDueToNonNumericRequiredValue { get; set; } = 0;

        [NotMapped]
        public int NullDueToNonNumericValue { get; set; } = 0;

        [NotMapped]
        public int NullDueToMapping { get; set; } = 0;

        [NotMapped]
        public int NullDueToNoMapping { get; set; } = 0;

        [NotMapped]
        public int ExcludeDueToDateFormat { get; set; } = 0;

        [NotMapped]
        public int NullDueToDateFormat { get; set; } = 0;

        [NotMapped]
        public int ExcludeDueToIntValueLessThanMin { get; set; } = 0;

        [NotMapped]
        public int ExcludeDueToIntValueGreaterThanMax { get; set; } = 0;

        /// <summary>
        /// Starts at MYMAXINT (2000000000) so that a lower value read can replace it; it keeps that
        /// value until some code sets it lower.
        /// </summary>
        [NotMapped]
        public int MinValueRead { get; set; } = MYMAXINT;

        /// <summary>
        /// Starts at MYMININT (-999999999), which is above int.MinValue, so it begins low but not
        /// at the lowest possible integer.
        /// </summary>
        [NotMapped]
        public int MaxValueRead { get; set; } = MYMININT;

        [NotMapped]
        public bool IsValidInteger { get; set; } = false;

        [NotMapped]
        public bool IsEnumType { get; set; } = false;

        [NotMapped]
        public int NullDueToIntValueGreaterThanMax { get; set; }

        [NotMapped]
        public int NullDueToIntValueLessThanMin { get; set; }

        [NotMapped]
        public int ExcludeDueToUnassignedDRGValue { get; set; }

        [NotMapped]
        public int ExclueDueToIncompatibleAgeAndMDCFlag { get; set; }=0;

        [NotMapped]
        public int StringLessThanMinLength { get; set; }

        [NotMapped]
        public int QuoteCharacterFoundInString { get; set; }

        [NotMapped]
        public bool HasUnwantedDecimalPoint { get; set; }

        [NotMapped]
        public bool FailedToMatchICD10 { get; set; }

        [NotMapped]
        public int CountOfFailedICD10 { get; set; }

        /// <summary>
        /// Non-generic table, so its keys and values are untyped objects; it is null until
        /// assigned.
        /// </summary>
        [NotMapped]
        public Hashtable Mapping { get; set; }

        /// <summary>
        /// Public field rather than a property; the constructor overwrites the zero initializer
        /// with the global limit.
        /// </summary>
        [NotMapped]
        public int numberOfErrorsToLog = 0;

        [NotMapped]
        public int NumValues { get; set; }

        [NotMapped]
        public bool IsNull { get; set; }

        [NotMapped]
        public int NullValueCount { get; set; }

        // from winqi memory cacheing not a database column
        [NotMapped]
        [System.Obsolete("carryover from winqi")]
        public int MyNum { get; set; }

        [NotMapped]
        public bool HasSomeValues { get; set; } = false;

        [NotMapped]
        public int FoundDecimalInValue { get; set; }

        [NotMapped]
        public int BothAgeAndAgedayNonzero { get; set; }

        [NotMapped]
        public int DxNum { get; set; }

        [NotMapped]
        public int PrNum { get; set; }

        [NotMapped]
        public int PrDayNum { get; set; }

        [NotMapped]
        public int DxPOANum { get; set; }

        [NotMapped]
        public int IndexOfOtherColumnToCheckOnNotNull { get; set; }

        [NotMapped]
        public bool CheckForNullWithNonNullPredecessor { get; set; }

        [NotMapped]
        public bool IsICDCode { get; set; } = false;

        [NotMapped]
        public bool MappedMdcDataDoesNotHaveMdc { get; set; } = false;
    }
}
