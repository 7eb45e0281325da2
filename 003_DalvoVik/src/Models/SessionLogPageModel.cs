/*
 * One page of session log HTML, its number and last-page flag.
 */
namespace DalvoVik.Models
{
    public class SessionLogPageModel
    {
        public string Html { get; set; }
        public int Page { get; set; }
        public bool IsLastPage { get; set; }
    }
}
