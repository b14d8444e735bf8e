using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using Seagull.Framework;
using Seagull.Framework.Extensions;
using Seagull.Framework.Utility;
using Seagull.Repository;
using Seagull.Repository.Exceptions;
using Seagull.Repository.Helpers;
using Path = Seagull.Repository.Path;

using Seagull.Integrations.Actions;
using Seagull.Integrations.Properties;
using System.IO;

namespace Seagull.Integrations
{
    /// <summary>
    /// Builds an XMLScript document from a command line. The Return flags, the encoding and the
    /// integration-script properties are read while writing, not while parsing, so they must be set
    /// before Transform.
    /// </summary>
    public class BtCommandLineToBtXmlTransformer
    {
        public BtCommandLineToBtXmlTransformer() { }

        public Seagull.Repository.FileTargets.FileSystem FileSystem { get; set; }
        /// <summary>
        /// Used to read the /D file when its contents are inlined, and must be set in that case.
        /// </summary>
        public Encoding DatabaseTextFileEncoding { get; set; }
        /// <summary>
        /// When true, record data may come from IntegrationScriptDataFileContent, whose records are
        /// the lines after the first %END% line.
        /// </summary>
        public Boolean CommandLineIsFromIntegrationScript { get; set; }
        public String IntegrationScriptDataFileContent { get; set; }
        /// <summary>
        /// Compared with the /D value by exact ordinal equality to decide whether /D refers to the
        /// script's own data.
        /// </summary>
        public String IntegrationScriptDataFileName { get; set; }
        public Boolean ReturnPrintData { get; set; }
        public Boolean ReturnPrintSummary { get; set; }
        public Boolean ReturnLabelData { get; set; }
        public Boolean ReturnChecksum { get; set; }

        public static void IsValid(String commandLine)
        {
            if (String.IsNullOrWhiteSpace(commandLine))
                throw new ArgumentException(Resources.Msg_CommandLineTransform_EmptyCommandLine, commandLine);

            //Adding code to indicate command line params do not have spaces between them
            //and/or in the parameter names even.
            Regex invalidSpaces = new Regex(" = ");

            // Checked before " =" and "= ", so a space on both sides is reported as " = " rather
            // than as one side only.
            if (invalidSpaces.IsMatch(commandLine))
            {
                Match offendingSpaces = invalidSpaces.Match(commandLine);

                throw new FormatException(String.Format(
                    Resources.Msg_CommandLineTransform_NoSpacesBetweenParams,
                    commandLine,
                    offendingSpaces.Value));
            }

            invalidSpaces = new Regex(" =");

            if (invalidSpaces.IsMatch(commandLine))
            {
                Match offendingSpaces = invalidSpaces.Match(commandLine);

                throw new FormatException(String.Format(
                    Resources.Msg_CommandLineTransform_NoSpacesBetweenParams,
                    commandLine,
                    offendingSpaces.Value));
            }

            invalidSpaces = new Regex("= ");

            if (invalidSpaces.IsMatch(commandLine))
            {
                Match offendingSpaces = invalidSpaces.Match(commandLine);

                throw new FormatException(String.Format(
                    Resources.Msg_CommandLineTransform_NoSpacesBetweenParams,
                    commandLine,
                    offendingSpaces.Value));
            }

            // Finds a token in which a second '=' follows the first with no space, slash, quote or
            // semicolon between them, such as "C=2=3". Only tokens starting with MediaHandling may
            // do this, so /MediaHandling=Action=FormFeed passes. A quoted value stops the match at
            // the quote.
            invalidSpaces = new Regex("[^/ ]*=[^ /\";]*="); //need to allow /MediaHandling="Action=FormFeed"
            if (invalidSpaces.IsMatch(commandLine))
            {
                foreach (Match m in invalidSpaces.Matches(commandLine))
                {
                    if (!m.Value.StartsWith("MediaHandling", StringComparison.CurrentCultureIgnoreCase))
                    {
                        throw new FormatException(String.Format(
                                                      Resources.Msg_CommandLineTransform_NoSpacesBetweenParams,
                                                      commandLine,
                                                      m.Value));
                    }
                }
            }

            // Because this method is static, it parses with a fresh instance. Parse throws on
            // unknown keys and on bad /C or /S values, so validation also fails on those.
            BtCommandLineToBtXmlTransformer transformer = new BtCommandLineToBtXmlTransformer();
            BarTenderCommandLineOptions options = transformer.Parse(commandLine);
            // With no /F documents, a bare /AF (empty ActiveDocument) or no /AF at all is an
            // error. A named /AF on its own passes.
            if (options.Documents.Documents.Count == 0)
            {
                //must have a BTW file if printing or saving.
                if (options.Documents.ActiveDocument == null)
                    throw new FormatException(String.Format(
                        Resources.Msg_CommandLineTransform_NoDocuments,
                        commandLine));
                else if (options.Documents.ActiveDocument == String.Empty )
                     throw new FormatException(String.Format(
                        Resources.Msg_CommandLineTransform_NoActiveDocumentProvided,
                        commandLine));
            }

            // At least /P (or /PD) or a bare /S must be present.
            if (!options.Printing.Print && !options.Documents.ForceSaveWithoutPrompt)
            {
                throw new FormatException(String.Format(
                    Resources.Msg_CommandLineTransform_NoActionsDefined,
                    commandLine));
            }
        }

        public String Transform(String commandLine, RepositoryFolder defaultDocumentFolder = null)
        {
            BarTenderCommandLineOptions nothing;
            return Transform(commandLine, defaultDocumentFolder, out nothing);
        }

