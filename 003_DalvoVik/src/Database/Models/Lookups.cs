
/*
 * Generic lookup row keyed by Id: a category name, numeric and text values, a display name and an
 * owning data type.
 */
namespace DalvoVik.Database.Models
{
    public class Lookups
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int Id{ get; set; }

        public string LookupCategoryName { get; set; }

        public int LookupVal { get; set; }

        public string LookupTxtVal { get; set; }

        public string LookupDisplayName { get; set; }

        public string DataType { get; set; }
    }
}
