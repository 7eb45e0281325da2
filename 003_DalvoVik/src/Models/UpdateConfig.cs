/*
 * Update bookkeeping: the current version and versions already downloaded.
 */
namespace DalvoVik.Models
{
    public class UpdateConfig
    {
        public string CurrentVersion { get; set; }
        public List<string> DownloadedVersions { get; set; }


        /// <summary>
        /// Starts DownloadedVersions empty rather than null.
        /// </summary>
        public UpdateConfig()
        {
            DownloadedVersions = new List<string>();
        }
    }
}
