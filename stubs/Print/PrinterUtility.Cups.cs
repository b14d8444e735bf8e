// Stand-in for the Windows spooler queries of Seagull.Framework.Utility.PrinterUtility: a
// printer's model and port, read from CUPS (lpoptions, lpstat). The default printer's name is in
// stubs/Framework.
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Seagull.Framework.Utility
{
    public static partial class PrinterUtility
    {
        /// <summary>
        /// The CUPS printer-make-and-model; empty for an empty printer name.
        /// </summary>
        public static string GetPrinterModel(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return string.Empty;
            }
            Match model = Regex.Match(RunCups("lpoptions", "-p " + printerName), @"printer-make-and-model=(?:'([^']*)'|(\S*))");
            return model.Success ? model.Groups[1].Value + model.Groups[2].Value : string.Empty;
        }

        /// <summary>
        /// The CUPS device URI, which is where the printer is connected; empty for an empty name.
        /// </summary>
        public static string GetPrinterPort(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName))
            {
                return string.Empty;
            }
            string device = RunCups("lpstat", "-v " + printerName).Trim();
            int separator = device.IndexOf(": ", StringComparison.Ordinal);
            return separator < 0 ? string.Empty : device.Substring(separator + 2);
        }

        static string RunCups(string program, string arguments)
        {
            var start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(error.Result.Trim());
                }
                return output;
            }
        }
    }
}
