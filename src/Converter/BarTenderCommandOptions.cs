using System;
using Seagull.BarTender.Enums;
using Seagull.Framework.XML;

namespace Seagull.Integrations.Converter
{
    /// <summary>
    /// A wrapper class to encompass and provide easier access to BarTender Startup Command Options
    /// </summary>
    public class BarTenderCommandOptions
    {
        #region Enums, Constants, Member Variables & Constructors ######################

        // During development, we recognized that the actual command line switches were not 
        // going to be easily recognizable (which was exactly the reason we created this class!)
        // and so in addition to wrapping the nodes in an IntegrationKit XML, we replaced all
        // of the Bartender command line switches with the following constants to make our
        // implementation clearer
        #region Bartender Command Line Switch Replacements

        private const string _FormatCmd         = "F";
        /// <summary>
        /// Only the first of several quoted format files gets this switch; the rest use _FormatCmd.
        /// </summary>
        private const string _FormatActiveCmd   = "AF";
        private const string _FormatAskSaveCmd  = "A";
        private const string _FormatFieldCmd    = "FormatFieldName";

        private const string _PrinterNameCmd    = "PRN";
        private const string _SaveFormats       = "S";
        private const string _CloseFormats      = "Close";

        private const string _PrintCmd                  = "P";
        /// <summary>
        /// This letter is never emitted alone; it is appended to the combined print switch, for
        /// example "/QPD".
        /// </summary>
        private const string _ShowDlgCmd                = "D";
        private const string _UseDatabaseCmd            = "Q";
        private const string _PrintFieldNameCmd         = "PrinterFieldName";
        private const string _StartRecNumCmd            = "R";
        private const string _CopiesCmd                 = "C";
        private const string _SerializedCmd             = "S";
       
        /// <summary>
        /// It shares its letter with _ShowDlgCmd, but it is emitted as its own "/D=..." parameter,
        /// while _ShowDlgCmd only appears inside the print switch.
        /// </summary>
        private const string _DataFileNameCmd           = "D";
        private const string _FirstRecNamesCmd          = "FirstRecordFieldNames";
        private const string _DeleteDataFileCmd         = "DD";

        private const string _UserIDCmd                 = "UID";
        private const string _UserPasswordCmd           = "PWD"; 

        private const string _DelimiterTypeCmd          = "DelimiterType";
        private const string _CustomDelimiterCmd        = "Delimiter";
        /// <summary>
        /// Indexed by DelimiterType, one letter per predefined type at positions 0 to 3; type 2
        /// yields "/DelimiterType=C".
        /// </summary>
        private const string _DefinedDelimTypes         = "MQCT";

        private const string _IDocDataFileCmd           = "IDoc";
        private const string _DeleteIDocFileCmd         = "DIDoc";

        // you don't actually want to mess with these unless you really want
        // to get into the nitty gritty of Bartender CommandText
        private const string _OpenDocumentLimit         = "OpenDocumentLimit";
        private const string _OpenDocumentIdle          = "OpenDocumentIdleTime";
        private const string _OpenDocumentRefresh       = "OpenDocumentRefreshTime";

        #endregion

        // member variables to hold the XmlNodeWrappers represinting the BarTender Command Handler
        // and the Command Properties
        private System.Text.StringBuilder   _cmdLineBuilder;
        private XmlNodeWrapper              _btCmdHandler;
        private XmlNodeWrapper              _properties;

        /// <summary>
        /// Creates the options from a &lt;BarTenderCommandHandler&gt; or a &lt;Properties&gt; node.
        /// </summary>
        /// <param name="node">The command handler node or its properties node.</param>
        public BarTenderCommandOptions(XmlNodeWrapper node)
        {
            // node must not be null; the element name decides which of the two shapes was passed.
            if (node.XmlNode.Name == "BarTenderCommandHandler")
            {
                _btCmdHandler = node;
                // Properties are looked up under the handler's StartupCommand element.
                _properties = _btCmdHandler["StartupCommand/Properties"];
                return;
            }

            if (node.XmlNode.Name == "Properties")
            {
                // With only a Properties node, _btCmdHandler stays null, so the handler-level
                // properties fall back to their defaults (null, 0, -1 or false).
                _properties = node;
                return;
            }

            throw new ArgumentException("Only <BarTenderCommandHandler> or <Properties> node are valid.");
        }
        
