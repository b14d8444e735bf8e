using System.Collections.Generic;

namespace Seagull.Integrations
{
    /// <summary>
    /// The data options of a command line: the /D text file, /R, /DbTextHeader, /IDOC, the
    /// credentials and the /?Name=Value query prompts, kept in command-line order.
    /// </summary>
    public class CommandLineDatabaseConnection
    {
        public CommandLineDatabaseConnection()
        {
            QueryPrompts = new Dictionary<string, string>();
        }

        public IDictionary<string, string> QueryPrompts { get; set; }
        public string UID { get; set; }
        public string PWD { get; set; }
        public bool UseDatabaseFile { get; set; }
        public string DatabaseFile { get; set; }
        public bool DeleteASCIIDataFile { get; set; }
        public string StartingRecord { get; set; }
        public string DbTextHeader { get; set; }
        public string IDoc { get; set; }
        public bool DeleteIDoc { get; set; }
        public string ITD { get; set; }
    }
}
