/*
 * Links a state's full name, short name and FIPS code, all stored as strings.
 */
namespace DalvoVik.Models.ReportModels
{
    public class StateFips
    {
        public string stateFullName { get; set; }
        public string statefips { get; set; }
        public string stateShortName { get; set; }
    }
}
