/*
 * An HTTP API controller for sign-in and account requests. It checks credentials through the users
 * repository and answers with an HMAC-SHA256 signed JWT whose claims carry the lowercased email, a
 * directory name derived from it, the role and the serialized user data. It also handles logout,
 * the password-change prompt flag, token refresh, and new-account or new-password requests. When
 * the "EnableLogin" setting is false, it signs clients in automatically as "systemadmin". Every
 * dependency is looked up from the service provider under the session id read from the current
 * request, and the Clear calls in logout and login discard what is stored under that id.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalvoVik.Attributes;
using DalvoVik.Database.Models;
using DalvoVik.Helpers;
using DalvoVik.Models;
using DalvoVik.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;


namespace DalvoVik.Controllers
{
    [DalvoVikService]
    [Route("api/[controller]")]
    public class UserLoginService : Controller
    {
        private readonly IAHRQServiceProvider _qualanixServiceProvider;
        /// <summary>
        /// Recomputed from the current request on every access, and each property below is keyed by
        /// it, so every use resolves the dependency again rather than caching it in the controller.
        /// </summary>
        private string sessionId => HttpRequestHelper.GetDalvoVikSessionId(Request);
        private UsersRepository _usersRepository => _qualanixServiceProvider.GetOrSet<UsersRepository>(sessionId);
        private UserTelemetryStatusRepository _userTelemetryStatusRepository =>
            _qualanixServiceProvider.GetOrSet<UserTelemetryStatusRepository>(sessionId);
        private Global Global => _qualanixServiceProvider.GetOrSet<Global>(sessionId);
        private IConfiguration _configuration => _qualanixServiceProvider.GetOrSet<IConfiguration>(sessionId);
        private Business.SessionConfig _sessionConfig => _qualanixServiceProvider.GetOrSet<Business.SessionConfig>(sessionId);
        private Business.TelemetryLogger _telemetryLogger => _qualanixServiceProvider.GetOrSet<Business.TelemetryLogger>(sessionId);
        public UserLoginService(IAHRQServiceProvider qualanixServiceProvider)
        {
            _qualanixServiceProvider = qualanixServiceProvider;
        }

        
        [AllowAnonymous]
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult Login([FromBody] dynamic postParams)
        {
            // GetValue matches keys case-insensitively, so "Email" is accepted too; a missing key
            // gives an empty string, and the value is trimmed before use.
            string email = postParams.GetValue("email", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("email", StringComparison.OrdinalIgnoreCase).Value.Trim() : "";
            string password = postParams.GetValue("password", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("password", StringComparison.OrdinalIgnoreCase).Value.Trim() : "";

            // A blank email or password falls through to the same generic error as a wrong
            // password, so the reply does not reveal which check failed.
            if (!string.IsNullOrWhiteSpace(email) && !string.IsNullOrWhiteSpace(password))
            {
                bool isValidLogin = IsValidLogin(email, password, _usersRepository);
                if (isValidLogin)
                {
                    // The user is loaded only after VerifyLogin succeeds, using the same trimmed
                    // email.
                    User user = _usersRepository.GetUser(email);
                    object response = HandleLoginInternal(user, false);
                    return Ok(response);
                }
            }

            return Ok(new {error = "Invalid Username or Password!"});
        }

        public static bool IsValidLogin(string email, string password, UsersRepository usersRepository)
        {
            bool isValidLogin = usersRepository.VerifyLogin(email, password);
            return isValidLogin;
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult LogoutApiSession()
        {
            // The session is removed first, then every provider entry stored under that id is
            // dropped, so later requests with this id start from fresh instances.
            HttpRequestHelper.RemoveSession(sessionId);
            _qualanixServiceProvider.Clear(sessionId);
            return Ok();
        }
        
        
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult CheckIsResetPasswordRequired()
        {
            if (!IsLoginEnabled(_configuration))
                return Ok(false);

            // This User is the controller's ClaimsPrincipal from the request's token, not the
            // database User model.
            string email = User.GetUserName();
            var user = _usersRepository.GetUser(email);
            
            // A name with no matching user answers false instead of failing.
            return Ok(user?.IsPromptPwdChange ?? false);
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult ClearIsResetPasswordRequired()
        {
            if (!IsLoginEnabled(_configuration))
                return Ok(false);

            string email = User.GetUserName();
            _usersRepository.ClearIsPromptPwdChange(email);
            
            return Ok();
        }
        
        
        [AllowAnonymous]
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult CheckEnableAndLogin()
        {
            // With login enabled the reply is an empty OK and the client must call Login itself;
            // only when it is disabled does the code sign in as the "systemadmin" account with
            // isAutoLogin set.
            bool isLoginEnabled = IsLoginEnabled(_configuration);
            if (isLoginEnabled)
            {
                return Ok();
            }

            User user = _usersRepository.GetUser("systemadmin");
            object response = HandleLoginInternal(user, true);
            return Ok(response);
        }
        
        public static bool IsLoginEnabled(IConfiguration configuration)
        {
            // Reads the setting as a bool; if the section is absent, Get<bool> yields false, so a
            // missing setting counts as login disabled.
            bool isLoginEnabled = configuration.GetSection("EnableLogin").Get<bool>();
            return isLoginEnabled;
        }

        [AllowAnonymous]
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult IsLoginEnabled()
        {
            bool isLoginEnabled = IsLoginEnabled(_configuration);
            return Ok(isLoginEnabled);
        }
        
        private object HandleLoginInternal(User user, bool isAutoLogin)
        {
            // Inactive users get an error object, and nothing is recorded for them.
            if (user.IsActive)
            {
                // The email is lowercased for the repository updates, the token name and the user
                // data, so each uses one case.
                _usersRepository.UpdateLastLoggedIn(user.Email.ToLower());
                _userTelemetryStatusRepository.SetOptInStatusAfterLogin(user.Email.ToLower());

                UserData userData = GetUserData(user);
                var response =
                    new
                    {
                        me = "",
                        token = GetTokenFor(user.Email.ToLower(),userData),
                        isAutoLogin = isAutoLogin
                    };
                // The session's cached services are cleared only after the token is built. The
                // Global property is then resolved again through the provider, so the telemetry
                // flag lands on whatever instance the provider yields after the Clear.
                _qualanixServiceProvider.Clear(sessionId);
                Global.IsOptedInForTelemetry = _userTelemetryStatusRepository.IsTelemetrySharingEnabled(user.Email);
                return response;
            }
            // Returned inside an OK response as well, so callers must check for an "error" field
            // instead of the status code.
            return new{ error = "User "+ user.Email +" is not active"};
        }

        public static UserData GetUserData(User user)
        {
            UserData userData = new UserData()
            {
                UserName = user.Email.ToLower(),
                DirName = GetDirName(user.Email.ToLower()),
                Role = user.Role
            };
            return userData;
        }

        public static string GetDirName(string email)
        {
            return "p_"+Regex.Replace(email.ToLower(), "[^a-zA-Z0-9]", "_");
        }

        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult RefreshToken()
        {
            string userName = User.GetUserName();
            // With no name claim, the reply is an empty OK and carries no token.
            if(string.IsNullOrWhiteSpace(userName))
                return Ok();
            
            // The new token reuses the user data already held in the current principal, so it is
            // not reloaded from the repository.
            UserData userData = User.GetUserData();

            var response =
                new
                {
                    me = "",
                    token = GetTokenFor(userName,userData)
                };

            return Ok(response);
        }

        private string GetTokenFor(string userName, UserData userData)
        {
            // TryParse leaves 0 when the value is missing or not a number, and 0 is then replaced
            // by 30. For example, "abc" gives 30 minutes and "15" gives 15.
            int.TryParse(_configuration.GetSection("JWTSettings")["ExpiresInMinutes"], out int expireInMinutes);
            expireInMinutes = expireInMinutes == 0 ? 30 : expireInMinutes;
            var tokenExpireDateUTC = DateTime.UtcNow.AddMinutes(expireInMinutes);
            var tokenHandler = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler();
            var claims = GetClaims(userName, userData);

            // The shared "Secret" setting is turned into key bytes with ASCII encoding. The same
            // key signs and checks the token, so changing the secret invalidates tokens already
            // issued.
            var key = System.Text.Encoding.ASCII.GetBytes(_configuration.GetSection("JWTSettings")["Secret"]);
            // The algorithm URI is the HMAC-SHA256 signature identifier, matching the symmetric
            // key above.
            var tokenDescriptor = new SecurityTokenDescriptor()
            {
                Subject = new System.Security.Claims.ClaimsIdentity(claims),
                Expires = tokenExpireDateUTC,
                SigningCredentials =
                    new SigningCredentials(
                        new SymmetricSecurityKey(key),
                        "http://www.w3.org/2001/04/xmldsig-more#hmac-sha256")
            };

            var token = tokenHandler.CreateToken(tokenDescriptor);
            var tokenString = tokenHandler.WriteToken(token);
            return tokenString;
        }

        internal static List<System.Security.Claims.Claim> GetClaims(string userName, UserData userData)
        {
            // The first three claim types are the standard name, locality and role URIs, so the
            // name and role can be read through the usual ClaimsPrincipal lookups. The "user"
            // claim holds the whole UserData as JSON.
            var claims = new List<System.Security.Claims.Claim>()
            {
                new System.Security.Claims.Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", userName),
                new System.Security.Claims.Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/locality", userData.DirName),
                new System.Security.Claims.Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", userData.Role),
                new System.Security.Claims.Claim("user", JsonConvert.SerializeObject(userData))
            };

            return claims;
        }
        
        [AllowAnonymous]
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult CreateNewUserRequest([FromBody] dynamic postParams)
        {
            // Unlike Login, these values are not trimmed; only the email is lowercased before
            // storing.
            string email = postParams.GetValue("email", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("email", StringComparison.OrdinalIgnoreCase).Value : "";
            string firstName = postParams.GetValue("firstName", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("firstName", StringComparison.OrdinalIgnoreCase).Value : "";
            string lastName = postParams.GetValue("lastName", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("lastName", StringComparison.OrdinalIgnoreCase).Value : "";
            string comment = postParams.GetValue("comment", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("comment", StringComparison.OrdinalIgnoreCase).Value : "";
            // Email, first name and last name are required; comment may be empty.
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName))
            {
                return Ok(new { success = false, error = "Missing Required data" });
            }

            // A repository exception is logged to telemetry and to the log, and the reply is still
            // success true, so the caller cannot tell whether the account was added.
            try
            {
                _usersRepository.AddNewUserAccount(email.ToLower(), firstName, lastName, comment);
            }
            catch (Exception e)
            {
                _telemetryLogger.LogErrorTelemetry(e);
                Business.Logger.Log("CreateNewUserRequest error for email: " + email.ToLower() + ". Error: " + e.Message, Global);
            }
            return Ok(new { success = true });
        }

        [AllowAnonymous]
        [DalvoVikAPI(SkipRecording = true)]
        [HttpPost("[action]")]
        public ActionResult RequestNewPassword([FromBody] dynamic postParams)
        {
            string email = postParams.GetValue("email", StringComparison.OrdinalIgnoreCase) != null ? postParams.GetValue("email", StringComparison.OrdinalIgnoreCase).Value : "";
            // A blank email is the only case that answers success false.
            if (string.IsNullOrWhiteSpace(email))
            {
                return Ok(new { success = false, error = "Missing Required data" });
            }

            // As in CreateNewUserRequest, failures are logged and swallowed, so the reply is the
            // same whether or not the request was recorded.
            try
            {
                _usersRepository.NewPasswordRequest(email.ToLower());
            }
            catch (Exception e)
            {
                _telemetryLogger.LogErrorTelemetry(e);
                Business.Logger.Log("RequestNewPassword error for email: " + email.ToLower() + ". Error: " + e.Message, Global);
            }
            return Ok(new { success = true });
        }

    }
}