        #endregion ###################################################################

        #region Properties ############################################################

        #region Command Handler Node Values

        // all of the node values can be obtained : "NodeName" ==> value

        public string UniqueID { get { return (string)_btCmdHandler?["UniqueID"]; } }
        public string Name { get { return (string)_btCmdHandler?["Name"]; } }

        public string Account { get { return (string)_btCmdHandler?["Account"]; } }
        public string Password { get { return (string)_btCmdHandler?["Password"]; } }

        /// <summary>
        /// ProcessCount is 0 and LoadProtocol is -1 when no handler node was given.
        /// </summary>
        public int ProcessCount { get { return _btCmdHandler == null ? 0 : (int)_btCmdHandler["ProcessCount"]; } }
        public int LoadProtocol { get { return _btCmdHandler == null ? -1 : (int)_btCmdHandler["LoadProtocol"]; } }
        /// <summary>
        /// This is -1 both without a handler node and when the VisibleWindows element is absent.
        /// </summary>
        public int VisibleWindows { get { return _btCmdHandler == null ? -1 : _btCmdHandler["VisibleWindows"] == null ? -1 : (int)_btCmdHandler["VisibleWindows"]; } }

        public bool UseAccount { get { return _btCmdHandler == null ? false : (bool)_btCmdHandler["UseAccount"]; } }
        /// <summary>
        /// This is 0 both without a handler node and when the MaxRetries element is absent.
        /// </summary>
        public int MaxRetries { get { return _btCmdHandler == null ? 0 : _btCmdHandler["MaxRetries"] == null ? 0 : (int)_btCmdHandler["MaxRetries"]; } }

        #endregion

        #region Properties Node Values

        // this section provides "commond" access to the values in the "StartupCommand/Properties" node
        // by removing that superfulous "StartupCommand/Properties" each time.

        public string HandlerID { get { return ((string)_properties["HandlerID"]); } }
        public string HandlerName { get { return ((string)_properties["HandlerName"]); } }

        //// load format types
        // NoFormat = 0, ByFile = 1, ByField = 2
        public int LoadFormatType { get { return (int)_properties["LoadFormatType"]; } }
        // if ByFile then a file to provide in the FormatFileName node
        public string FormatFileName { get { return ((string)_properties["FormatFileName"]); } }
        // if ByField then the name of the field in the FormatNameField node in the RawDoc
        public string FormatNameField { get { return ((string)_properties["FormatNameField"]); } }

        // printer name settings
        // STANDARD = 0, ByName (ForcePrinter) = 1, ByField = 2
        public int PrinterType { get { return (int)_properties["PrinterType"]; } }
        // if PrinterType ==1, the printer name in the PrinterName node
        public string PrinterName { get { return ((string)_properties["PrinterName"]); } }
        // if PrinterType ==2, the name of the field in the PrinterNameField field of the RawDoc
        public string PrinterNameField { get { return ((string)_properties["PrinterNameField"]); } }

        // print settings
        public bool Print { get { return (bool) _properties["Print"]; } }
        public bool UseCopies { get { return (bool)_properties["UseCopies"]; } }
        public int Copies { get { return (int)_properties["Copies"]; } }
        public bool UseSerializedCopies { get { return (bool)_properties["UseSerializedCopies"]; } }
        public int SerializedCopies { get { return (int)_properties["SerializedCopies"]; } }
        public bool UseDatabase { get { return (bool)_properties["UseDatabase"]; } }
        public bool UseStartRecord { get { return (bool)_properties["UseStartRecord"]; } }
        public int StartRec { get { return (int)_properties["StartRec"]; } }
        public bool ShowPrintDlg { get { return (bool)_properties["ShowPrintDlg"]; } }
        public bool UseTextDatabaseFile { get { return (bool)_properties["UseTextDatabaseFile"]; } }
        public string TextDatabaseFileName { get { return (string)_properties["TextDatabaseFileName"]; } } // filename is not null and not empty will include Text DB switches

