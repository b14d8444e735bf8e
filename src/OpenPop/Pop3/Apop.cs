using System;
using System.Security.Cryptography;
using System.Text;

namespace OpenPop.Pop3
{
    /// <summary>
    /// Used for creating APOP digests.
    /// </summary>
    internal static class Apop
    {
        /// <summary>
        /// This method will retrive an APOP digest from a password and a timestamp.
        /// Look at <see href="http://tools.ietf.org/html/rfc1939">RFC 1939</see> for more information about this.
        /// </summary>
        /// <param name="password">The password of the current pop account connection.</param>
        /// <param name="serverTimestamp">The timestamp gotten from the server.</param>
        /// <returns>A string representing the MD5 hash used in APOP digest.</returns>
        public static string ComputeDigest(string password, string serverTimestamp)
        {
            // Both inputs are required, but empty strings are accepted.
            if (password == null)
                throw new ArgumentNullException("password");
            if (serverTimestamp == null)
                throw new ArgumentNullException("serverTimestamp");

            // Compute the encoded digest, containing the timestamp and then the password 
            byte[] encodedHash = Encoding.ASCII.GetBytes(serverTimestamp + password);
            // The timestamp comes before the password, as APOP requires. ASCII turns non-ASCII
            // characters into '?'.
            using (MD5 alg = new MD5CryptoServiceProvider())
            {
                // Sixteen bytes become 32 lowercase hex characters. For example, 0A FF gives
                // "0A-FF" and then "0aff".
                byte[] digest = alg.ComputeHash(encodedHash);

                // Make the digest human readable looking
                return BitConverter.ToString(digest)
                    .Replace("-", "")
                    .ToLowerInvariant();
            }
        }
    }
}
