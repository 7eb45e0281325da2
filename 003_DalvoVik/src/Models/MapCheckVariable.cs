/*
 * One mapping-check entry: a QI variable, the input variable and optional column matched to it,
 * the modules it affects, warnings and a sort order.
 */
namespace DalvoVik.Models;
public class MapCheckVariable
{
    public bool is_recommended { get; set; }
    public string group { get; set; }
    public List<string> modules { get; set; }
    public ModuleImpacts module_impacts { get; set; }
    public string qi_variable { get; set; }
    public string input_variable { get; set; }
    public int? input_column { get; set; }
    public Warnings warnings { get; set; }
    public int sort_order { get; set; }
}
