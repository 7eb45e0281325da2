/*
 * Describes one listed folder: its name, own and parent paths, two item arrays, and an exception
 * message.
 */
namespace DalvoVik.Models
{
    public class BrowseredFolder
    {
        public string curDirName { get; set; }
        public string curFullPath { get; set; }
        public string parentFullPath { get; set; }
        public BrowseredItem[] Items { get; set; }
        public BrowseredItem[] SpecialItems { get; set; }
        public string exceptionError { get; set; }


    }
}
