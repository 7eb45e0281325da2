
/*
 * One county lookup row keyed by the integer FipsStCo, with state and county descriptions, a
 * category, the MA_1999 and MA_2003 codes with their descriptions, and a free text UserDefined
 * value.
 */
namespace DalvoVik.Database.Models
{
    public class LookupCounty
    {
        [System.ComponentModel.DataAnnotations.Key]
        public int FipsStCo { get; set; }

        public int ModifiedFips { get; set; }

        public int FipsState { get; set; }

        public int PovCat { get; set; }

        public string StateDesc { get; set; }

        public string StateLongDesc { get; set; }

        public string CountyDesc { get; set; }

        public int MA_1999 { get; set; }

        public string MA_1999_Desc { get; set; }

        public int MA_2003 { get; set; }

        public string MA_2003_Desc { get; set; }

        public string UserDefined { get; set; }
    }
}
