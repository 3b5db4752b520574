using System.Security.Cryptography;
using System.Text;

namespace RenbeRel.Services.HashService
{
    /// <summary>
    /// Hashes the passwords the user types (pause, disable, sign out) the way the server stores
    /// them in the configuration.
    /// </summary>
    public static class HashService
    {
        /// <summary>
        /// Lowercase hex SHA-256 of the UTF-8 bytes of password + salt; the salt is the connection
        /// profile id.
        /// </summary>
        public static string HashPassword(string password, string salt)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(password + salt)));
        }
    }
}
