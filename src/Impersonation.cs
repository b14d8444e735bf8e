/*
 * Switches the calling thread to another Windows account and back. Impersonation signs the account
 * in with the native LogonUser call and impersonates its token. On Dispose it undoes the
 * impersonation and then closes the token. When advapi32 or its entry point cannot be loaded, it
 * returns LocalSignIn's result and impersonates nothing. ImpersonationContext does the same for an
 * identity the caller already holds.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Seagull.Framework.Win32.Credentials;

namespace Seagull.Integrations
{
    /// <summary>
    /// Only the interactive sign-in kind is defined, and its value goes straight to the native call
    /// as an int.
    /// </summary>
    public enum LogonType
    {
        Interactive = 2
    }

    /// <summary>
    /// Runs the current thread as another account until disposed. Where Windows sign-in is not
    /// there, the sign-in stand-in answers.
    /// </summary>
    public class Impersonation : IDisposable
    {
        private SafeTokenHandle _token;
        private WindowsImpersonationContext _context;

        /// <summary>
        /// Returns 0 when the account is signed in, else the Win32 error code.
        /// </summary>
        public int LogonUser(string domain, string userName, string password, LogonType logonType)
        {
            IntPtr token;
            try
            {
                // The native call takes the user name before the domain, the reverse of this
                // method's parameters. Provider 0 asks for the default logon provider.
                if (!ImpersonatationNativeMethods.LogonUser(userName, domain, password, (int)logonType, 0, out token))
                    return Marshal.GetLastWin32Error();
            }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // On this path no token is kept and no impersonation starts, so Dispose has
                // nothing to undo.
                return LocalSignIn.LogonUser(domain, userName, password);
            }

            _token = new SafeTokenHandle(token);
            _context = WindowsIdentity.Impersonate(_token.DangerousGetHandle());
            return 0;
        }

        public void Dispose()
        {
            // Undone before the token is closed, so the thread stops running as the account while
            // its token is still open. Nulling both fields makes a second Dispose do nothing.
            if (_context != null)
            {
                _context.Undo();
                _context = null;
            }
            if (_token != null)
            {
                _token.Dispose();
                _token = null;
            }
        }
    }

    /// <summary>
    /// Runs the current thread as the identity until disposed.
    /// </summary>
    public class ImpersonationContext : IDisposable
    {
        private WindowsImpersonationContext _context;

        public ImpersonationContext(WindowsIdentity identity)
        {
            _context = identity.Impersonate();
        }

        public void Dispose()
        {
            if (_context != null)
            {
                _context.Undo();
                _context = null;
            }
        }
    }

    internal static class ImpersonatationNativeMethods
    {
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);
    }
}
