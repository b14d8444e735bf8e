/*
 * Runs a command line as a child process, directly when it names a program that can be resolved,
 * otherwise through cmd.exe. Launch splits the command with ParseCommandLine and quotes the
 * program path with BuildCommandLine. It then asks the Windows session API for a token of the
 * user's active desktop session, and starts the process in that session if one is found, otherwise
 * under the given credentials or the current account. WaitProcess must follow Launch: it waits on
 * the stored handle and, for cmd.exe launches, turns a non-zero exit code into an exception.
 */
using Seagull.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Seagull.Framework.Exceptions;
using System.Linq;
using System.Threading;
using System.ServiceProcess;

using System.IO;
using Seagull.Framework.Win32;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Seagull.Integrations.Actions
{
    internal class CommandLineProcess
    {
        private StringBuilder _stdout;
        private StringBuilder _stderr;
        /// <summary>
        /// Created in the constructor with console output redirected. Its StdOutString and
        /// StdErrString back the properties below, and its ExitCode is read after the process
        /// exits.
        /// </summary>
        private UserSpecificProcess _process;
        /// <summary>
        /// Set by Launch only when the command falls back to cmd.exe. Only then does
        /// VerifyCommandShellExitCode check the exit code.
        /// </summary>
        private bool _launchedByCmdShell;
        private string _commandLine;

        /// <summary>
        /// Receives each data event of redirected output, at Info level for standard output and
        /// Error level for standard error. When null, output is not forwarded.
        /// </summary>
        private Action<ActionMessageLevel, string> _writeMessage;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(uint sessionId, out IntPtr Token);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern int WTSEnumerateSessions(
            IntPtr hServer,
            [MarshalAs(UnmanagedType.U4)] Int32 Reserved,
            [MarshalAs(UnmanagedType.U4)] Int32 Version,
            ref IntPtr ppSessionInfo,
            [MarshalAs(UnmanagedType.U4)] ref Int32 pCount);
        #region Structure
        /// <summary>
        /// Mirrors one native session entry so GetActiveSessions can read the array that
        /// WTSEnumerateSessions returns. Its marshalled size is the step between entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WTS_SESSION_INFO
        {
            public Int32 SessionID;

            [MarshalAs(UnmanagedType.LPStr)]
            public String pWinStationName;

            public WTS_CONNECTSTATE_CLASS State;
        }
        #endregion

        #region Enum
        /// <summary>
        /// Member order gives the native values starting at 0, so do not reorder.
        /// </summary>
        public enum WTS_CONNECTSTATE_CLASS
        {
            WTSActive,
            WTSConnected,
            WTSConnectQuery,
            WTSShadow,
            WTSDisconnected,
            WTSIdle,
            WTSListen,
            WTSReset,
            WTSDown,
            WTSInit
        }
        #endregion

        #region DllImport
        [DllImport("Wtsapi32.dll")]
        static extern bool WTSQuerySessionInformation(System.IntPtr hServer, int sessionId, uint wtsInfoClass, out System.IntPtr ppBuffer, out int pBytesReturned);
        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);
        #endregion

        // Properties
        #region Properties

        public string StdOutString
        {
            get
            {
                if (_process == null)
                    return String.Empty;

                return _process.StdOutString;
            }
        }

        public string StdErrString
        {
            get
            {
                if (_process == null)
                    return String.Empty;

                return _process.StdErrString;
            }
        }

        /// <summary>
        /// Set by Launch from whichever start method ran. It is null before Launch or when no
        /// process started, and then WaitProcess and VerifyCommandShellExitCode return at once.
        /// </summary>
        public WaitHandle ProcessWaitHandle { get; private set; }

        #endregion

        // Fields
        #region Fields
        private const int MaxPath = 260;

        private AutoResetEvent _outputWaitHandle = new AutoResetEvent(false);
        private AutoResetEvent _errorWaitHandle = new AutoResetEvent(false);
        #endregion

        // Constructors
        #region Constructors
        public CommandLineProcess(string commandLine, Action<ActionMessageLevel, string> writeMessage)
        {
            _stdout = new StringBuilder();
            _stderr = new StringBuilder();
            _writeMessage = writeMessage;

            _process = new UserSpecificProcess { RedirectConsoleOutput = true };

            _launchedByCmdShell = false;
            _commandLine = commandLine;
        }
        #endregion

        #region Methods



        /// <summary>
        /// When asynchronous is false, this blocks until the process exits, the token is cancelled
        /// or the timeout passes. A timeout throws TimeoutException naming the command and the
        /// limit, and cancellation throws OperationCanceledException. When asynchronous is true
        /// there is no wait here, but the cmd.exe exit-code check still runs and waits at most 300
        /// ms.
        /// </summary>
        public void WaitProcess(bool asynchronous, int executeTimeoutMilliseconds, CancellationToken cancelToken)
        {
            if (ProcessWaitHandle == null)
                return;

            // Wait for the process to exit or time out.
            if (!asynchronous)
            {
                // Build the cancellation handle
                WaitHandle[] completeHandles = new[] { ProcessWaitHandle, cancelToken.WaitHandle };

                // Wait for the handles
                if (WaitHandle.WaitAny(completeHandles, executeTimeoutMilliseconds) == WaitHandle.WaitTimeout)
                {
                    throw new System.TimeoutException(
                        String.Format(
                            Seagull.Integrations.Properties.Resources.Msg_ShellCommandAction_ProcessTimeout,
                            _commandLine, executeTimeoutMilliseconds));
                }

                // Throw if cancelled
                cancelToken.ThrowIfCancellationRequested();
            }

            VerifyCommandShellExitCode();
        }

        /// <summary>
        /// Returns true when a process was started. Example: "dir &gt; out.txt" has '&gt;' outside
        /// quotes, so ParseCommandLine returns null and the process becomes the resolved cmd.exe
        /// with arguments "/s /c dir &gt; out.txt".
        /// </summary>
        public bool Launch(bool asynchronously, ActionCredentials credentials = null, bool runAsMinimized = false)
        {
            // check if the command line is an executable file
            string[] commandTokens = ParseCommandLine(_commandLine, true);

            string executable;
            string arguments;

            if (commandTokens != null)
            {
                executable = commandTokens[0];
                // Trim drops surrounding whitespace, such as trailing spaces in the original
                // command line.
                arguments = commandTokens[1].Trim();
            }
            else
            {
                _launchedByCmdShell = true;
                executable = FindExecutable("cmd.exe");
                // /c runs the command and then exits. /s makes cmd.exe strip only the outermost
                // quotes of the rest of the line, so a quoted command keeps its inner quotes.
                arguments = string.Format("/s /c {0}", _commandLine);
            }

            


            // When execute asynchronously, don't redirect the standard input/output/error of the external process, 
            // otherwise it might be blocked after the parent process exits.
            if (!asynchronously)
            {
                _process.OnStdOutputDataReceived += OnStdOutputDataReceived;
                _process.OnStdErrorDataReceived += OnStdErrorDataReceived;
            }

            if(runAsMinimized)
                _process.WindowStyle = ProcessWindowStyle.Minimized;


            string commandLine = BuildCommandLine(executable, arguments);

            string username = credentials != null && credentials.IsValid()
                            ? credentials.FullUserName
                            : WindowsIdentity.GetCurrent().Name;

            IntPtr interactiveToken = GetUserInteractiveToken(username);


            // Order of preference: a token for the user's active desktop session, then a logon
            // with the supplied credentials, then the current account.
            if (interactiveToken != IntPtr.Zero)
                ProcessWaitHandle = _process.StartProcessOnDesktopSession(interactiveToken, commandLine);
            else if (credentials != null && credentials.IsValid())
                ProcessWaitHandle = _process.StartProcessAsUser(
                    credentials.UserName, credentials.Domain, credentials.Password.Value, commandLine);
            else
                ProcessWaitHandle = _process.StartProcess(commandLine);

            return ProcessWaitHandle != null;
        }

        /// <summary>
        /// Parse the <paramref name="commandLine"/> string into two portions: Executable, and Arguments.
        /// </summary>
        /// <returns>
        /// An array that contains two elements: Executable, and Arguments. Return <c>null</c> if the <paramref name="commandLine"/> is not an executable file.
        /// </returns>
        /// <remarks>
        /// The encoding of the <paramref name="commandLine"/> string will be checked against these command shell special characters: <c>&amp; | ( ) &gt; &lt;</c>.
        /// Any of these characters found outside of double-quotes will return the <paramref name="commandLine"/> as a command shell command.
        /// </remarks>
        public static string[] ParseCommandLine(string commandLine, bool findExecutable = true)
        {
            // Returns null, which means the command runs through cmd.exe, for blank input, for an
            // unescaped shell operator outside quotes, for a program FindExecutable cannot
            // resolve, and when any path or shell call throws.
            if (string.IsNullOrWhiteSpace(commandLine))
                return null;

            string[] split = new string[2];

            // parse the command line, handle both quoted and unquoted arguments
            int index = 0;

            // Two passes. n = 0 reads the executable up to the first whitespace outside quotes. n
            // = 1 reads the rest of the line as arguments, and there whitespace does not end the
            // word. Example: "C:\My Tools\a.exe" -x gives "C:\My Tools\a.exe" with its quotes, and
            // -x.
            for (int n = 0; n < 2; n++)
            {
                bool quoted = false;
                StringBuilder word = new StringBuilder();

                bool findExecutableFile = n == 0;

                // skip leading whitespace
                while (index < commandLine.Length && Char.IsWhiteSpace(commandLine[index]))
                    index++;

                for (; index < commandLine.Length; index++)
                {
                    // check the current character and the next character
                    char c = commandLine[index];
                    // '\0' marks the end of input and is not an operator, so a trailing caret is
                    // kept as an ordinary character.
                    char nextc = (index + 1 < commandLine.Length ? commandLine[index + 1] : '\0');

                    // append the character to the current word
                    word.Append(c);

                    // toggle quoted flag if double-quote was found
                    if (c == '"')
                    {
                        // toggle quoted flag
                        if (quoted = !quoted)
                        {
                            // go to the next character if starting a quoted argument
                            continue;
                        }
                    }

                    #region only when not in quoted argument

                    // A closing quote also reaches this block, where it is neither an operator nor
                    // whitespace. Quote characters stay in the word, and the executable's quotes
                    // are trimmed after parsing.
                    if (!quoted)
                    {
                        // A caret escapes a following operator and both characters are kept, so
                        // tool.exe a^&b keeps ^& in its arguments instead of falling back to
                        // cmd.exe.
                        if (c == '^' && "&|()><".IndexOf(nextc) >= 0)
                        {
                            // append the next character as well, regardless of what it is
                            word.Append(nextc);
                            index++;
                        }
                        else
                        {

                            if ("&|()><".IndexOf(c) >= 0)
                            {
                                // treat as a command shell command
                                return null;
                            }
                            else if (findExecutableFile && Char.IsWhiteSpace(c))
                            {
                                // chop off the last whitespace, however, keep it in the arguments
                                word.Length -= 1;
                                // Steps past the whitespace here, because break skips the for
                                // loop's own increment.
                                index++;
                                break;
                            }
                        }

                    }

                    #endregion
                }

                // On the second pass the word holds everything after the executable, so split[1]
                // may be empty but is never null.
                split[n] = word.ToString();
            }


            if (findExecutable)
            {
                split[0] = split[0].Trim('\"');

                try
                {
                    // Paths that start with '.' or '\' are made absolute against the current
                    // directory before lookup.
                    if (split[0].StartsWith(@".") || split[0].StartsWith(@"\"))
                        split[0] = Path.GetFullPath(split[0]);

                    string executable = FindExecutable(split[0]);

                    if (String.IsNullOrEmpty(executable))
                        return null;

                    string extension = Path.GetExtension(split[0]);

                    // When the resolved program's name differs from the parsed name, or its
                    // extension differs from one that was given, the parsed name is a file that
                    // its associated program opens. In that case the whole original command line
                    // becomes the arguments.
                    if ((!String.IsNullOrEmpty(extension) && (String.Compare(Path.GetExtension(executable), extension, true) != 0)) ||
                        String.Compare(Path.GetFileNameWithoutExtension(executable), Path.GetFileNameWithoutExtension(split[0]), true) != 0)
                    {
                        split[1] = commandLine;
                    }

                    split[0] = executable;
                }
                catch
                {
                    return null;
                }
            }

            return split;
        }

        /// <summary>
        /// Only cmd.exe launches are checked, and only if the process has exited within 300 ms. A
        /// non-zero exit code throws, including the standard error text when there is any.
        /// </summary>
        private void VerifyCommandShellExitCode()
        {
            if (_process == null || ProcessWaitHandle == null)
                return;

            if (_launchedByCmdShell && ProcessWaitHandle.WaitOne(300))
            {
                if (_process.ExitCode != 0)
                {
                    if (!String.IsNullOrEmpty(StdErrString))
                        throw new Exception(
                            String.Format(
                                Seagull.Integrations.Properties.Resources.Msg_ShellCommandAction_Command_Exited_Details,
                                _commandLine, _process.ExitCode, StdErrString));
                    else
                        throw new Exception(
                            String.Format(
                                Seagull.Integrations.Properties.Resources.Msg_ShellCommandAction_Command_Exited, _commandLine, _process.ExitCode));
                }
            }
        }

        private void OnStdOutputDataReceived(object sender, ConsoleOutputEventArgs dataEvent)
        {
            if (_writeMessage != null)
                _writeMessage(ActionMessageLevel.Info, dataEvent.Data);

        }

        private void OnStdErrorDataReceived(object sender, ConsoleOutputEventArgs dataEvent)
        {
            if (_writeMessage != null)
                _writeMessage(ActionMessageLevel.Error, dataEvent.Data);


        }

        /// <summary>
        /// Strips spaces and quotes from both ends of the path and quotes it again, so a path with
        /// spaces stays one token. Example: C:\My Tools\a.exe with -x gives "C:\My Tools\a.exe" -x.
        /// </summary>
        private static string BuildCommandLine(string executable, string arguments)
        {
            StringBuilder commandLine = new StringBuilder();

            string filename = executable.Trim(" \"".ToCharArray());

            commandLine.AppendFormat("\"{0}\"", filename);
            if (!String.IsNullOrEmpty(arguments))
                commandLine.AppendFormat(" {0}", arguments);

            return commandLine.ToString();
        }

        /// <summary>
        /// The shell's FindExecutable signals success with a value above 32, and smaller values are
        /// error codes that give null here. The path it finds is passed through GetLongPathName to
        /// expand short path segments.
        /// </summary>
        private static string FindExecutable(string filename)
        {

            StringBuilder outputString = new StringBuilder(MaxPath);
            var hWnd = Shell32.FindExecutable32(filename, string.Empty, outputString).ToInt64();

            if (hWnd <= 32)
                return null;

            return GetLongPathName(outputString.ToString());
        }

        /// <summary>
        /// With SHGFI_EXETYPE, a non-zero high word marks a Windows GUI program. So only a zero
        /// high word with a PE or MZ signature counts as a console program.
        /// </summary>
        private static bool IsConsoleApplication(string fileName)
        {
            Shell32.SHFILEINFO fileInfo;

            int dwReturn = Shell32.SHGetFileInfo(fileName, 0, out fileInfo, 0, 0x2000 /* SHGFI_EXETYPE */).ToInt32();

            if (Shell32.HiWord(dwReturn) != 0)
                return false;

            return (Shell32.LoWord(dwReturn) == 0x4550 /* "PE" */ ||
                Shell32.LoWord(dwReturn) == 0x5A4D /* "MZ" */);
        }

        /// <summary>
        /// Returns the input unchanged when the API fails (0), or when the long path does not fit
        /// in MaxPath characters, because the API then returns the size it needs instead.
        /// </summary>
        private static string GetLongPathName(string shortPath)
        {
            if (String.IsNullOrEmpty(shortPath))
                return String.Empty;

            StringBuilder longPath = new StringBuilder(MaxPath);

            int length = Kernel32.GetLongPathName32(shortPath, longPath, longPath.Capacity);

            if (length <= 0 || length >= longPath.Capacity)
                return shortPath;

            return longPath.ToString(0, length);
        }

        #endregion

        #region Sessions



        private static string GetUsernameBySessionId(int sessionId)
        {
            IntPtr server = IntPtr.Zero;
            IntPtr buffer;
            int strLen;

            string username = "SYSTEM";

            // The get username
            if (WTSQuerySessionInformation(server, sessionId, 5, out buffer, out strLen) && strLen > 1)
            {
                // Get the username
                username = Marshal.PtrToStringAnsi(buffer);

                // Free memory
                WTSFreeMemory(buffer);

                // Get the domain name
                if (WTSQuerySessionInformation(server, sessionId, 7, out buffer, out strLen) && strLen > 1)
                {
                    // Combine the domain and username
                    username = Marshal.PtrToStringAnsi(buffer) + @"\" + username;

                    // Free memory
                    WTSFreeMemory(buffer);
                }
            }

            // Return the username
            return username;
        }

        /// <summary>
        /// Returns the ids of sessions in the active state on the local server (handle zero). The
        /// native array is read entry by entry and freed only when enumeration succeeded; on
        /// failure the list is empty.
        /// </summary>
        private unsafe static List<int> GetActiveSessions()
        {
            IntPtr server = IntPtr.Zero;

            List<int> sessions = new List<int>();

            IntPtr sessionInfo = IntPtr.Zero;

            Int32 userSessionCount = 0;
            var enumerateSessions = WTSEnumerateSessions(server, 0/*reserved field*/, 1/*Integer is required by the API*/, ref sessionInfo, ref userSessionCount);

            int dataSize = Marshal.SizeOf(typeof(WTS_SESSION_INFO));

            Int64 current = sessionInfo.ToInt64();

            if (enumerateSessions != 0)
            {

                // extract session info from list pointed by ppSessionInfo
                for (Int64 i = 0; i < userSessionCount; i++)
                {
                    WTS_SESSION_INFO wtsSession = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                    current += dataSize;

                    if (wtsSession.State == WTS_CONNECTSTATE_CLASS.WTSActive)
                    {
                        sessions.Add(wtsSession.SessionID);
                    }
                }

                WTSFreeMemory(sessionInfo);

            }

            return sessions;
        }

        /// <summary>
        /// Returns the user token of the active session that belongs to userName. It returns zero
        /// when no session is active, when no session matches the name, when the token query fails,
        /// or when the session API library cannot be loaded. A blank name is accepted only when
        /// exactly one session is active.
        /// </summary>
        private static IntPtr GetUserInteractiveToken(string userName)
        {
            IntPtr token = IntPtr.Zero;

            // Verify the sessions. Without the Windows session API there is no session to find.
            List<int> sessions;
            try { sessions = GetActiveSessions(); } catch (DllNotFoundException) { return IntPtr.Zero; }
            if (sessions.Count < 1) return IntPtr.Zero;

            UInt32 sessionId = 0;
            if (String.IsNullOrWhiteSpace(userName))
            {
                if (sessions.Count == 1)
                    sessionId = (UInt32)sessions[0];
                else
                    return IntPtr.Zero;
            }
            else
            {
                foreach (int session in sessions)
                {
                    string activeUser = GetUsernameBySessionId(session);
                    if (activeUser.Equals(userName, StringComparison.CurrentCultureIgnoreCase))
                    {
                        sessionId = (UInt32)session;
                        break;
                    }
                }

                if (sessionId == 0)
                    return IntPtr.Zero;

            }


            // Return the user token
            if (!WTSQueryUserToken(sessionId, out token))
                return IntPtr.Zero;

            return token;
        }

        #endregion
    }
}
