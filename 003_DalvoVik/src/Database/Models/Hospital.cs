using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoVik.Database.Models
{
    /// <summary>
    /// No key attribute is declared here, so the key must be configured in the context.
    /// </summary>
    public class Hospital
    {
        //for WA DataTypes there is a HospitalId not a CoNum
        public string HospitalId { get; set; }

        //for most DataTypes there is a HospitalCo
        public int? HospitalCo { get; set; }

        /// <summary>
        /// HospitalId and HospitalCo are alternatives, and which one holds a value depends on the
        /// data type.
        /// </summary>
        public string? Name { get; set; }

        public int? NumDischarges { get; set; }

        public bool UserEdited { get; set; }

        public bool IsSelected { get; set; }
    }
}
