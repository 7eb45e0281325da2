/*
 * Holds a progress snapshot: the current query number, the error count so far, the total number of
 * queries and the percent processed, plus strings for the message, query list, status, task,
 * indicator and rule.
 */
namespace DalvoVik.Models.ReportModels
{
    public class MeasuresStatus
    {       
        public int CurrentQureyNumber { get; set; }
        public int CurrentNumberOfErrors { get; set; }
        public string CurrentMessage { get; set; }
        public int NumberOfQueries { get; set; }
        public string QueriesList { get; set; }
        public string Status { get; set; }                
        /// <summary>
        /// Because it is an int, it holds whole percentages only.
        /// </summary>
        public int PercentProcessed { get; set; }
        public string CurrentTask { get; set; }
        public string CurrentIndicator { get; set; }
        public string CurrentRule { get; set; }
    }
}
