/*
 * Plain holder pairing a column heading with the target column name.
 */
namespace DalvoVik.Models
{
    public class AutomatchColumn
    {
       public string ColumnHeading { get; set; }
        public string TargetColumn { get; set; }
    }
}
