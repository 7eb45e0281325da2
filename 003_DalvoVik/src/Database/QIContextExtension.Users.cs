using DalvoVik.Database.Models;
using DalvoVik.Helpers;

namespace DalvoVik.Database
{
    /// <summary>
    /// Extends the QIContext with functionality that can't be handled with
    /// migrations, specifically to be able to run arbitrary code against the
    /// database.
    /// </summary>
    public static partial class QIContextExtension
    {
        /// <summary>
        /// Seeds the default admin user of the system
        /// </summary>
        /// <param name="context">The database</param>
        private static void SeedUsers(QIContext context)
        {
            // The salt is generated once and stored with the hash, so the same value must be used
            // for both the hash and the Salt column or login verification cannot reproduce the
            // hash.
            string salt = PasswordHelpers.GetSalt();
            string passwordHash = PasswordHelpers.Hash("admin", salt);

            var initialList = new List<User>
            {
                new User
                {
                    // Email is the primary key, so seeding again after this row exists would fail
                    // on a duplicate key.
                    Email = "systemadmin",
                    Salt = salt,
                    Password = passwordHash,
                    Role = "Admin",
                    FirstName = "Super",
                    LastName = "Admin",
                    IsActive = true,
                    IsForgotPassword = false,
                    Comment = "Default User",
                    IsPromptPwdChange = true

                }
            };

            // IsPromptPwdChange is true so the seeded admin is asked to replace the fixed initial
            // password on first login.
            context.AddRange(initialList);
            context.SaveChanges();
        }

        public static void EnsureFileDatabaseSeeded(this FileQIContext context)
        {
            //if there is nothing in the database, default file options
            //This can happen if there are issues on upgrade
            if (!context.QiOptions.Any())
            {
                // The stored value is a JSON object held as a single string under the key
                // "FileOptions"; readers must parse it, and several fields start as null rather
                // than false.
                context.AddRange(new QiOption { Name = "FileOptions", Value = "{\"FirstRowContainsNames\": true, \"ValuesAreEnclosedInQuotes\": false,  \"UseBuildInAPRDEG\": null,  \"LoadAPRDRGFromFile\": null, \"UnknownFormatOption\": true, \"UseMappingFile\": false, \"SkipMappingScreens\": false, \"MappingFilename\": \"\", \"SelectedFileTable\": null, \"ShowAPRDRGOptions\": null}" });

                context.SaveChanges();
            }
        }
    }
}