        public String Transform(String commandLine, RepositoryFolder defaultDocumentFolder, out BarTenderCommandLineOptions options)
        {
            options = null;
            // An empty or whitespace command line returns an empty string and leaves options null,
            // instead of the exception IsValid would throw.
            if (String.IsNullOrWhiteSpace(commandLine))
                return String.Empty;

            //throws a FormatException if there is something in the command line that is not 
            // right.. : )
            IsValid(commandLine);

            // The line is parsed a second time after IsValid. Parse keeps no state on the
            // instance, so both parses give the same options.
            options = Parse(commandLine);

            // Paths are rooted only when a folder is given. Otherwise document names go out as
            // written, with ".btw" already added by Parse.
            if (defaultDocumentFolder != null)
            {
                options.Documents.ActiveDocument = Path.ConvertToExistingRootedPath(options.Documents.ActiveDocument, defaultDocumentFolder);
                for (int i = 0; i < options.Documents.Documents.Count; i++)
                {
                    options.Documents.Documents[i] = Path.ConvertToExistingRootedPath(options.Documents.Documents[i], defaultDocumentFolder);
                }
            }

            return CreateBtXmlFromCommandLine(options);
        }

        private List<Parameter> GetParameters(String commandLine)
        {
            // The first alternative takes key="value" with spaces inside the quotes, so
            // /PRN="Label Printer" stays one token. The second takes any other whitespace-free
            // token. Leading slashes are stripped, so /P and P give the same key.
            List<String> matches =
                (from Match m in Regex.Matches(commandLine, "[^\\s\"]+=\"[^\"]*\"|[^\\s\"]+=*[^\\s]*")
                 select m.Value.TrimStart('/')).ToList();

            List<Parameter> parameters = new List<Parameter>();

            // Any token containing BarTender.exe, such as the program path, is dropped. Every
            // other token becomes a parameter, so an unknown one fails later in Parse.
            foreach (String match in matches)
            {
                //match the whole file path, along with the solidus character.
                if (match.Contains("BarTender.exe")) { continue; }
                //match the key/value parameters
                if (match.Contains('='))
                {
                    // Splits at the first '=' only, so the value keeps later '=' signs:
                    // MediaHandling=Action=FormFeed gives key MediaHandling and value
                    // Action=FormFeed. Tokens without '=' get a null Value, which Parse uses to
                    // tell /S from /S=5 and /AF from /AF=x.
                    var splitParameter = match.Split(new[] { '=' }, 2);
                    //check for a key="value" match group, stripping off the
                    // quotes around "value".
                    var lhs = splitParameter[0].TrimStart('\"');
                    var paramName = lhs.TrimEnd('\"');

                    //For the 2nd item in the collection (value), take only the LAST pair of quotes as we
                    //need to be able to handle embedded quotes within a parameter value.
                    //Example:
                    //  MediaHandling="Action="Alert";Option="Tear Strip""
                    //  In the above, we need to take into account that there is an embedded quote in the
                    //  Option value "Tear Strip".
                    //
                    //  In the above example the value would be str:   Action="Alert";Option="Tear Strip
                    //
                    var rhs = splitParameter[1].TrimStart('\"');
                    var paramValue = rhs.TrimEnd('\"');
                    //add it to the list
                    parameters.Add(
                        new Parameter
                        {
                            Key = paramName,
                            Value = paramValue
                        });
                }
                //if it's just a key, make a switch parameter.
                else parameters.Add(new Parameter { Key = match });
            }

            return parameters;
        }

