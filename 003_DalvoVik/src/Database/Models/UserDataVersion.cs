
namespace DalvoVik.Database.Models
{
    public class UserDataVersion
    {
        /// <summary>
        /// Key, this is the Email of the user
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public string UserName { get; set; }

        /// <summary>
        /// Comes from the version.txt embedded resource
        /// We compare this to the uploaded version to determine
        /// the lookup and reference data.
        /// 
        /// We also write the uploaded version to this column so
        /// that we can compare more easily in the future refreshes
        /// to warn the user of data mismatches
        /// </summary>
        public string InstalledVersion { get; set; }

        /// <summary>
        /// The data type of the user's last upload is kept next to the installed version so it can
        /// be compared on later refreshes.
        /// </summary>
        public string LastUploadedFileDataType { get; set; }
    }
}
