/*
 * Crosswalk lookup outcome: a success flag and the variables returned.
 */
namespace DalvoVik.Models.ReportModels
{

    public class Crosswalk
    {
        public bool result { get; set; }
        public IEnumerable<CrosswalkVariables> resultData { get; set; }

    }
}
