// Stand-in for Seagull.Framework.Win32.UserSpecificProcess (outside code): starts a Windows-style
// command line on System.Diagnostics.Process and gathers its output. Starting a process as another
// user or on a user's desktop session is the Windows sign-in host, which is not here: those calls
// refuse by returning null, as a failed start does.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace Seagull.Framework.Win32
{
    public class ConsoleOutputEventArgs : EventArgs
    {
        public ConsoleOutputEventArgs(string data)
        {
            Data = data;
        }

        public string Data { get; private set; }
    }

    public class UserSpecificProcess
    {
        private readonly StringBuilder _stdOut = new StringBuilder();
        private readonly StringBuilder _stdErr = new StringBuilder();

        public bool RedirectConsoleOutput { get; set; }

        // There is no window to show here, so the style is kept and not used.
        public ProcessWindowStyle WindowStyle { get; set; }

        public event EventHandler<ConsoleOutputEventArgs> OnStdOutputDataReceived;
        public event EventHandler<ConsoleOutputEventArgs> OnStdErrorDataReceived;

        public string StdOutString { get { lock (_stdOut) return _stdOut.ToString(); } }

        public string StdErrString { get { lock (_stdErr) return _stdErr.ToString(); } }

        public int ExitCode { get; private set; }

        public WaitHandle StartProcessOnDesktopSession(IntPtr userToken, string commandLine)
        {
            return null;
        }

        public WaitHandle StartProcessAsUser(string user, string domain, string password, string commandLine)
        {
            return null;
        }

        /// <summary>
        /// Starts <c>"exe" args</c>. The handle is signalled once the process has exited and all its
        /// output has been read.
        /// </summary>
        public WaitHandle StartProcess(string commandLine)
        {
            string fileName, arguments;
            SplitProgram(commandLine ?? string.Empty, out fileName, out arguments);

            // Windows programs split their own arguments; they are split the same way here and
            // quoted again for Mono, which parses Arguments like a POSIX shell.
            var quoted = new StringBuilder();
            foreach (string argument in SplitArguments(arguments))
                quoted.Append(quoted.Length == 0 ? "" : " ").Append('"').Append(argument.Replace("\\", "\\\\").Replace("\"", "\\\"")).Append('"');

            var process = new Process
            {
                StartInfo = new ProcessStartInfo(fileName, quoted.ToString())
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = RedirectConsoleOutput,
                    RedirectStandardError = RedirectConsoleOutput,
                }
            };
            process.OutputDataReceived += (s, e) => Received(e.Data, _stdOut, OnStdOutputDataReceived);
            process.ErrorDataReceived += (s, e) => Received(e.Data, _stdErr, OnStdErrorDataReceived);

            try
            {
                process.Start();
            }
            catch (Exception)
            {
                return null;
            }

            if (RedirectConsoleOutput)
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }

            var exited = new ManualResetEvent(false);
            new Thread(() =>
            {
                // WaitForExit() without a timeout also waits for the end of the redirected output.
                process.WaitForExit();
                ExitCode = process.ExitCode;
                process.Dispose();
                exited.Set();
            }) { IsBackground = true }.Start();

            return exited;
        }

        private void Received(string line, StringBuilder text, EventHandler<ConsoleOutputEventArgs> handler)
        {
            if (line == null)
                return;

            lock (text) text.AppendLine(line);

            if (handler != null)
                handler(this, new ConsoleOutputEventArgs(line));
        }

        private static void SplitProgram(string commandLine, out string fileName, out string arguments)
        {
            commandLine = commandLine.TrimStart();
            int end = commandLine.StartsWith("\"") ? commandLine.IndexOf('"', 1) : commandLine.IndexOfAny(new[] { ' ', '\t' });
            if (end < 0)
                end = commandLine.Length;

            fileName = commandLine.Substring(0, end).Trim('"');
            arguments = end < commandLine.Length ? commandLine.Substring(end + 1) : string.Empty;
        }

        /// <summary>
        /// Splits arguments as a Windows program does: white space separates outside double quotes,
        /// 2n backslashes before a quote give n backslashes, 2n+1 give n and a literal quote.
        /// </summary>
        private static List<string> SplitArguments(string arguments)
        {
            var result = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, inWord = false;

            for (int i = 0; i < arguments.Length; i++)
            {
                char c = arguments[i];
                if (c == '\\')
                {
                    int count = 0;
                    while (i < arguments.Length && arguments[i] == '\\') { count++; i++; }

                    if (i < arguments.Length && arguments[i] == '"')
                    {
                        word.Append('\\', count / 2);
                        if (count % 2 == 1)
                            word.Append('"');
                        else
                            quoted = !quoted;
                    }
                    else
                    {
                        word.Append('\\', count);
                        i--;
                    }
                    inWord = true;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                    inWord = true;
                }
                else if (!quoted && char.IsWhiteSpace(c))
                {
                    if (inWord)
                        result.Add(word.ToString());
                    word.Length = 0;
                    inWord = false;
                }
                else
                {
                    word.Append(c);
                    inWord = true;
                }
            }

            if (inWord)
                result.Add(word.ToString());

            return result;
        }
    }
}
