/*
 * Builds a fixed table that pairs each source column heading (KEY, HOSPID, AGE, DX1 through DX35
 * and others) with a target column name, and returns it as a JSON string. The method takes no
 * input and keeps no state, so each call creates a new list and a new string with the same
 * content.
 */
using DalvoVik.Models;
using Newtonsoft.Json;

namespace DalvoVik.Database
{
    public static partial class QIContextExtension
    {
        /// <summary>
        /// Private to the partial class, so only other members of QIContextExtension can call it.
        /// The result is plain text, not objects, so callers must deserialize it to use the pairs.
        /// </summary>
        private static string EmergencyAutomatchColumns()
        {
            // Entries are written in a fixed order, and the JSON array keeps that order. Headings
            // are case-sensitive text as given, for example "DaysToEvent" and "VisitLink" are
            // mixed case while most are upper case. Some entries map a heading to itself (EDADMIT,
            // DIED, HCUP_ED). DX1 maps to "Principal Diagnosis", while DX2 to DX35 follow the
            // pattern "Diagnosis Code n", so a new DX36 entry would follow that pattern. Only
            // ColumnHeading and TargetColumn are set, and any other AutomatchColumn members keep
            // their default values.
            var automatchColumns = new System.Collections.Generic.List<AutomatchColumn>
            {
                new() { ColumnHeading = "KEY", TargetColumn = "Key" },
                new() { ColumnHeading = "HOSPID", TargetColumn = "Hospital ID" },
                new() { ColumnHeading = "AGE", TargetColumn = "Age" },
                new() { ColumnHeading = "AGEMONTH", TargetColumn = "Age in Months" },
                new() { ColumnHeading = "DaysToEvent", TargetColumn = "Days To Event" },
                new() { ColumnHeading = "DIED_VISIT", TargetColumn = "Died in Visit" },
                new() { ColumnHeading = "EDADMIT", TargetColumn = "EDADMIT" },
                new() { ColumnHeading = "FEMALE", TargetColumn = "Female" },
                new() { ColumnHeading = "HOSPST", TargetColumn = "Hospital State" },
                new() { ColumnHeading = "PSTCO2", TargetColumn = "Patient State/County Code" },
new() { ColumnHeading = "RESIDENT", TargetColumn = "Resident" },
new() { ColumnHeading = "VisitLink", TargetColumn = "Visit Link" },
new() { ColumnHeading = "YEAR", TargetColumn = "Discharge Year" },
new() { ColumnHeading = "DQTR", TargetColumn = "Discharge Quarter" },
new() { ColumnHeading = "LOS", TargetColumn = "Length of Stay" },
new() { ColumnHeading = "DX1", TargetColumn = "Principal Diagnosis" },
new() { ColumnHeading = "DX2", TargetColumn = "Diagnosis Code 2" },
new() { ColumnHeading = "DX3", TargetColumn = "Diagnosis Code 3" },
new() { ColumnHeading = "DX4", TargetColumn = "Diagnosis Code 4" },
new() { ColumnHeading = "DX5", TargetColumn = "Diagnosis Code 5" },
new() { ColumnHeading = "DX6", TargetColumn = "Diagnosis Code 6" },
new() { ColumnHeading = "DX7", TargetColumn = "Diagnosis Code 7" },
new() { ColumnHeading = "DX8", TargetColumn = "Diagnosis Code 8" },
new() { ColumnHeading = "DX9", TargetColumn = "Diagnosis Code 9" },
new() { ColumnHeading = "DX10", TargetColumn = "Diagnosis Code 10" },
new() { ColumnHeading = "DX11", TargetColumn = "Diagnosis Code 11" },
new() { ColumnHeading = "DX12", TargetColumn = "Diagnosis Code 12" },
new() { ColumnHeading = "DX13", TargetColumn = "Diagnosis Code 13" },
new() { ColumnHeading = "DX14", TargetColumn = "Diagnosis Code 14" },
new() { ColumnHeading = "DX15", TargetColumn = "Diagnosis Code 15" },
new() { ColumnHeading = "DX16", TargetColumn = "Diagnosis Code 16" },
new() { ColumnHeading = "DX17", TargetColumn = "Diagnosis Code 17" },
new() { ColumnHeading = "DX18", TargetColumn = "Diagnosis Code 18" },
new() { ColumnHeading = "DX19", TargetColumn = "Diagnosis Code 19" },
new() { ColumnHeading = "DX20", TargetColumn = "Diagnosis Code 20" },
new() { ColumnHeading = "DX21", TargetColumn = "Diagnosis Code 21" },
new() { ColumnHeading = "DX22", TargetColumn = "Diagnosis Code 22" },
new() { ColumnHeading = "DX23", TargetColumn = "Diagnosis Code 23" },
new() { ColumnHeading = "DX24", TargetColumn = "Diagnosis Code 24" },
new() { ColumnHeading = "DX25", TargetColumn = "Diagnosis Code 25" },
new() { ColumnHeading = "DX26", TargetColumn = "Diagnosis Code 26" },
new() { ColumnHeading = "DX27", TargetColumn = "Diagnosis Code 27" },
new() { ColumnHeading = "DX28", TargetColumn = "Diagnosis Code 28" },
new() { ColumnHeading = "DX29", TargetColumn = "Diagnosis Code 29" },
new() { ColumnHeading = "DX30", TargetColumn = "Diagnosis Code 30" },
new() { ColumnHeading = "DX31", TargetColumn = "Diagnosis Code 31" },
new() { ColumnHeading = "DX32", TargetColumn = "Diagnosis Code 32" },
new() { ColumnHeading = "DX33", TargetColumn = "Diagnosis Code 33" },
new() { ColumnHeading = "DX34", TargetColumn = "Diagnosis Code 34" },
new() { ColumnHeading = "DX35", TargetColumn = "Diagnosis Code 35" },
new() { ColumnHeading = "DIED", TargetColumn = "DIED" },
new() { ColumnHeading = "HCUP_ED", TargetColumn = "HCUP_ED" }
            };

            // Newtonsoft.Json serializes the list as a JSON array, one object per entry, in list
            // order. It is called with no settings, so the shape of each object depends on how
            // AutomatchColumn declares its members.
            return JsonConvert.SerializeObject(automatchColumns);
        }
    }
}
