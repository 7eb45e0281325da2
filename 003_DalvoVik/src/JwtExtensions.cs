/*
 * Extension methods read the user's name, a locality claim and a JSON-serialized UserData object
 * from the claims of a ClaimsPrincipal.
 */
using DalvoVik.Models;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Security.Claims;

namespace DalvoVik
{
    public static class JwtExtensions
    {
        public static string GetUserName(this ClaimsPrincipal claims)
        {
            return claims.Identity.Name;
        }

        public static string GetUserDir(this ClaimsPrincipal claims)
        {
            // First throws InvalidOperationException when the principal carries no locality claim,
            // so callers need a principal built with that claim.
            return claims.Claims.Where(c => c.Type == "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/locality").First().Value;
        }

        public static UserData GetUserData(this ClaimsPrincipal claims)
        {
            string userData = claims.Claims.Where(c => c.Type == "user").Select(c => c.Value).FirstOrDefault();
            // A missing or empty "user" claim yields null rather than a deserialized object.
            return string.IsNullOrEmpty(userData) ? null : JsonConvert.DeserializeObject<UserData>(userData);
        }
    }
}
