using System.ComponentModel.DataAnnotations.Schema;

namespace DalvoVik.Database.Models
{
    /// <summary>
    /// Stores the options the user has selected on the Options page. We'll create
    /// one QiOption for each of the pages options. We don't use the ConfigKeyValuesToOverride.cs
    /// which is more general for their reading/writing back to json files anyway because
    /// we know all of the config names ahead of time due to being on a page
    /// </summary>
    public class QiOption
    {
        /// <summary>
        /// Name is the key, so only one row can exist for each option name, such as "FileOptions".
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public string Name { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// These NotMapped fields are never persisted; they carry the default error logging limits
        /// of 10 per column and 150 in total.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int MaxIndividualErrorsToLog = 10;
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int MaxTotalErrorsToLog = 150;

    }
}
