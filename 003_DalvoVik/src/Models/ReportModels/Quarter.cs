/*
 * Holds a quarter with an Int32 id, a label and a nullable selection flag.
 */
using System;

namespace DalvoVik.Models.ReportModels
{
    public class Quarter
    {
        public Int32 quarterId { get; set; }
        public string quarter { get; set; }
        public bool? selected { get; set; }
    }
}
