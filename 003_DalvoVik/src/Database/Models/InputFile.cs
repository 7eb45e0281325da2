
/*
 * Records one input file by name, data type and path, who added it and when (as a string), plus
 * flags for current and complete.
 */
namespace DalvoVik.Database.Models
{
    public class InputFile
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int Key { get; set; }

        public string Name { get; set; }

        public string DataType { get; set; }
        
        public string Path { get; set; }

        public string AddedDate { get; set; }

        public string AddedBy { get; set; }

        public bool IsCurrent { get; set; }
        public bool IsComplete { get; set; }
    }
}
