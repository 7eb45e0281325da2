/*
 * Holds seven string constants naming lookup categories, from sex and race to discharge
 * disposition and primary payer; each value is a spaced, capitalized label.
 */
namespace DalvoVik.Constants
{
    public class LookupConstants
    {
        public const string SexCat = "Sex";
        public const string RaceCat = "Race";
        public const string AdmissionType = "Admission Type";
        public const string AdmissionSourceCat = "Admission Source";
        public const string PointOfOriginCat = "Point of Origin";
        public const string DischargeDispostionCat = "Discharge Disposition";
        public const string PrimaryPayerCat = "Primary Payer";
    }
}
