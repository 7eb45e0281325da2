/*
 * Manages user accounts in the main store, found by exact email match: creation, full update,
 * login checks, activation, password reset and per-user option strings. Most write methods look
 * the user up first and throw a plain Exception when the email is unexpectedly present or absent.
 * The option setters instead skip unknown emails silently. Login considers only active users and
 * checks the plain-text password against the stored salt and hash through PasswordHelpers. All
 * methods share one context opened in the constructor, and each change is saved at once.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using DalvoVik.Database;
using DalvoVik.Database.Models;
using DalvoVik.Helpers;
using Microsoft.EntityFrameworkCore;

namespace DalvoVik.Repositories
{
    public class UsersRepository
    {
        private readonly QIContext _context;

        public UsersRepository()
        {
            var options = new DbContextOptionsBuilder<QIContext>()
                .UseSqlite(Global.ConnectionString)
                .Options;
            _context = new QIContext(options);
        }

        /// <summary>
        /// Exact email match; null when absent.
        /// </summary>
        private User GetByEmail(string email)
        {
            return _context.Users.FirstOrDefault(x => x.Email == email);
        }

        /// <summary>
        /// Throws when the email is already stored, so at this level email acts as a unique key.
        /// </summary>
        public void Add(User user)
        {
            var u = GetByEmail(user.Email);
            if (u != null)
            {
                throw new Exception("User: " + user.Email + " already exists");
            }

            _context.Users.Add(user);
            _context.SaveChanges();
        }

        /// <summary>
        /// The full replacement overwrites every stored field with the passed object's values,
        /// including any left unset.
        /// </summary>
        public void Update(User user)
        {
            var u = GetByEmail(user.Email);
            
            if (u == null)
            {
                throw new Exception("User: " + user.Email + " does not exist");
            }
            
            // The lookup left the stored copy tracked; if user has the same key, Update would find
            // two instances of one key tracked and throw, so that copy is detached first.
            _context.Entry(u).State = EntityState.Detached;
            _context.Users.Update(user);
            _context.SaveChanges();

        }

        /// <summary>
        /// Same check and insert as Add, differing only in the message text.
        /// </summary>
        public void AddNewUserAccount(User user)
        {
            var u = GetByEmail(user.Email);
            if (u != null)
            {
                throw new Exception("User: " + user.Email + " alerady exists");
            }

            _context.Users.Add(user);
            _context.SaveChanges();
        }

        /// <summary>
        /// Builds an inactive account with no password, Role "User" and IsForgotPassword set;
        /// VerifyLogin rejects it until ActivateUser runs and ResetUserPassword stores a hash.
        /// Existence is checked here and again inside Add.
        /// </summary>
        public void AddNewUserAccount(string email, string firstName, string lastName, string comment)
        {
            var u = GetByEmail(email);
            if (u != null)
            {
                throw new Exception("User: " + email + " alerady exists");
            }

            var newUser = new User
            {
                Email = email,
                FirstName = firstName,
                LastName = lastName,
                Comment = comment,
                IsForgotPassword = true,
                Role = "User",
                IsActive = false,
                Password = null
            };

            Add(newUser);
        }


        /// <summary>
        /// False for an unknown or inactive email; otherwise the answer comes from PasswordHelpers
        /// using the stored Salt and Password hash.
        /// </summary>
        public bool VerifyLogin(string email, string textPassword)
        {
            var user = _context.Users.FirstOrDefault(x => x.Email == email && x.IsActive == true);
            if (user == null) return false;

            var passwordHash = user.Password;
            var passwordSalt = user.Salt;

            var isVerified = PasswordHelpers.VerifyPasswordAndHash(textPassword, passwordSalt, passwordHash);

            return isVerified;
        }

        /// <summary>
        /// First throws InvalidOperationException for an unknown email, unlike the GetByEmail-based
        /// methods, which throw their own message.
        /// </summary>
        public void UpdateLastLoggedIn(string email)
        {
            var user = _context.Users.First(x => x.Email == email);
            user.LastLoggedIn = DateTimeOffset.Now;
            _context.SaveChanges();
        }

        /// <summary>
        /// Only raises the flag; the stored password and salt are left as they are.
        /// </summary>
        public void NewPasswordRequest(string email)
        {
            var user = GetByEmail(email);
            if (user == null)
            {
                throw new Exception("User: " + email + " is not registered");
            }

            user.IsForgotPassword = true;
            _context.SaveChanges();
        }

        public IEnumerable<User> GetUsersList()
        {
            // Every account except the row whose Email is "systemadmin".
            var results = _context.Users.Where(x => x.Email != "systemadmin").ToList();
            return results;
        }

        public bool ActivateUser(string email)
        {
            var user = GetByEmail(email);
            if (user == null)
            {
                throw new Exception("User: " + email + " is not registered");
            }

            user.IsActive = true;
            _context.SaveChanges();

            return true;
        }

        public bool DeactivateUser(string email)
        {
            var user = GetByEmail(email);
            if (user == null)
            {
                throw new Exception("User: " + email + " is not registered");
            }

            user.IsActive = false;
            _context.SaveChanges();

            return true;
        }

        /// <summary>
        /// Stores the hash and salt exactly as given, and clears both the forgot-password and
        /// prompt-change flags.
        /// </summary>
        public bool ResetUserPassword(string email, string hashedPassword, string salt)
        {
            var user = GetByEmail(email);
            if (user == null)
            {
                throw new Exception("User: " + email + " is not registered");
            }

            user.Password = hashedPassword;
            user.Salt = salt;
            user.IsForgotPassword = false;
            user.IsPromptPwdChange = false;
            _context.SaveChanges();

            return true;
        }

        public void ClearIsPromptPwdChange(string email)
        {
            var user = GetByEmail(email);
            if (user == null)
            {
                throw new Exception("User: " + email + " is not registered");
            }

            user.IsPromptPwdChange = false;
            _context.SaveChanges();
        }

        public User GetUser(string email)
        {
            var user = _context.Users.FirstOrDefault(x => x.Email == email);
            return user;
        }

        /// <summary>
        /// Null when the user is unknown or has no stored options.
        /// </summary>
        public string GetUserLoggingOptions(string email)
        {
            var loggingOptions = _context.Users.FirstOrDefault(x => x.Email == email)?.LoggingOptions;
            return loggingOptions;
        }

        public string GetUserOtherOptions(string email)
        {
            var otherOptions = _context.Users.FirstOrDefault(x => x.Email == email)?.OtherOptions;
            return otherOptions;
        }

        /// <summary>
        /// Does nothing for an unknown email.
        /// </summary>
        public void UpdateUserLoggingOptions(string email, string option)
        {
            var user = GetByEmail(email);
            if (user != null)
            {
                user.LoggingOptions = option;
                _context.SaveChanges();
            }
        }

        /// <summary>
        /// Does nothing for an unknown email.
        /// </summary>
        public void UpdateUserOtherOptions(string email, string option)
        {
            var user = GetByEmail(email);
            if (user != null)
            {
                user.OtherOptions = option;
                _context.SaveChanges();
            }
        }
    }
}
