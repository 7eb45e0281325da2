/*
 * Holds five nullable module flags, so a caller can tell an unset module apart from one explicitly
 * set to false.
 */
namespace DalvoVik.Models.ReportModels
{
    public class MeasuresModel
    {
        public bool? IQIModuleSelected { get; set; }
        public bool? PSIModuleSelected { get; set; }
        public bool? PDIModuleSelected { get; set; }
        public bool? PQIModuleSelected { get; set; }
        public bool? PQEModuleSelected { get; set; }
    }
}
