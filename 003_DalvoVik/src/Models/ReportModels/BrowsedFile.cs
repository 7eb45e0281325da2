/*
 * Folder to browse with the field and direction to sort by.
 */
namespace DalvoVik.Models.ReportModels
{
    public class BrowsedFile
    {
        public string selectDir { get; set; }
        public string sortFiled { get; set; }
        public string sortType { get; set; }
    }
}
