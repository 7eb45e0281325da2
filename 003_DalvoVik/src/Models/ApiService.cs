/*
 * Plain holder pairing a request URL string with its JSON parameters object.
 */
using Newtonsoft.Json.Linq;

namespace DalvoVik.Models
{
    public class ApiService
    {
        public string apiurl { get; set; }
        public JObject apiparam { get; set; }
    }
}
