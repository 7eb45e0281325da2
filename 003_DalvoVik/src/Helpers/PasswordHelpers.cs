/*
 * Produces and checks salted password hashes. Hash appends the salt to the password and returns
 * the SHA-256 digest of the UTF-8 bytes as 64 hex characters. VerifyPasswordAndHash recomputes
 * that digest from the same password and salt and compares it with the stored hash, so the salt
 * must be stored and passed back with the hash.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DalvoVik.Helpers
{
	public static class PasswordHelpers
    {
        public static string GetSalt()
        {
            // Returns a random salt string built from 32 random bytes.
            return System.Web.Helpers.Crypto.GenerateSalt(32);
        }
        public static string Hash(string password, string salt)
        {
            using (SHA256 hashAlgorithm = SHA256.Create())
                return GetHash(hashAlgorithm, password + salt);
        }

        private static string GetHash(HashAlgorithm hashAlgorithm, string password)
        {
            var data = hashAlgorithm.ComputeHash(Encoding.UTF8.GetBytes(password));
            var stringBuilder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                // Two lowercase hex digits per byte, so the byte 10 becomes "0a".
                stringBuilder.Append(data[i].ToString("x2"));
            }
            return stringBuilder.ToString();
        }

        public static bool VerifyPasswordAndHash(string password, string salt, string hash)
        {
            using (SHA256 hashAlgorithm = SHA256.Create())
                return VerifyHash(hashAlgorithm, password + salt, hash);

        }

        private static bool VerifyHash(HashAlgorithm hashAlgorithm, string input, string hash)
        {
            // Hash the input.
            var hashOfInput = GetHash(hashAlgorithm, input);

            // Create a StringComparer an compare the hashes.
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;
            // The comparison ignores case, so a stored hash in uppercase hex still matches.
            return comparer.Compare(hashOfInput, hash) == 0;
        }
    }
}
