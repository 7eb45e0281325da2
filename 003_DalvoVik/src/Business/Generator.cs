
/*
 * Shared enumerations for file types, log kinds, record selection, targets, mapping modes, warning
 * scopes, export kinds and generator outcomes.
 */
namespace DalvoVik.Business
{
    /// <summary>
    /// CSV is an alias with the same value as CommaSeparatedText.
    /// </summary>
    public enum FileType { CommaSeparatedText, MSAccess, Excel, Error, Missing, CSV = CommaSeparatedText };
    public enum LogType { Normal, Error, Warning, MessageBox };
    public enum RecordSelect { Numerator, Denominator };
    public enum Target { Area, Provider, Patient};
    public enum MappingType { ByName, ByPosition};
    public enum WarningLevelsToDisplay { RowWarnings, FileWarnings, AllWarnings };
    public enum ExportType { RawDataReport = 1, PatientReport = 2, ProviderReport = 3, AreaReport = 4, CompositeReport = 5, AdvanceCompositeReport=6, CompositeAll = 7, CompositeIndividual = 8 };

    /// <summary>
    /// Numbering starts at 1, so Cancelled is 2 and Failure 3.
    /// </summary>
    public enum GeneratorStatus { Complete = 1, Cancelled, Failure };

}
