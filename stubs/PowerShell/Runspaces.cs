// Stand-in for the part of System.Management.Automation (Windows PowerShell's hosting API) that
// PowerShellCommandAction calls, which cannot run under Mono. A pipeline hands its script to real
// PowerShell (the `pwsh` dotnet tool on PATH): stdout lines become output records, stderr lines
// error records, and a non-zero exit code fails the pipeline with the error text as its Reason.
// Every record is delivered before the final state event.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;

namespace System.Management.Automation
{
    public class PSObject
    {
        private readonly object _baseObject;

        public PSObject(object obj)
        {
            _baseObject = obj;
        }

        public override string ToString()
        {
            return Convert.ToString(_baseObject);
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum PipelineState
    {
        NotStarted,
        Running,
        Stopping,
        Stopped,
        Completed,
        Failed,
        Disconnected
    }

    public sealed class PipelineStateInfo
    {
        internal PipelineStateInfo(PipelineState state, Exception reason)
        {
            State = state;
            Reason = reason;
        }

        public PipelineState State { get; private set; }

        public Exception Reason { get; private set; }
    }

    public sealed class PipelineStateEventArgs : EventArgs
    {
        internal PipelineStateEventArgs(PipelineStateInfo info)
        {
            PipelineStateInfo = info;
        }

        public PipelineStateInfo PipelineStateInfo { get; private set; }
    }

    public class PipelineReader<T>
    {
        private readonly List<T> _buffer = new List<T>();

        public event EventHandler DataReady;

        public Collection<T> NonBlockingRead()
        {
            lock (_buffer)
            {
                var records = new Collection<T>(_buffer.ToList());
                _buffer.Clear();
                return records;
            }
        }

        internal void Add(T record)
        {
            lock (_buffer) _buffer.Add(record);

            var handler = DataReady;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The script gets no pipeline input, so closing the input has nothing to do.
    /// </summary>
    public class PipelineWriter
    {
        public void Close()
        {
        }
    }

    /// <summary>
    /// The commands of a pipeline: the script first, then each command its output is piped to.
    /// </summary>
    public class CommandCollection : Collection<string>
    {
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        /// <summary>
        /// Does nothing in this stub, unlike the real Runspace.Open, which opens the runspace so
        /// that its pipelines can be invoked; here each pipeline starts its own pwsh process
        /// instead.
        /// </summary>
        public void Open()
        {
        }

        public Pipeline CreatePipeline(string command)
        {
            return new Pipeline(command);
        }

        /// <summary>
        /// Releases nothing here, unlike the real Dispose, which closes the runspace; a pipeline's
        /// process is stopped only through that pipeline's own StopAsync or Dispose.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class Pipeline : IDisposable
    {
        private Process _process;
        private volatile bool _stopping;

        internal Pipeline(string script)
        {
            // Commands here holds plain strings, the script first; the real CommandCollection
            // holds Command objects.
            Commands = new CommandCollection { script };
            Output = new PipelineReader<PSObject>();
            Error = new PipelineReader<object>();
            Input = new PipelineWriter();
            PipelineStateInfo = new PipelineStateInfo(PipelineState.NotStarted, null);
        }

        public CommandCollection Commands { get; private set; }

        public PipelineReader<PSObject> Output { get; private set; }

        public PipelineReader<object> Error { get; private set; }

        public PipelineWriter Input { get; private set; }

        public PipelineStateInfo PipelineStateInfo { get; private set; }

        public event EventHandler<PipelineStateEventArgs> StateChanged;

        public void InvokeAsync()
        {
            var text = new StringBuilder("& {\n").Append(Commands[0]).Append("\n}");
            foreach (string command in Commands.Skip(1))
                text.Append(" | ").Append(command);

            var startInfo = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -Command -")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            startInfo.EnvironmentVariables["TERM"] = "dumb";
            startInfo.EnvironmentVariables["NO_COLOR"] = "1";

            _process = Process.Start(startInfo);
            SetState(PipelineState.Running, null);

            // With -Command - PowerShell runs what it reads; a blank line ends the last statement.
            _process.StandardInput.Write(text.Append("\n\n").ToString());
            _process.StandardInput.Close();

            var errorText = new StringBuilder();
            // Each output record is one line of the text pwsh writes, with a newline added,
            // wrapped in a PSObject, unlike the real pipeline, which hands back the objects the
            // script emits; error records are likewise lines of text rather than error record
            // objects.
            var readers = new[]
            {
                new Thread(() => Read(_process.StandardOutput, line => Output.Add(new PSObject(line + Environment.NewLine)))),
                new Thread(() => Read(_process.StandardError, line => { errorText.AppendLine(line); Error.Add(line + Environment.NewLine); })),
            };
            foreach (var reader in readers)
            {
                reader.IsBackground = true;
                reader.Start();
            }

            new Thread(() =>
            {
                foreach (var reader in readers)
                    reader.Join();
                _process.WaitForExit();

                if (_stopping)
                    SetState(PipelineState.Stopped, null);
                else if (_process.ExitCode != 0)
                    SetState(PipelineState.Failed, new Exception(errorText.Length > 0
                        ? errorText.ToString().TrimEnd()
                        : "PowerShell exited with code " + _process.ExitCode));
                else
                    SetState(PipelineState.Completed, null);
            }) { IsBackground = true }.Start();
        }

        public void StopAsync()
        {
            if (PipelineStateInfo.State != PipelineState.Running)
                return;

            _stopping = true;
            Kill(_process.Id);
        }

        /// <summary>
        /// The pwsh tool starts PowerShell as a child process, so the children are stopped too.
        /// </summary>
        private static void Kill(int processId)
        {
            string children = string.Format("/proc/{0}/task/{0}/children", processId);
            if (System.IO.File.Exists(children))
                foreach (string child in System.IO.File.ReadAllText(children).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    Kill(int.Parse(child));

            try
            {
                Process.GetProcessById(processId).Kill();
            }
            catch (Exception)
            {
                // It has already exited.
            }
        }

        public void Dispose()
        {
            StopAsync();
        }

        private static void Read(System.IO.StreamReader stream, Action<string> add)
        {
            string line;
            while ((line = stream.ReadLine()) != null)
                add(line);
        }

        private void SetState(PipelineState state, Exception reason)
        {
            PipelineStateInfo = new PipelineStateInfo(state, reason);

            var handler = StateChanged;
            if (handler != null)
                handler(this, new PipelineStateEventArgs(PipelineStateInfo));
        }
    }
}