        // database settings
        // delimiter usage
        public bool SetDelimiter { get { return (bool)_properties["SetDelimiter"]; } }
        // type settings
        public int DelimiterType { get { return (int)_properties[_DelimiterTypeCmd]; } }
        // if delimiter type == CustomDelimiter (4)
        public string Delimiter { get { return (string)_properties[_CustomDelimiterCmd]; } }

        public bool FirstRecordHasFieldName { get { return(bool)_properties["FirstRecordHasFieldName"]; } }
        public bool DeleteTextDatabase { get { return (bool)_properties["DeleteTextDatabase"]; } }

        // IDoc Settings
        public bool UseIDocFile { get { return (bool)_properties["UseIDocFile"]; } }
        public bool DeleteIDoc { get { return (bool)_properties["DeleteIDoc"]; } } // can only be used if UserIDocFile is true
        // load temp IDoc file from this path
        public string IDocFileName { get { return(string)_properties["IDocFileName"]; } } // filename is not null and not empty will include ID Switches

        // security option switches
        public string OdbcOleDbUserName { get { return((string)_properties["OdbcOleDbUserName"]); } }
        public string OdbcOleDbPassword { get { return((string)_properties["OdbcOleDbPassword"]); } }

        // additional command line
        public string AdditionalCommands { get { return(string)_properties["AdditionalCommands"]; } }

        // general options
        public bool CloseFormats { get { return (bool)_properties["CloseFormats"]; } } // close formats after printing
        public bool SaveFormats { get { return (bool)_properties["SaveFormats"]; } } // save format object

        // open document settings, 0 when not set
        public int OpenDocumentLimit { get { return _properties[_OpenDocumentLimit] == null ? 0 : (int)_properties[_OpenDocumentLimit]; } }
        public int OpenDocumentIdleTime { get { return _properties[_OpenDocumentIdle] == null ? 0 : (int)_properties[_OpenDocumentIdle]; } }
        public int OpenDocumentRefreshTime { get { return _properties[_OpenDocumentRefresh] == null ? 0 : (int)_properties[_OpenDocumentRefresh]; } }
        
        #endregion

        #endregion ###################################################################

        #region Command Line Builder

        /// <summary>
        /// Provides access to the loaded Bartender command line parameters
        /// does String.Empty if no parameter is set.
        /// </summary>
        public string CommandLine
        {
            get
            {
                // Resetting to null makes every read rebuild the string, and an empty result comes
                // back as String.Empty instead of null.
                _cmdLineBuilder = null;     // start from an empty command line

                // The call order fixes the switch order in the output: format, printer, print,
                // database, IDoc, security, then general and raw additional text last.
                FormatCommandFormat();      // add Format base info
                FormatCommandPrinter();     // add printer info if any
                FormatCommandPrint();       // add printing information
                FormatCommandDatabase();    // add database information
                FormatCommandIDoc();        // add IDoc file information
                FormatCommandSecurity();    // add security information
                FormatCommandGeneral();     // add additional command information
              
                return _cmdLineBuilder==null ? String.Empty : _cmdLineBuilder.ToString();
            }
        }

        #region Internal Functions 

        #region Format Functions

        #region Format
        private void FormatCommandFormat()
        {
            // Default : If neither of these is used, a generic format is loaded
            switch( LoadFormatType )
            {
                case (int)LoadFormatTypes.ByFile: // 1
                    if ( !String.IsNullOrEmpty(FormatFileName) )
                    {
                        // user can input multiple file names 

                        // parse multiple file names
                        System.Text.RegularExpressions.Regex fileNameRegex = new System.Text.RegularExpressions.Regex("(\"[^\"]+\")");
                        bool formatActiveFlagSet = false;
                        foreach( System.Text.RegularExpressions.Match match in fileNameRegex.Matches(FormatFileName) )
                        {
                            if( !formatActiveFlagSet )
                            {
                                // only the first file path should use the /AF parameter
                                AppendParameterAndValue( _FormatActiveCmd, match.Value, false );
                                formatActiveFlagSet = true;
                            }
                            else
                            {
                                // the rest of the file path should use the /F parameter
                                AppendParameterAndValue( _FormatCmd, match.Value, false );
                            }
                        }

                        // user input file names is not formated as quoted strings
                        if( !formatActiveFlagSet )
                        {
                            // No quoted names were found, so the whole text is treated as one file
                            // and quoted, with any embedded quotes doubled; c:\x.btw gives
                            // /AF="c:\x.btw".
                            AppendParameterAndValue(_FormatActiveCmd, FormatFileName, true);
                        }
                    }
                    break;
                case (int)LoadFormatTypes.ByField:
                    // This runs even when FormatNameField is empty, producing /FormatFieldName="".
                    AppendParameterAndValue(_FormatFieldCmd, FormatNameField, true);
                    break;
                default:
                    // no load format -- LoadFormatTypes.NoFormat
                    break;
            }
        }
        #endregion

