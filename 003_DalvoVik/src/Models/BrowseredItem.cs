/*
 * Describes one entry in a folder listing: name, full path, type, extension, size in bytes,
 * modification date.
 */
namespace DalvoVik.Models
{
    public class BrowseredItem
    {
        public string ItemName { get; set; }
        public string ItemFullPath { get; set; }
        public string ItemType { get; set; }
        public string ItemExtension { get; set; }
        public long FileSizeInBytes { get; set; }
        public string DateModified { get; set; }

    }
}
