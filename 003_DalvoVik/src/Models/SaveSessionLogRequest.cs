/*
 * Request naming the full file path to save the session log to.
 */
namespace DalvoVik.Models
{
    public class SaveSessionLogRequest
    {
        public string FileFullName { get; set; }
    }
}
