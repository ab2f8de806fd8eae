/*
 * Derives a password hash with PBKDF2 (Rfc2898DeriveBytes) at 50000 iterations, salted with the
 * UTF-8 bytes of the user name, and returns 32 derived bytes as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Dalveza.Server.Helpers
{
    public static class Hasher
    {
        public static string HashPassword(string userName, string password)
        {
            var bytes = Encoding.UTF8.GetBytes(userName);

            if (bytes.Length < 8)
            {
                // The salt for the hash cannot be less than 8 bytes.
                var newSalt = new byte[8];
                // The remaining bytes stay zero. For example, "bob" gives a salt of its 3 bytes
                // followed by 5 zero bytes.
                Array.Copy(bytes, 0, newSalt, 0, bytes.Length);

                // Salt now has 8 bytes.
                bytes = newSalt;
            }

            var saltHasher = new Rfc2898DeriveBytes(password, bytes, 50000);

            // Base64 of 32 bytes is always 44 characters long.
            return Convert.ToBase64String(saltHasher.GetBytes(32));
        }
    }
}
