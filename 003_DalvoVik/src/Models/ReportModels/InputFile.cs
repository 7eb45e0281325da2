/*
 * Holds two file-name strings, a flag that enables the next button, a warning message, and a list
 * of string arrays from earlier uploads for comparison.
 */
using System.Collections.Generic;

namespace DalvoVik.Models.ReportModels
{
    public class InputFile
    {
        public string inputFileName { get; set; }
        public string fileName { get; set; }
        public bool nextBtnEnable { get; set; }
        public string warningMsg { get; set; }
        public List<string[]> previousUploadsForCompare { get; set; }
    }
}
