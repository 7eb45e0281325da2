/*
 * Exposes user-account endpoints under api/[controller] for listing users, reading and editing
 * profiles, activating and deactivating accounts, resetting passwords and adding users. Most
 * actions compare the caller's role, read from the request's claims principal, with "Admin" before
 * touching data. A refusal still comes back as 200 OK with a success flag and a message. The
 * repository, Global and the telemetry logger are fetched from the injected provider, keyed by the
 * request's session id. Exceptions caught in the write actions go to both Logger and telemetry,
 * and their message is returned to the client.
 */
using System;
using System.Collections.Generic;
using DalvoVik.Attributes;
using DalvoVik.Business;
using DalvoVik.Database.Models;
using DalvoVik.Helpers;
using DalvoVik.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace DalvoVik.Controllers
{
    [DalvoVikService]
    [Route("api/[controller]")]
    public class UserManagementService : Controller
    {
        /// <summary>
        /// Single injected dependency; every per-session object below is fetched through it.
        /// </summary>
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        /// <summary>
        /// Expression-bodied, so the session id is read again from the current Request on every
        /// access rather than cached.
        /// </summary>
        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
        /// <summary>
        /// Each of these properties calls GetOrSet anew whenever it is read, so one action may
        /// resolve the same session's object several times.
        /// </summary>
        private UsersRepository _usersRepository => _qualanixServiceProvider.GetOrSet<UsersRepository>(sessionId);
        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        private SessionConfig _sessionConfig => _qualanixServiceProvider.GetOrSet<SessionConfig>(sessionId);
        private TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<TelemetryLogger>(sessionId);

        public UserManagementService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public ActionResult GetUsersList()
        {
            var user = User.GetUserData();
            // Admins receive the full list; anyone else gets a one-element list holding only their
            // own record, looked up by user name. The role match is exact and case-sensitive.
            IEnumerable<User> usersList = user.Role == "Admin" ? _usersRepository.GetUsersList() : new List<User>(){_usersRepository.GetUser(user.UserName)};
            // Masks the password field on every returned object so the stored value is not
            // serialized into the response.
            foreach (var u in usersList)
            {
                u.Password = "xxxxxxxx";
            }

            return Ok(new { usersList });
        }



        [DalvoVikAPI(SkipRecording = true)]
        [HttpGet("[action]")]
        public ActionResult GetUsersDataForProfile()
        {
            // Looks up the caller's own record by user name, with no role check, and masks its
            // password the same way.
            var c = _usersRepository.GetUser(User.GetUserName());
            c.Password = "xxxxxx";
            return Ok(new { user = c });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult ActivateUser([FromBody] dynamic postParams)
        {
            var email = (postParams?.GetValue("email", StringComparison.OrdinalIgnoreCase) != null) ? postParams.GetValue("email", StringComparison.OrdinalIgnoreCase).Value : "";
            // The email is extracted before the role check, so a refusal can still echo it back.
            if (User.GetUserData().Role != "Admin")
            {
                return Ok(new { success = false, message = "Not Authorized", email });
            }
            try
            {
                // Lowercases the email before activation.
                _usersRepository.ActivateUser(email.ToLower());
            }
            catch (Exception e)
            {
                Logger.Log("Activiation error for email: " + email + ". Error: " + e.Message, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                return Ok(new { success = false, message = e.Message , email});
            }

            return Ok(new { success = true, email });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult DeactivateUser([FromBody] dynamic postParams)
        {
            var email = (postParams?.GetValue("email", StringComparison.OrdinalIgnoreCase) != null) ? postParams.GetValue("email", StringComparison.OrdinalIgnoreCase).Value : "";
            if (User.GetUserData().Role != "Admin")
            {
                return Ok(new { success = false, message = "Not Authorized", email });
            }
            try
            {
                // Passes the email exactly as received.
                _usersRepository.DeactivateUser(email);
            }
            catch (Exception e)
            {
                Logger.Log("Activiation error for email: " + email + ". Error: " + e.Message, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                return Ok(new { success = false, message = e.Message, email });
            }

            return Ok(new { success = true, email });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult ResetUserPassword([FromBody] dynamic postParams)
        {
            var email = (postParams?.GetValue("email", StringComparison.OrdinalIgnoreCase) != null) ? postParams.GetValue("email", StringComparison.OrdinalIgnoreCase).Value : "";
            var password = (postParams?.GetValue("password", StringComparison.OrdinalIgnoreCase) != null) ? postParams.GetValue("password", StringComparison.OrdinalIgnoreCase).Value : "";
            var userData = User.GetUserData();
            if (userData.Role != "Admin" && !string.Equals(userData.UserName, (string)email, StringComparison.OrdinalIgnoreCase))
            {
                return Ok(new { success = false, message = "Not Authorized", email });
            }

            try
            {
                // Generates a fresh salt on each reset and stores it alongside the hash, so the
                // stored hash only verifies with that salt.
                string salt = PasswordHelpers.GetSalt();
                string newPassword = PasswordHelpers.Hash(password, salt);
                _usersRepository.ResetUserPassword(email.ToLower(), newPassword, salt);
            }
            catch (Exception e)
            {
                Logger.Log("Reset Password error for email: " + email.ToLower() + ". Error: " + e.Message, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                // The error path reports the lowercased email, while the success path returns it
                // as sent.
                return Ok(new { success = false, message = e.Message, email = email.ToLower() });
            }

            return Ok(new { success = true, email });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult EditUserDataMyProfile([FromBody] dynamic postParams)
        {
            // Reads the "user" object from the body. The target record comes from the caller's own
            // user name, so the body's email never chooses which account is edited, and only first
            // and last name are copied.
            var user = (postParams["user"] != null) ? postParams["user"].ToObject<User>() : null;
            try
            {
                var dbUser = _usersRepository.GetUser(User.GetUserName());
                dbUser.FirstName = user.FirstName;
                dbUser.LastName = user.LastName;
                _usersRepository.Update(dbUser);
            }
            catch (Exception e)
            {
                Logger.Log("Update user profile error for email: " +user.Email + ". Error: " + e.Message, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                return Ok(new { success = false, message = e.Message, email = user.Email });
            }

            // Echoes the email from the request body, not from the stored record.
            return Ok(new { success = true, email = user.Email });
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult EditUserDataProfile([FromBody] dynamic postParams)
        {
            var user = (postParams["user"] != null) ? postParams["user"].ToObject<User>() : null;
            var userData = User.GetUserData();
            // Only admins may edit another account.
            if (userData.Role != "Admin")
            {
                return Ok(new { success = false, message = "Not Authorized", email = user.Email });
            }
            else
            {
                try
                {
                    // The target is found by the body's email, lowercased. Name, role and comment
                    // are overwritten, and every other field keeps its stored value.
                    var dbUser = _usersRepository.GetUser(user.Email.ToLower());
                    dbUser.FirstName = user.FirstName;
                    dbUser.LastName = user.LastName;
                    dbUser.Role = user.Role;
                    dbUser.Comment = user.Comment;
                    _usersRepository.Update(dbUser);
                }
                catch (Exception e)
                {
                    Logger.Log("Update user profile error for email: " + user.Email + ". Error: " + e.Message, Global);
                    _telemetryLogger.LogErrorTelemetry(e);
                    return Ok(new { success = false, message = e.Message, email = user.Email });
                }

                return Ok(new { success = true, email = user.Email });
            }
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult AddNewUser([FromBody] dynamic postParams)
        {
            User user = (postParams["user"] != null) ? postParams["user"].ToObject<User>() : null;
            // Refuses only when a non-admin tries to create a user whose role is "Admin", compared
            // ignoring case. Non-admins may add users with any other role.
            if (User.GetUserData().Role != "Admin" && string.Equals(user?.Role, "Admin", StringComparison.OrdinalIgnoreCase))
            {
                return Ok(new { success = false, message = "Not Authorized" });
            }
            try
            {
                // Replaces the plain password from the body with its salted hash and lowercases
                // the email before storing, so later lookups that lowercase their input find this
                // account.
                user.Salt = PasswordHelpers.GetSalt();
                user.Password  = PasswordHelpers.Hash(user.Password, user.Salt);
                user.Email = user.Email.ToLower();
                _usersRepository.AddNewUserAccount(user);
            }
            catch (Exception e)
            {
                Logger.Log("Add user profile error for email: " + user.Email + ". Error: " + e.Message, Global);
                _telemetryLogger.LogErrorTelemetry(e);
                return Ok(new { success = false, message = e.Message});
            }

            return Ok(new { success = true, email = user.Email });
        }



    }
}