        private BarTenderCommandLineOptions Parse(String commandLine)
        {
            BarTenderCommandLineOptions options = new BarTenderCommandLineOptions();
            options.CommandLine = commandLine;

            string[] strs;

            foreach (Parameter parameter in GetParameters(commandLine))
            {
                //handle query prompts specially
                if (parameter.Key.StartsWith("?"))
                {
                    // /?Name=Value becomes the query prompt Name. A bare /?Name stores a null
                    // value.
                    options.DatabaseConnection.QueryPrompts.Add(parameter.Key.Substring(1), parameter.Value);
                    continue;
                }

                //handle other parameters
                switch (parameter.Key.ToUpper())
                {
                    // Keys compare without regard to case. /F and /FA both add to the list. A name
                    // without an extension gets .btw, so Shipping becomes Shipping.btw, while
                    // Shipping.v2 is kept as it is.
                    case "F":
                    case "FA":
                        String docName = parameter.Value;
                        if (!System.IO.Path.HasExtension(docName)) docName += ".btw";
                        options.Documents.Documents.Add(docName);
                        break;

                    // A bare /AF stores an empty string, which CreateBtXmlFromCommandLine reads as
                    // "print the last /F document". Null means /AF was not given.
                    case "AF":
                        if (parameter.Value != null)
                        {
                            String activeDocName = parameter.Value;
                            if (!System.IO.Path.HasExtension(activeDocName)) activeDocName += ".btw";
                            options.Documents.ActiveDocument = activeDocName;
                            break;
                        }
                        options.Documents.ActiveDocument = String.Empty;
                        break;

                    case "CLOSE":
                        options.Documents.CloseAllDocuments = true;
                        break;

                    // A bare /S or /S= means save without prompting. Any other value must parse as
                    // Int32, or Int32.Parse throws FormatException or OverflowException.
                    case "S":
                        if (String.IsNullOrWhiteSpace(parameter.Value))
                            options.Documents.ForceSaveWithoutPrompt = true;
                        else
                        {
                            options.Printing.UseSerializedValue = true;
                            options.Printing.SerializedValue = Int32.Parse(parameter.Value);
                        }
                        break;

                    case "P":
                    case "PD":
                        options.Printing.Print = true;
                        break;

                    case "QP":
                    case "QPD":
                        // UseDatabaseSet records that /QP was given, so PrintSetup writes
                        // UseDatabase false only in that case.
                        options.Printing.UseDatabase = false;
                        options.Printing.UseDatabaseSet = true;
                        break;

                    case "FP":
                    case "FPD":
                        // /FP takes precedence over /QP when both are given.
                        options.Printing.ForceUseDatabase = true;
                        break;

                    case "C":
                        // /C needs a value. /C= with an empty value reaches int.Parse and throws
                        // FormatException.
                        if (parameter.Value == null)
                        {
                            throw new FormatException(String.Format(
                                Resources.Msg_CommandLineTransform_NoCopiesProvided,
                                commandLine));
                        }
                        options.Printing.UseNumberOfCopies = true;
                        options.Printing.NumberOfCopies = int.Parse(parameter.Value);
                        break;

                    case "PRN":
                        options.Printing.PrinterName = parameter.Value;
                        break;

                    case "PRNFILE":
                        options.Printing.PrinterFileName = parameter.Value;
                        break;

                    case "PRNMDL":
                        if (parameter.Value == null)
                        {
                            throw new FormatException(String.Format(
                                Resources.Msg_CommandLineTransform_NoPrinterModelInfo,
                                commandLine));
                        }
                        // A value without a comma sets nothing. The split keeps at most two parts,
                        // so the port may itself contain commas, and Length is always 2 here.
                        if (parameter.Value.Contains(','))
                        {
                            var modelAndPort = parameter.Value.Split(new[] { ',' }, 2);
                            options.Printing.PrinterModel.ModelName = modelAndPort[0];

                            if (modelAndPort.Length == 2)
                                options.Printing.PrinterModel.Port = modelAndPort[1];
                        }
                        break;

                    case "PRINTJOBNAME":
                        options.Printing.PrinterJobName = parameter.Value;
                        break;

                    case "TRAY":
                        options.Printing.Tray = parameter.Value;
                        break;

                    case "MEDIAHANDLING":
                        if (parameter.Value == null)
                        {
                            throw new FormatException(String.Format(
                                Resources.Msg_CommandLineTransform_NoMediaOptions,
                                commandLine));
                        }
                        // Each ';'-separated item must be exactly Name=Value. Items with no '=' or
                        // with more than one are dropped without error.
                        foreach (string str in parameter.Value.Split(';'))
                        {
                            strs = str.Split('=');

                            if (strs.Length == 2)
                                options.Printing.MediaHandling.Add(
                                    new MediaHandlingOption
                                    {
                                        Option = strs[0],
                                        Value = strs[1]
                                    });
                        }
                        break;

                    case "UID":
                        options.DatabaseConnection.UID = parameter.Value;
                        break;

                    case "PWD":
                        options.DatabaseConnection.PWD = parameter.Value;
                        break;

                    // A bare /D leaves DatabaseFile null with UseDatabaseFile true. The record-set
                    // code treats that as data carried inside the integration script.
                    case "D":
                        options.DatabaseConnection.UseDatabaseFile = true;
                        options.DatabaseConnection.DatabaseFile = parameter.Value;
                        break;

                    case "R":
                        options.DatabaseConnection.StartingRecord = parameter.Value;
                        break;

                    case "DBTEXTHEADER":
                        options.DatabaseConnection.DbTextHeader = parameter.Value;
                        break;

                    case "DD":
                        options.DatabaseConnection.DeleteASCIIDataFile = true;
                        break;

                    case "IDOC":
                        options.DatabaseConnection.IDoc = parameter.Value;
                        break;

                    case "DIDOC":
                        options.DatabaseConnection.DeleteIDoc = true;
                        break;

                    case "ITD":
                        options.DatabaseConnection.ITD = parameter.Value;
                        break;

                    // Any key not listed above, including a stray token, fails the whole command
                    // line.
                    default:
                        throw new FormatException(String.Format(
                            Resources.Msg_CommandLineTranform_InvalidParameter, 
                            commandLine, 
                            parameter.Key));
                }
            }

            return options;
        }

        private String CreateBtXmlFromCommandLine(BarTenderCommandLineOptions options)
        {
            StringBuilder sb = new StringBuilder();
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = true;

            using (XmlWriter writer = XmlWriter.Create(sb, settings))
            {
                writer.WriteStartElement("XMLScript");
                writer.WriteAttributeString("Version", "2.0");
                writer.WriteAttributeString("Trusted", "true");

                // Determine which documents to print; active only then print active doc
                // if not active then print all
                //
                // Then collect all other docs in the command line w/ /F= and just write 
                // the XML for the format setup section.
                //
                if (options.Printing.Print)
                {
                    // No /AF: every /F document is printed, in command-line order.
                    if (options.Documents.ActiveDocument == null)
                    {
                        // print all in list (this is /F=, or /P /D) report scenarios
                        foreach (String document in options.Documents.Documents)
                            WriteCommandPrint(writer, options, document);
                    }
                    else if (options.Documents.ActiveDocument == String.Empty)
                    {
                        // Bare /AF: the earlier documents get FormatSetup in order, and only the
                        // last /F document is printed.
                        for (int i = 0; i < options.Documents.Documents.Count; i++)
                        {
                            //print format the last format in the list.
                            if (i == options.Documents.Documents.Count - 1)
                                WriteCommandPrint(writer, options, options.Documents.Documents[i]);

                            //format the other files but don't print them
                            else
                                //don't print the file though...
                                WriteCommandFormatSetup(writer, options, options.Documents.Documents[i]);
                        }
                    }
                    else
                    {
                        //print with the active document first, then format (don't print) the others in our list...
                        WriteCommandPrint(writer, options, options.Documents.ActiveDocument);

                        //don't print the file though...
                        foreach (string doc in options.Documents.Documents)
                        {
                            // Named /AF: it is printed first, and every /F document is then only
                            // set up, including the active one if it is also listed.
                            WriteCommandFormatSetup(writer, options, doc);
                        }
                    }
                }

                // Without /P no Command is written, so a save-only line yields just the empty
                // XMLScript element.
                writer.WriteEndElement();
            }

            return sb.ToString();
        }

