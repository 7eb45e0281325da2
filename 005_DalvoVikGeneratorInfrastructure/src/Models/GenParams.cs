/*
 * Request record that names a module and an action and carries a version and string parameters.
 * Module and action are init-only, and every property starts empty rather than null.
 */
using System.Collections.Generic;

namespace DalvoVik.Generator.Infrastructure.Models
{
    public record GenParams
    {
        #region ** PUBLIC PROPERTIES **

        public string version { get; set; } = string.Empty;

        public string module { get; init; } = string.Empty;

        public string action { get; init; } = string.Empty;

        public IDictionary<string, string> parameters { get; set; } = new Dictionary<string, string>();

        #endregion
    }

}
