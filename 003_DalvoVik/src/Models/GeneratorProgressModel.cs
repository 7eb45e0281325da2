/*
 * Generator progress reported to callers, with a main task and indicator, a second progress track
 * counted in steps, query and error counts, and output file paths, on top of QIBase's result code
 * and message.
 */
namespace DalvoVik.Models
{
    public class GeneratorProgressModel : QIBase
    {
        public string Status { get; set; }
        public string CurrentTask { get; set; }
        public string CurrentIndicator { get; set; }
        public string CurrentRule { get; set; }
        public int Progress2NumberOfSteps { get; set; }
        public int Progress2CurrentStep { get; set; }
        /// <summary>
        /// Stored independently of Progress2CurrentStep and Progress2NumberOfSteps; nothing here
        /// derives one from the others.
        /// </summary>
        public int Progress2Percent { get; set; }       
        public int CurrentSubTaskNumber { get; set; }
        public int NumberOfQueries { get; set; }
        public int CurrentQueryNumber { get; set; }
        public int CurrentNumberOfErrors { get; set; }
        public string CurrentMessage { get; set; }
        public string QueriesList { get; set; }
        public int PercentProcessed { get; set; }
        public bool HasError { get; set; }
        public string ErrorMsg { get; set; }
        /// <summary>
        /// No initializer, so this list is null until a caller assigns it.
        /// </summary>
        public List<string> Outputfilepath { get; set; }
        public string CurrentProviderIndicatorsRow { get; set; }
        public string Progress2Message { get; set; }
        public bool IsSortExecuting { get; set; }
        public bool IsDataRequiredPreprocessing { get; set; }
    }
}