        private void WriteCommandPrint(XmlWriter writer, BarTenderCommandLineOptions options, String documentName)
        {
            //start the command
            writer.WriteStartElement("Command");
            writer.WriteStartElement("Print");
            //proper action type
            if (!String.IsNullOrEmpty(options.Printing.PrinterJobName))
                writer.WriteAttributeString("JobName", options.Printing.PrinterJobName);

            // Boolean.ToString gives True or False, which is lowered to true or false.
            writer.WriteAttributeString("ReturnPrintData", ReturnPrintData.ToString().ToLower());
            writer.WriteAttributeString("ReturnSummary", ReturnPrintSummary.ToString().ToLower());
            writer.WriteAttributeString("ReturnLabelData", ReturnLabelData.ToString().ToLower());
            writer.WriteAttributeString("ReturnChecksum", ReturnChecksum.ToString().ToLower());

            //Format
            // The format to use. This element specifies a label file that resides on the 
            // Integration Control Station (IntegrationHost) computer.
            this.WriteFormatElement(writer, options, documentName);

            //PrintSetup
            // The PrintSetup element should be used to override any printer settings stored 
            // inside the document. Spaces are only permitted inside the PrinterModel element.
            this.WritePrintSetupElement(writer, options);

            //MediaHandling
            // There are two scenarios for media handling, a simple scenario (where the system 
            // just picks up a path waiting to be printed on, and a more complex multi-page 
            // print scenario where additional form feeds, triage paths, and the like need to be 
            // considered.
            this.WriteMediaHandlingOptionsElement(writer, options);

            //RecordSet
            // Any records either be embedded in an IDoc, or skipped to the appropriate starting
            // record inside of a Text or DB2 type database.
            this.WriteRecordSetElement(writer, options);

            //QueryPrompts.
            // This defines the QueryPrompts that belong in a document (bound to a RecordSet) by name.
            this.WriteQueryPromptElements(writer, options);

            //end the document & command
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes the same content as a Print command, except that RecordSet is written only when
        /// /IDOC is given.
        /// </summary>
        private void WriteCommandFormatSetup(XmlWriter writer, BarTenderCommandLineOptions options, String documentName)
        {
            //start the command
            writer.WriteStartElement("Command");
            writer.WriteStartElement("FormatSetup");

            //Format
            // The format to use. This element specifies a label file that resides on the 
            // Integration Control Station (IntegrationHost) computer.
            this.WriteFormatElement(writer, options, documentName);

            //PrintSetup
            // The PrintSetup element should be used to override any printer settings stored 
            // inside the document. Spaces are only permitted inside the PrinterModel element.
            this.WritePrintSetupElement(writer, options);

            //MediaHandling
            // There are two scenarios for media handling, a simple scenario (where the system 
            // just picks up a path waiting to be printed on, and a more complex multi-page 
            // print scenario where additional form feeds, triage paths, and the like need to be 
            // considered.
            this.WriteMediaHandlingOptionsElement(writer, options);

            //RecordSet
            // Any records either be embedded in an IDoc, or skipped to the appropriate starting
            // record inside of a Text or DB2 type database.
            if (!String.IsNullOrWhiteSpace(options.DatabaseConnection.IDoc))
                this.WriteRecordSetElement(writer, options);

            //QueryPrompts.
            // This defines the QueryPrompts that belong in a document (bound to a RecordSet) by name.
            this.WriteQueryPromptElements(writer, options);

            //end the document & command
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        private void WriteElement(String elementName, Int32 value, XmlWriter writer)
        {
            this.WriteElement(elementName, value.ToString(), writer);
        }

        /// <summary>
        /// Null or whitespace values produce no element, so unset options leave nothing in the
        /// script. The Int32 overload always writes, including 0.
        /// </summary>
        private void WriteElement(String elementName, String value, XmlWriter writer)
        {
            if (!String.IsNullOrWhiteSpace(value))
            {
                writer.WriteStartElement(elementName);
                writer.WriteString(value);
                writer.WriteEndElement();
            }
        }

        private void WriteFormatElement(XmlWriter writer, BarTenderCommandLineOptions options, String documentName)
        {
            writer.WriteStartElement("Format");
            // The save and close flags come from /S and /CLOSE and are the same for every document
            // in the script.
            writer.WriteAttributeString("SaveAtEndOfJob", options.Documents.ForceSaveWithoutPrompt.ToString().ToLower());
            writer.WriteAttributeString("CloseAtEndOfJob", options.Documents.CloseAllDocuments.ToString().ToLower());
            writer.WriteString(MappedDriveResolver.ResolveToUNC(documentName));
            writer.WriteEndElement();
        }

        private void WritePrintSetupElement(XmlWriter writer, BarTenderCommandLineOptions options)
        {
            // Get our printer data...
            CommandLinePrinting printing = options.Printing;

            // PrintSetup is left out only when none of these settings is present. DbTextHeader or
            // integration-script data on their own do not make it appear.
            if (!printing.ForceUseDatabase && !printing.UseDatabaseSet && !printing.UseNumberOfCopies &&
                    !printing.UseSerializedValue && String.IsNullOrWhiteSpace(options.DatabaseConnection.StartingRecord) &&
                    String.IsNullOrWhiteSpace(printing.PrinterName) && String.IsNullOrWhiteSpace(printing.Tray) &&
                    printing.PrinterModel == null) return;

            writer.WriteStartElement("PrintSetup");

            // /FP wins over /QP. With neither, no UseDatabase element is written.
            if (options.Printing.ForceUseDatabase)
                this.WriteElement("UseDatabase", "true", writer);
            else if (options.Printing.UseDatabaseSet)
                this.WriteElement("UseDatabase", options.Printing.UseDatabase.ToString().ToLower(), writer);

            if (options.Printing.UseNumberOfCopies)
                this.WriteElement("IdenticalCopiesOfLabel", options.Printing.NumberOfCopies, writer);

            if (options.Printing.UseSerializedValue)
                this.WriteElement("NumberSerializedLabels", options.Printing.SerializedValue, writer);

            // DbTextHeader takes precedence over /R alone. Both are parsed as integers here, and a
            // non-number throws FormatException.
            if (this.HasDbTextHeaderCommandLineOption(options))
            {
                int dbTextHeaderPos = this.GetDbTextHeaderPosition(options);
                int startingRecordPos = this.GetStartingRecordPosition(options);

                // The DbTextHeader is a command line option that causes the files specified by the D= option to be read in a
                // different manner.  In particular, the field name values are pulled from the database file itself, starting at 
                // the specified position (we need to know in some cases where the header is intentionally offset for whatever 
                // reason, and if we didn't have this option, we couldn't determine which field name pertained to a field value,
                // and would have no way to slice & dice the data.
                //
                // If fields are not defined in the second line of DbTextHeader, a mechanism is provided to use the first record 
                // as a means of setting the field names.
                //
                // So what the code below does is to define a data range skipping records between the DbTextHeader and StartingRecord
                // command line options.  This allows us to then be able to also select a starting range of data in accordance to the
                // BarTender 2016, 2019 Command Line specification.
                int recordsToSkip = (startingRecordPos - dbTextHeaderPos) + 1;

                if (recordsToSkip <= 0)
                    recordsToSkip = 1;

                this.WriteElement("RecordRange", String.Concat(recordsToSkip, "..."), writer);
            }
            else if (this.HasStartingRecordCommandLineOption(options))
            {
                // /R alone is copied as text without a numeric check, so /R=10 gives "10...".
                this.WriteElement("RecordRange", String.Concat(options.DatabaseConnection.StartingRecord, "..."), writer);
            }
            else if (this.CommandLineIsFromIntegrationScript &&
                        String.IsNullOrWhiteSpace(options.DatabaseConnection.StartingRecord))
            {
                // We need to check to see if the command line from the integration script
                // uses the D= option.  If it does we need to skip the actual number of records
                // being defined inside of the script itself and use a starting position of the
                // first data record...
                //
                // As part of package script VOIDING, the D= was no longer used to define the location in a script for the data file.
                // this caused some issues:
                //
                // The code involved here defines a record range; the character count for the script always
                // includes the %END% footer. If this range definition can be identified... it will be used.
                //
                // In the event we are printing using /P /D, and there is no /R=x or /DbTextHeader=x,
                // no databasefile specified, then we are assuming the entire script includes data.  This is a bad assumption that we
                // have to make here as there is no other way to determine how it is we want this data from the integration script to
                // be treated out of band of what happens if you specify the databasefile name.. which then is treated differently.

                // Is a data file defined on the command line...
                bool hasDatabaseFile = !String.IsNullOrWhiteSpace(options.DatabaseConnection.DatabaseFile);
                // a data file defined on the command line does not exist...
                bool useDFunc = (hasDatabaseFile == false && CommandLineIsFromIntegrationScript &&
                                 options.DatabaseConnection.UseDatabaseFile);
                // was the filename of our intgration script known by our parent..
                bool isDataItForMe = !String.IsNullOrWhiteSpace(IntegrationScriptDataFileName);
                // Is data for me..
                bool dName = (CommandLineIsFromIntegrationScript && isDataItForMe != false &&
                              (IntegrationScriptDataFileName == options.DatabaseConnection.DatabaseFile));
                // yes it is actual record data? this means we found record data in the integration script (as define by the Integration Management API)
                bool hasRecordData = HasIntegrationScriptRecordData(IntegrationScriptDataFileContent);

                // A range is written only when the script has data after %END% and /D refers to
                // it: either a bare /D, or a /D name that equals IntegrationScriptDataFileName in
                // an exact, case-sensitive comparison.
                if (hasRecordData)
                {
                    if (dName || useDFunc)
                    {
                        int correctNumberOfRecordsToSkip = this.FindRecordDataOffset(this.IntegrationScriptDataFileContent);

                        // if we found data.. put it in..
                        if (correctNumberOfRecordsToSkip >= 0)
                            this.WriteElement("RecordRange", String.Concat(correctNumberOfRecordsToSkip + 2, "..."), writer);
                    }
                }
            }

            // Printer, model, port and tray are each omitted when empty.
            this.WriteElement("Printer", printing.PrinterName, writer);

            if (printing.PrinterModel != null)
            {
                this.WriteElement("PrinterModel", printing.PrinterModel.ModelName, writer);
                this.WriteElement("PrinterPort", printing.PrinterModel.Port, writer);
            }

            this.WriteElement("PaperTray", printing.Tray, writer);

            writer.WriteEndElement();
        }

        private void WriteMediaHandlingOptionsElement(XmlWriter writer, BarTenderCommandLineOptions options)
        {
            if (options.Printing.MediaHandling.Count > 0)
            {
                writer.WriteStartElement("MediaHandling");

                foreach (MediaHandlingOption option in options.Printing.MediaHandling)
                {
                    // Option names compare without regard to case. Values for Action, Occurrence
                    // and DataItemType must name a member of their enum, matched without regard to
                    // case, or Enum.Parse throws ArgumentException. They are written in
                    // ToUserString form.
                    switch (option.Option.ToUpper())
                    {
                        case "ACTION":
                            writer.WriteStartElement("Action");
                            MediaHandlingAction action = (MediaHandlingAction)Enum.Parse(typeof(MediaHandlingAction), option.Value, true);
                            writer.WriteString(action.ToUserString());
                            writer.WriteEndElement();
                            break;

                        case "OCCURRENCE":
                            writer.WriteStartElement("Occurrence");
                            MediaHandlingOccurrence occurrence = (MediaHandlingOccurrence)Enum.Parse(typeof(MediaHandlingOccurrence), option.Value, true);
                            writer.WriteString(occurrence.ToUserString());
                            writer.WriteEndElement();
                            break;

                        case "DATAITEMTYPE":
                            writer.WriteStartElement("DataItemType");
                            MediaHandlingItemType itemType = (MediaHandlingItemType)Enum.Parse(typeof(MediaHandlingItemType), option.Value, true);
                            writer.WriteString(itemType.ToUserString());
                            writer.WriteEndElement();
                            break;

                        // Lets XMLScript Print Action process <TriageValue>DCTRIAGE1</TriageValue>.
                        default:
                            // Any other option becomes an element of that name with the value as
                            // its text, such as TriageValue.
                            writer.WriteStartElement(option.Option);
                            writer.WriteString(option.Value);
                            writer.WriteEndElement();
                            break;
                    }
                }

                writer.WriteEndElement();
            }
        }

        private void WriteQueryPromptElements(XmlWriter writer, BarTenderCommandLineOptions options)
        {
            // Each prompt becomes a QueryPrompt element. An empty value leaves the element with
            // only its Name attribute.
            if (options.DatabaseConnection.QueryPrompts.Count > 0)
            {
                foreach (KeyValuePair<String, String> pair in options.DatabaseConnection.QueryPrompts)
                {
                    writer.WriteStartElement("QueryPrompt");
                    writer.WriteAttributeString("Name", pair.Key);
                    this.WriteElement("Value", pair.Value, writer);
                    writer.WriteEndElement();
                }
            }
        }

        /// <summary>
        /// RecordSet is written for /IDOC, for a /D that names a file, or for a bare /D from an
        /// integration script. A bare /D on a plain command line writes no RecordSet.
        /// </summary>
        private void WriteRecordSetElement(XmlWriter writer, BarTenderCommandLineOptions options)
        {
            bool hasIDoc = !String.IsNullOrWhiteSpace(options.DatabaseConnection.IDoc);
            bool hasDatabaseFile = !String.IsNullOrWhiteSpace(options.DatabaseConnection.DatabaseFile);
            bool usesDFunc = (options.DatabaseConnection.UseDatabaseFile && !hasDatabaseFile);
            bool isDataItForMe = !String.IsNullOrWhiteSpace(IntegrationScriptDataFileName);
            bool dName = (CommandLineIsFromIntegrationScript && isDataItForMe != false && (IntegrationScriptDataFileName == options.DatabaseConnection.DatabaseFile));
            bool hasRecordData = HasIntegrationScriptRecordData(IntegrationScriptDataFileContent);

            bool isIntegrationScriptConversion = (hasIDoc || hasDatabaseFile || (CommandLineIsFromIntegrationScript && usesDFunc));
            if (isIntegrationScriptConversion)
            {
                writer.WriteStartElement("RecordSet");

                // /IDOC takes precedence over any /D file.
                if (hasIDoc)
                {
                    writer.WriteAttributeString("Type", "btSAPIDoc");
                    this.WriteElement("FileName", options.DatabaseConnection.IDoc, writer);
                }
                else
                {
                    writer.WriteAttributeString("AddIfNone", "true");
                    writer.WriteAttributeString("Type", "btTextFile");

                    // With DbTextHeader, the first line written is the header line, so the field
                    // names come from it.
                    if (HasDbTextHeaderCommandLineOption(options))
                    {
                        writer.WriteStartElement("UseFieldNamesFromFirstRecord");
                        writer.WriteString("true");
                        writer.WriteEndElement();
                    }

                    // Script content is used only for integration-script command lines. A plain
                    // command line always inlines the contents of the /D file.
                    if (CommandLineIsFromIntegrationScript)
                    {
                        if ( hasRecordData || hasDatabaseFile)
                        {
                            //Engineering confirmed that when the Command Line has /DbTextHeader and /R
                            //we would treat the remaining data after we determine the longest line count of the file
                            //to be the RecordData, which we want to always place into the RecordRange and TextData - 
                            //using the file means the /R option would fail.
                            //
                            //This is the other form of the above said option, that is, the last (or single) entry in a command line
                            //from an integration script with /DbTextHeader and /R options.

                            if (usesDFunc)
                            {
                                // Bare /D: the data is the script's own text.
                                writer.WriteStartElement("TextData");
                                bool skipToRecordData = this.HasDbTextHeaderCommandLineOption(options);
                                this.WriteIntegrationScriptRecordData(writer, this.IntegrationScriptDataFileContent, skipToRecordData);
                            }
                            else if ((isDataItForMe == false && hasDatabaseFile) || (dName == false))
                            {
                                // Reached whenever the /D name is not the script's data file name.
                                // A file that exists on the local disk, checked through
                                // System.IO.File rather than the repository, is referenced by
                                // path; otherwise the script text is used.
                                if (System.IO.File.Exists(options.DatabaseConnection.DatabaseFile))
                                {
                                    writer.WriteStartElement("FileName");
                                    writer.WriteString(options.DatabaseConnection.DatabaseFile);
                                }
                                else
                                {
                                    writer.WriteStartElement("TextData");
                                    bool skipToRecordData = this.HasDbTextHeaderCommandLineOption(options);
                                    this.WriteIntegrationScriptRecordData(writer, this.IntegrationScriptDataFileContent, skipToRecordData);
                                }
                            }
                            else
                            {
                                // The /D name equals the script's data file name, so the data is
                                // taken from the script text rather than read from disk.
                                writer.WriteStartElement("TextData");
                                bool skipToRecordData = this.HasDbTextHeaderCommandLineOption(options);
                                this.WriteIntegrationScriptRecordData(writer, this.IntegrationScriptDataFileContent, skipToRecordData);
                            }
                        }
                        else
                        {
                            // Reached only when the script holds no record data and /D names no
                            // file. For a bare /D, WriteDataRecordSet then throws its
                            // not-specified error.
                            writer.WriteStartElement("TextData");
                            this.WriteDataRecordSet(writer, options);
                        }
                    }
                    else
                    {
                        writer.WriteStartElement("TextData");
                        this.WriteDataRecordSet(writer, options);
                    }

                    // Closes whichever of TextData or FileName the branch above opened, so every
                    // branch must open exactly one element. WriteIntegrationScriptRecordData and
                    // WriteDataRecordSet write only the content, not the element.
                    writer.WriteEndElement();
                }

                this.WriteElement("UserId", options.DatabaseConnection.UID, writer);
                this.WriteElement("Password", options.DatabaseConnection.PWD, writer);

                writer.WriteEndElement();
            }
        }

        private void WriteIntegrationScriptRecordData(XmlWriter writer, String integrationScriptDataFileContent, Boolean skipToRecordData)
        {
            using (System.IO.StringReader sr = new System.IO.StringReader(integrationScriptDataFileContent))
            {
                // With DbTextHeader, the lines up to and including %END% are skipped. Without it,
                // the whole text, header and %END% included, is written.
                if (skipToRecordData)
                {
                    // Find out how many records, so we know where to start..
                    int nRecordsToSkip = FindRecordDataOffset(integrationScriptDataFileContent);

                    for (; nRecordsToSkip >= 0; nRecordsToSkip--)
                        sr.ReadLine();
                }

                //NOTE: this code can just write-out all data in the script, BarTender / BarDOT will use the first
                //      %END% to detect the end of that portion of the data file being written out
                //
                String data = sr.ReadToEnd();
                char[] skipControlChars = { '\r', '\n', '\t' };
                Boolean parseAsHexadecimalEscapeSequence = true;
                data = Seagull.Framework.Utility.CharacterAssistantConverter.EscapeControlChars(data, skipControlChars, parseAsHexadecimalEscapeSequence);
                // CData is written only when something other than whitespace remains, so the
                // caller's TextData may be left empty.
                if (!String.IsNullOrWhiteSpace(data))
                    writer.WriteCData(data);
            }
        }

        /// <summary>
        /// Inlines the contents of the /D file, not its path. A missing file or a bare /D throws
        /// RepositoryFileNotFoundException.
        /// </summary>
        private void WriteDataRecordSet(XmlWriter writer, BarTenderCommandLineOptions options)
        {
            RepositorySettings settingsToUse = null;

            // A null FileSystem passes null settings to RepositoryFile.FromPath.
            if (this.FileSystem != null)
                settingsToUse = this.FileSystem.Settings;

            RepositoryFile databaseFile = null;

            if (options.DatabaseConnection.DatabaseFile != null)
                databaseFile = RepositoryFile.FromPath(options.DatabaseConnection.DatabaseFile, settingsToUse);

            if (databaseFile != null && databaseFile.Exists())
            {
                // The whole file is read into memory. DatabaseTextFileEncoding must not be null
                // here, or the StreamReader constructor throws ArgumentNullException.
                using (MemoryStream stream = new MemoryStream(databaseFile.ReadAllBytes()))
                using (StreamReader sr = new StreamReader(stream, this.DatabaseTextFileEncoding))
                {
                    int dbHeaderPosition = 0;

                    if (HasDbTextHeaderCommandLineOption(options))
                        dbHeaderPosition = GetDbTextHeaderPosition(options);

                    // Turns the 1-based DbTextHeader line into a count of lines to skip. Absent
                    // (0) or 1 skips none. DbTextHeader=3 skips two, so the header line is the
                    // first line written and, with UseFieldNamesFromFirstRecord, supplies the
                    // field names.
                    dbHeaderPosition--;

                    for (; dbHeaderPosition > 0;--dbHeaderPosition)
                       sr.ReadLine();

                    String data = sr.ReadToEnd();
                    // CurrentEncoding is used rather than DatabaseTextFileEncoding because, once
                    // reading has started, a byte order mark in the file may have replaced the
                    // configured encoding.
                    Byte[] bytes = sr.CurrentEncoding.GetBytes(data);

                    // Data file error: The '.' character, hexadecimal value 0x00, cannot be included in a name.

                    Byte[] newContent = Encoding.Convert(sr.CurrentEncoding, writer.Settings.Encoding, bytes);

                    data = writer.Settings.Encoding.GetString(newContent).Replace("\0", String.Empty);
                    char[] skipControlChars = { '\r', '\n', '\t' };
                    Boolean parseAsHexadecimalEscapeSequence = true;
                    data = Seagull.Framework.Utility.CharacterAssistantConverter.EscapeControlChars(data, skipControlChars, parseAsHexadecimalEscapeSequence);

                    writer.WriteCData(data);
                }
            }
            else
            {
                if (options.DatabaseConnection.DatabaseFile == null) // we hit this on the /D= when it is just /D
                {
                    String msg = String.Format(Resources.Msg_CommandLineTransform_DatabaseFileNotSpecified, options.CommandLine);

                    throw new RepositoryFileNotFoundException(msg);
                }
                    
                else
                    throw new RepositoryFileNotFoundException(String.Format(Resources.Msg_CommandLineTransform_NoASCIIDatabaseFound,
                                                              options.CommandLine, options.DatabaseConnection.DatabaseFile));
            }
        }

        private void DeleteDataFile(BarTenderCommandLineOptions options)
        {
            if (!options.DatabaseConnection.DeleteASCIIDataFile) return;

            RepositorySettings settingsToUse = null;

            if (this.FileSystem != null)
                settingsToUse = this.FileSystem.Settings;

            RepositoryFile databaseFile = null;
            if (options.DatabaseConnection.DatabaseFile != null)
                databaseFile = RepositoryFile.FromPath(options.DatabaseConnection.DatabaseFile, settingsToUse);

            if (databaseFile != null && databaseFile.Exists())
                databaseFile.Delete();
        }

        private Boolean HasIntegrationScriptRecordData(String integrationScriptDataFileContent)
        {
            // Tests the property rather than the parameter. Every call passes the property, so
            // both agree.
            if (String.IsNullOrWhiteSpace(this.IntegrationScriptDataFileContent)) return false;

            using (System.IO.StringReader sr = new System.IO.StringReader(integrationScriptDataFileContent))
            {
                // Find out how many records, so we know where to start..
                int nRecordsToSkip = this.FindRecordDataOffset(integrationScriptDataFileContent);

                // The loop runs nRecordsToSkip + 1 times, consuming the header lines and the %END%
                // line. Without any %END% line every line is consumed and the result is false.
                // With %END% as the first line (offset -1) nothing is skipped, so the %END% line
                // itself counts as data.
                for (; nRecordsToSkip >= 0; nRecordsToSkip--)
                    sr.ReadLine();

                String data = sr.ReadToEnd();
                return !String.IsNullOrWhiteSpace(data);
            }
        }

        /// <summary>
        /// Drops every 0x00 byte and keeps the order, so {0x41,0x00,0x42} becomes {0x41,0x42}. XML
        /// text cannot carry character 0.
        /// </summary>
        private Byte[] RemoveNullBytes(Byte[] src)
        {
            Byte[] intermediate = new Byte[src.Length];

            int i = 0; // source index

            for (int j = 0; j < src.Length; j++)
            {
                if (src[j] != 0x00)
                {
                    intermediate[i] = src[j];
                    i++;
                }
            } // for...

            Byte[] dest = new Byte[i];
            for (int j = 0; j < i; j++)
                dest[j] = intermediate[j];

            return dest;
        }

        private int FindRecordDataOffset(String script)
        {
            String lineItem;
            int nItems = -1;

            using (StringReader rdr = new StringReader(script))
            {
                while (true)
                {
                    lineItem = rdr.ReadLine();

                    if (lineItem == null)
                        break;

                    if (IsLinePercentEnd(lineItem))
                        break;

                    nItems++;
                }
            }

            // Returns the number of lines before the first %END% line, or the total line count
            // when there is none. With no line before %END%, or with empty text, nItems stays -1
            // and -1 is returned, so 0 is never returned. Example: three header lines followed by
            // %END% gives 3.
            if (nItems != -1)
                nItems++;

            return nItems;
        }

        /// <summary>
        /// True only when the trimmed line starts with a %...% token spelling END in any case.
        /// "%end%" and "%END% x" match. "%END" without a closing % gives an empty token and no
        /// match.
        /// </summary>
        private Boolean IsLinePercentEnd(String line)
        {
            line = line.Trim();

            if (String.IsNullOrEmpty(line))
                return false;

            if (line[0] != '%')
                return false;

            int fell;
            String strItem = String.Empty;

            try
            {
                fell = line.IndexOf('%', 1);
                strItem = line.Substring(0, fell + 1).ToUpper();
            }
            catch (ArgumentOutOfRangeException)
            {
                return false;
            }

            if (strItem == "%END%")
                return true;

            return false;
        }

        private Boolean HasDbTextHeaderCommandLineOption(BarTenderCommandLineOptions options)
        {
            return !String.IsNullOrWhiteSpace(options.DatabaseConnection.DbTextHeader);
        }

        /// <summary>
        /// Returns 0 when absent. Otherwise the value must parse as Int32, or a FormatException
        /// carrying the parse error is thrown. Negative values are accepted.
        /// </summary>
        private int GetDbTextHeaderPosition(BarTenderCommandLineOptions options)
        {
            if (!HasDbTextHeaderCommandLineOption(options))
                return 0;

            int iPos = 0;

            try
            {
                iPos = int.Parse(options.DatabaseConnection.DbTextHeader);
            }
            catch (Exception ex)
            {

                throw new FormatException(String.Format(Resources.Msg_CommandLineTransform_InvalidDbTextHeaderParameter,
                                                        options.CommandLine, ex.FlattenMessage()));
            }

            return iPos;
        }

        private Boolean HasStartingRecordCommandLineOption(BarTenderCommandLineOptions options)
        {
            return !String.IsNullOrWhiteSpace(options.DatabaseConnection.StartingRecord);
        }

        /// <summary>
        /// Same rules as GetDbTextHeaderPosition, applied to /R.
        /// </summary>
        private int GetStartingRecordPosition(BarTenderCommandLineOptions options)
        {
            if (!HasStartingRecordCommandLineOption(options))
                return 0;

            int iPos = 0;

            try
            {
                iPos = int.Parse(options.DatabaseConnection.StartingRecord);
            }
            catch (Exception ex)
            {
                throw new FormatException(String.Format(Resources.Msg_PrintAction_InvalidStartingPosition,
                                                        options.CommandLine, ex.FlattenMessage()));
            }

            return iPos;
        }
    }
}
