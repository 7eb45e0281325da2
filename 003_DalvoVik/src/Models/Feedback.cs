/*
 * User feedback submission with type, text and an optional contact email.
 */
namespace DalvoVik.Models;

public class Feedback
{
   public string Type { get; set; }
   public string Description { get; set; }
   public bool ContactMe { get; set; }
   public string Email { get; set; }
}
