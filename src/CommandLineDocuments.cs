/*
 * Holds document options for a command line: a list of document strings, the active document, and
 * flags to close all documents and to save without a prompt, both off by default.
 */
using System.Collections.Generic;

namespace Seagull.Integrations
{
    public class CommandLineDocuments
    {
        public CommandLineDocuments()
        {
            Documents = new List<string>();

            CloseAllDocuments = false;

            ForceSaveWithoutPrompt = false;
        }

        public List<string> Documents { get; set; }

        public string ActiveDocument { get; set; }

        public bool CloseAllDocuments { get; set; }

        public bool ForceSaveWithoutPrompt { get; set; }
    }
}
