/*
 * Mapping-check result shapes: a per-variable report with affected row count, module lists and
 * warnings, plus the module impact and warning records it shares with MapCheckVariable.
 */
namespace DalvoVik.Models;

public class AdvancedReportVariable
{
    public string qi_variable { get; set; }
    public int affected_rows { get; set; }
    public List<string> modules { get; set; }
    public ModuleImpacts module_impacts { get; set; }
    public string error_msg { get; set; }
    public Warnings warnings { get; set; }
}

/// <summary>
/// Holds one string list per module property, five in all.
/// </summary>
public class ModuleImpacts
{
    public List<string> IQI { get; set; }
    public List<string> PQI { get; set; }
    public List<string> PDI { get; set; }
    public List<string> PSI { get; set; }
    public List<string> PQE { get; set; }
}

public class Warnings
{
    public string indicator_logic { get; set; }
    public string risk_adjustment { get; set; }
    public string no_modules_impacted { get; set; }
}