        #region  Printer Name
        /// <summary>
        /// Formats additional command lines to FormatCommand member variables
        /// Prepends the correct printer options if value is set in the given XmlNodeWrapper
        /// </summary>
        private void FormatCommandPrinter()
        {
            switch (PrinterType)
            {
                case (int)PrinterTypes.ByName: // 1
                    AppendParameterAndValue(_PrinterNameCmd, PrinterName, true);
                    break;
                case (int)PrinterTypes.ByField:
                    AppendParameterAndValue(_PrintFieldNameCmd, PrinterNameField, true);
                    break;
                default:
                    // no printer name overriding -- LoadFormatTypes.STANDARD
                    break;
            }
        }
        #endregion

        #region Print Options
        private void FormatCommandPrint()
        {
            // With Print off, the copies, serialized copies and start record settings are all
            // skipped.
            if (!Print)
                return;

            string cmd = String.Empty;
            // set if we're actually printing anything
            // print with database or raw documents
            if (UseDatabase)
                cmd += _UseDatabaseCmd;
            // The letters are concatenated into one switch in a fixed order: Q, then P, then D.
            // UseDatabase and ShowPrintDlg together give "/QPD", and neither gives "/P".
            cmd += _PrintCmd;

            // set if we're showing a print dialog or printing directly
            if (ShowPrintDlg)
                cmd += _ShowDlgCmd;

            AppendSwitch(cmd);

            // set if we're using copies
            if (UseCopies)
                AppendParameterAndValue(_CopiesCmd, Copies, false);

            // set if we're using serialized copies
            if (UseSerializedCopies)
                AppendParameterAndValue(_SerializedCmd, SerializedCopies, false);

            // set what record number we're starting from
            if (UseStartRecord)
                AppendParameterAndValue(_StartRecNumCmd, StartRec, false);

        }
        #endregion

        #region Settings for Database Files
        private void FormatCommandDatabase()
        {
            if (UseTextDatabaseFile)
            {
                // An empty file name drops every text-database switch, including delimiter,
                // field-name and delete options.
                if (String.IsNullOrEmpty(TextDatabaseFileName))
                    return;

                AppendParameterAndValue(_DataFileNameCmd, TextDatabaseFileName, true);

                // do we need to do anything about delimiters?
                if (SetDelimiter)
                {
                    // yes we're using custom delimiters

                    // which custom delimiter type are we using
                    int delimType = DelimiterType;
                    // only append delimeter set and type if we're not using a custom delim type
                    if (delimType == (int)DelimiterTypes.CustomDelimited)
                    {
                        AppendParameterAndValue(_CustomDelimiterCmd, Delimiter, true);
                    }
                    else
                    {
                        // delimType must be 0 to 3 here; any other non-custom value makes
                        // Substring throw ArgumentOutOfRangeException.
                        AppendParameterAndValue(_DelimiterTypeCmd, _DefinedDelimTypes.Substring(delimType, 1), false);
                    }
                }

                // set if the first record has field names
                if (FirstRecordHasFieldName)
                    AppendSwitch(_FirstRecNamesCmd);

                // delete db file after run
                if (DeleteTextDatabase)
                    AppendSwitch(_DeleteDataFileCmd);


            }


        }
        #endregion

