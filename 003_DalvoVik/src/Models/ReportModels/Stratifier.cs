/*
 * One stratifier with an id, a label, an enable flag and a message, all in underscore-prefixed
 * properties.
 */
namespace DalvoVik.Models.ReportModels
{
    public class Stratifier
    {
        public string _stratifierID { get; set; }
        public string _label { get; set; }
        public bool _enable { get; set; }
        public string _msg { get; set; }
    }
}
