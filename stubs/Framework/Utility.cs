// Stand-in for the framework's utility classes (Seagull.Framework.Utility) that the library calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Seagull.Framework.Utility
{
    public static class StringUtility
    {
        public const string EmptyString = "";

        /// <summary>
        /// Removes one pair of enclosing characters: "%X%" gives "X".
        /// </summary>
        public static string RemoveEnclosingChars(this string text, char enclosingChar)
        {
            if (text != null && text.Length >= 2 && text[0] == enclosingChar && text[text.Length - 1] == enclosingChar)
                return text.Substring(1, text.Length - 2);
            return text;
        }

        /// <summary>
        /// A regular expression for a file-name wildcard: * any run of characters, ? one.
        /// </summary>
        public static string WildcardToRegexPattern(string wildcard)
        {
            return "^" + Regex.Escape(wildcard ?? string.Empty).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        }
    }

    /// <summary>
    /// Compares text with its runs of digits taken as numbers, so "a2" sorts before "a10".
    /// </summary>
    public class NaturalStringComparer : IComparer<string>
    {
        private static readonly Regex _parts = new Regex(@"\d+|\D+", RegexOptions.Compiled);
        private readonly CultureInfo _culture;

        public NaturalStringComparer() : this(CultureInfo.CurrentCulture)
        {
        }

        public NaturalStringComparer(CultureInfo culture)
        {
            _culture = culture;
        }

        public static NaturalStringComparer InvariantCulture { get; } = new NaturalStringComparer(CultureInfo.InvariantCulture);

        public int Compare(string x, string y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x == null) return -1;
            if (y == null) return 1;

            var xParts = _parts.Matches(x);
            var yParts = _parts.Matches(y);
            for (int i = 0; i < xParts.Count && i < yParts.Count; i++)
            {
                string a = xParts[i].Value, b = yParts[i].Value;
                int result;
                if (char.IsDigit(a[0]) && char.IsDigit(b[0]))
                {
                    string ta = a.TrimStart('0'), tb = b.TrimStart('0');
                    result = ta.Length != tb.Length ? ta.Length.CompareTo(tb.Length) : string.CompareOrdinal(ta, tb);
                }
                else
                {
                    result = string.Compare(a, b, _culture, CompareOptions.IgnoreCase);
                }
                if (result != 0)
                    return result;
            }
            return xParts.Count.CompareTo(yParts.Count);
        }
    }

    public static class TypeExtensions
    {
        public static readonly HashSet<Type> NumericTypes = new HashSet<Type>
        {
            typeof(byte), typeof(sbyte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(decimal)
        };
    }

    /// <summary>
    /// Printer information from CUPS (lpstat).
    /// </summary>
    public static partial class PrinterUtility
    {
        /// <summary>
        /// The CUPS default printer, or an empty string when there is none or CUPS can't be asked.
        /// </summary>
        public static string GetDefaultPrinterName()
        {
            string output = RunLpstat("-d");
            var match = Regex.Match(output ?? string.Empty, @"destination:\s*(\S+)");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// The printer's make and model as CUPS knows it; empty when there is no such printer.
        /// </summary>
        public static string GetPrinterModel(string printerName)
        {
            if (string.IsNullOrEmpty(printerName))
                return string.Empty;
            var match = Regex.Match(RunCups("lpoptions", "-p " + printerName) ?? string.Empty, @"printer-make-and-model='([^']*)'");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// The printer's device URI; empty when there is no such printer.
        /// </summary>
        public static string GetPrinterPort(string printerName)
        {
            if (string.IsNullOrEmpty(printerName))
                return string.Empty;
            var match = Regex.Match(RunLpstat("-v " + printerName) ?? string.Empty, @"device for \S+:\s*(\S+)");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        internal static string RunLpstat(string arguments)
        {
            return RunCups("lpstat", arguments);
        }

        private static string RunCups(string command, string arguments)
        {
            try
            {
                var startInfo = new ProcessStartInfo(command, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                startInfo.EnvironmentVariables["LC_ALL"] = "C";
                using (var process = Process.Start(startInfo))
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit(5000);
                    return output;
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
