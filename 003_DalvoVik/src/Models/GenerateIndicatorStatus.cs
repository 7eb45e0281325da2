/*
 * Mutable progress state for an indicator generation run, tracking separate counters for
 * generation, comorbidity, summary and sorting steps, plus the run's guid, output paths and module
 * list.
 */
namespace DalvoVik.Models
{
  public class GenerateIndicatorStatus
  {
    public string ActionParam { get; set; } = String.Empty;
    public bool StartGenerator { get; set; } = false;
    public int Percent { get; set; } = 0;
    public int ComorbidityPercent { get; set; } = 0;
    public int ComorbidityTotal { get; set; } = 0;
    public int ComorbidityCurrent { get; set; } = 0;
    public int ComorbidityModuleNo { get; set; } = 0;
    public int GenerateTotal { get; set; } = 0;
    public int CurrentModuleCount { get; set; } = 0;
    public int GenerateModuleNo { get; set; } = 0;
    public int GenerateCurrent { get; set; } = 0;
    public string GenerateError { get; set; } = String.Empty;
    /// <summary>
    /// A public field rather than a property, so System.Text.Json skips it by default while
    /// Newtonsoft serializes it.
    /// </summary>
    public bool IsGeneratorComplete = false;
    public int SummaryPercent { get; set; } = 0;
    public int SummaryProcess { get; set; } = 0;
    public bool IsComorbidityComplete { get; set; } = false;
    /// <summary>
    /// Status starts as "Processing" and both lists start empty, so a fresh instance has no null
    /// strings or lists.
    /// </summary>
    public string Status { get; set; } = "Processing";
    public Guid CurrentGenerationGuid { get; set; }
    public List<string> OutputFilePath { get; set; } = new List<string>();
    public List<string> ModuleList { get; set; } = new List<string>();
    public int SortingStatusCurrent { get; set; } = 0;
  }
}