        #region Settings for InputDocs
        private void FormatCommandIDoc()
        {
            if (UseIDocFile)
            {
                // An empty IDoc file name also suppresses the delete switch.
                if (String.IsNullOrEmpty(IDocFileName))
                    return;

                AppendParameterAndValue(_IDocDataFileCmd, IDocFileName, true);

                // delete copy of IDoc data file in temp before loading certain format files
                if (DeleteIDoc)
                    AppendSwitch(_DeleteIDocFileCmd);
            }
        }
        #endregion

        #region Security Options
        private void FormatCommandSecurity()
        {
            // Empty or null credentials add nothing; each value is quoted when present.
            if (!String.IsNullOrEmpty(OdbcOleDbUserName))
                AppendParameterAndValue(_UserIDCmd, OdbcOleDbUserName, true);

            if (!String.IsNullOrEmpty(OdbcOleDbPassword))
                AppendParameterAndValue(_UserPasswordCmd, OdbcOleDbPassword, true);
        }
        #endregion

        #region Additional General Command
        private void FormatCommandGeneral()
        {
            if (CloseFormats)
                AppendSwitch(_CloseFormats);
            if (SaveFormats)
                AppendSwitch(_SaveFormats);

            if (!String.IsNullOrEmpty(AdditionalCommands))
            {
                // This also creates the builder when nothing was appended before, so the Append
                // below never sees null.
                AppendSpaceIfNotEmpty();
                // The additional text is appended verbatim, with no slash prefix and no quoting.
                _cmdLineBuilder.Append(AdditionalCommands);
            }
        }
        #endregion

        #endregion

        #region Parameter Builder Functions
        // additional command building option
        private void FormatCommandInternals()
        {
            // Each switch is added only when its element exists in the properties node.
            if (_properties.HasChild(_OpenDocumentLimit))
                AppendParameterAndValue(_OpenDocumentLimit, OpenDocumentLimit, false);
            if (_properties.HasChild(_OpenDocumentIdle))
                AppendParameterAndValue(_OpenDocumentIdle, OpenDocumentIdleTime, false);
            if (_properties.HasChild(_OpenDocumentRefresh))
                AppendParameterAndValue(_OpenDocumentRefresh, OpenDocumentRefreshTime, false);
        }

         // add command with parameter and value. format is /parameter="value"
        private void AppendParameterAndValue(string parameter, object value, bool quoteValue)
        {
            // will set cmdLineBuilder correctly for lazy init + appending spaces
            AppendSpaceIfNotEmpty();

            // Numbers are converted to text with the current culture by Convert.ToString.
            string val = System.Convert.ToString(value);
            if (quoteValue)
            {
                // Embedded quotes are doubled: a value of My "A" with PrinterName gives /PRN="My
                // ""A""".
                val = val.Replace("\"", "\"\""); // escape (double) the quotes
                _cmdLineBuilder.AppendFormat("/{0}=\"{1}\"", parameter, val);
            }
            else
            {
                _cmdLineBuilder.AppendFormat("/{0}={1}", parameter, val);
            }
        }

        /// <summary>
        /// Adds the sent in option string as it's own preperly formated "/" command
        /// </summary>
        /// <param name="optionString">command to add, must not contain spaces</param>
        private void AppendSwitch(string optionString)
        {
            // will set cmdLineBuilder correctly for lazy init + appending spaces
            AppendSpaceIfNotEmpty();

            // The switch is written as given, so optionString must already be exactly what follows
            // the slash.
            _cmdLineBuilder.AppendFormat("/{0}", optionString);
        }

        /// <summary>
        /// Handles the adding spacing for additional commands, or lazy initializes the stringbuilder
        /// </summary>
        private void AppendSpaceIfNotEmpty()
        {
            if (_cmdLineBuilder == null)
            {
                // The first call only creates the builder, so the command line never starts with a
                // space.
                _cmdLineBuilder = new System.Text.StringBuilder();
                return;
            }

            // This guard keeps a space from being added while the builder is still empty.
            if (_cmdLineBuilder.Length != 0)
            {
                _cmdLineBuilder.Append(" ");
            }
        }
        #endregion

        #endregion

        #endregion ###################################################################
    }
}
