// Stand-in for System.Web.Helpers.Crypto (a .NET Framework library): GenerateSalt, the one member
// PasswordHelpers calls. A base64 string of that many random bytes.
using System.Security.Cryptography;

namespace System.Web.Helpers
{
    public static class Crypto
    {
        public static string GenerateSalt(int byteLength) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(byteLength));
    }
}
