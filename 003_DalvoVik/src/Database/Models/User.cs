
namespace DalvoVik.Database.Models
{
    public class User
    {
        /// <summary>
        /// Email is the login key; the seeded admin uses "systemadmin", which is not an email
        /// address.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public string Email { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Salt { get; set; }

        /// <summary>
        /// Password holds a hash that can only be checked together with the Salt stored in the same
        /// row.
        /// </summary>
        public string Password { get; set; }

        public string Comment { get; set; }

        public string Role { get; set; }

        public DateTimeOffset? LastLoggedIn { get; set; }

        public bool IsForgotPassword { get; set; }

        public bool IsActive { get; set; }

        public string LoggingOptions { get; set; }

        public string OtherOptions { get; set; }

        /// <summary>
        /// If the admin has set the password for the user, then we'll want to prompt the
        /// user to change it on first login. This is 'true' when an admin sets the password
        /// instead of the user setting their own
        /// </summary>
        public bool IsPromptPwdChange { get; set; }
    }
}
