/*
 * A user's name, directory name and role.
 */
namespace DalvoVik.Models
{
    public class UserData
    {
        public string UserName { get; set; }
        public string DirName { get; set; }
        public string Role { get; set; }
    }
}
