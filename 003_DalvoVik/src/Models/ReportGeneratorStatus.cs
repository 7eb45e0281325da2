/*
 * Mutable state for a report generation run: run flags and texts, the run guid, a count against a
 * base, input files, module and process lists, and the selected indicator and stratifier lists as
 * comma-joined strings.
 */
namespace DalvoVik.Models
{
  public class ReportGeneratorStatus
  {
    public bool StartRun { get; set; } = false;
    public String RunError { get; set; } = String.Empty;
    public String RunStatus { get; set; } = String.Empty;
    public String StatusReport { get; set; } = String.Empty;
    public String CurrentIndicator { get; set; } = String.Empty;
    public Guid CurrentGenerationGuid { get; set; }
    public String CurrentGeneratorLoc { get; set; } = String.Empty;
    public int GenerateCount { get; set; } = 0;
    /// <summary>
    /// Starts at 100, not zero, unlike GenerateCount.
    /// </summary>
    public int GenerateBase { get; set; } = 100;
    public Dictionary<string, string> AllInputFiles { get; set; } = new Dictionary<string, string>();
    public List<string> AllmList { get; set; } = new List<string>();
    public List<int> ProcessCount { get; set; } = new List<int>();
    public String SelectedIndicatorCommaList { get; set; } = String.Empty;
    public String SelectedStratCommaList  { get; set; } = String.Empty;
    public string TargetReport { get; set; } = String.Empty;
   
  }
}
