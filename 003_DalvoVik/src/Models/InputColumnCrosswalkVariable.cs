/*
 * Pairs an input column's name with its index position.
 */
namespace DalvoVik.Models
{
    public class InputColumnCrosswalkVariable
    {
        public string ColumnName { get; set; }
        public int ColumnIndex { get; set; }
    }
}
