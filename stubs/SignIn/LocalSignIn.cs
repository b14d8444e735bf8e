// Stand-in for Windows sign-in (LogonUser), which is not there under Mono on Linux. It can't check
// passwords: it lets the account that runs the process sign in and refuses any other.
using System;

namespace Seagull.Framework.Win32.Credentials
{
    public static class LocalSignIn
    {
        /// <summary>The Win32 error for an unknown user name or a bad password.</summary>
        public const int ErrorLogonFailure = 1326;

        /// <summary>
        /// 0 for the current account (with no domain, or this machine's name as domain), else
        /// ErrorLogonFailure.
        /// </summary>
        public static int LogonUser(string domain, string userName, string password)
        {
            bool localDomain = string.IsNullOrWhiteSpace(domain) || domain == "." ||
                               string.Equals(domain, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            return localDomain && string.Equals(userName, Environment.UserName, StringComparison.Ordinal) ? 0 : ErrorLogonFailure;
        }
    }
}
