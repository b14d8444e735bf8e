/*
 * Drives the print actions, the command-line-to-script transformer, the legacy option parser and
 * the printer helper, then checks the XML each produces. Each test instance gets its own temporary
 * folder holding label.btw, and passes that folder to the actions as IntegrationFileFolder so
 * relative document names resolve inside it. Actions go through Run, which starts them and blocks
 * until they finish, so the context variables are complete before the asserts read them. The
 * script the scheduler received is read back through Spooled from the Response variable; the
 * transformer and parser tests call those types directly.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Seagull.Framework.XML;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Converter;
using Xunit;

namespace Seagull.Integrations.Tests
{
    /// <summary>
    /// Print jobs go to the print-scheduler stand-in, which records each script in the spool folder
    /// named by the app.config key PrintSchedulerSpoolFolder and names it in its response.
    /// </summary>
    public class PrintTests
    {
        /// <summary>
        /// The Guid suffix gives every test instance its own folder, so two tests never see each
        /// other's label.btw, data or event files.
        /// </summary>
        readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "print-" + Guid.NewGuid().ToString("N"))).FullName;

        public PrintTests()
        {
            // Every success case prints this file: a relative Document of "label.btw" resolves to
            // Path.Combine(_dir, "label.btw"), which is what the Format element is compared
            // against.
            File.WriteAllText(Path.Combine(_dir, "label.btw"), "label document");
        }

        static ActionContext Run(IntegrationAction action, ActionContext context)
        {
            // Validation is turned off for the run, and Wait blocks until PrintJobStatus,
            // PrintJobMessages and Response have been set.
            action.Run(context, validate: false);
            action.Wait();
            return context;
        }

        static ActionContext NewContext(string folder)
        {
            var context = new ActionContext();
            // Relative file names are resolved against this folder, as the Format and FileName
            // assertions show.
            context.Variables["IntegrationFileFolder"] = folder;
            return context;
        }

        /// <summary>
        /// The script the stand-in recorded, found through the Spool attribute of its response.
        /// </summary>
        static XElement Spooled(string response)
        {
            // The Response element carries the path of the recorded script; requiring its parent
            // folder to be named print-spool ties the path to the spool folder before the file is
            // loaded.
            string spool = XElement.Parse(response).Element("Response").Attribute("Spool").Value;
            Assert.Equal("print-spool", Path.GetFileName(Path.GetDirectoryName(spool)));
            return XElement.Load(spool);
        }

        [Fact]
        public void PrintDocument_SendsItsScriptAndStoresTheReply()
        {
            // JobName "%Job%" is expanded from the context variable Job, so the script carries
            // "Ship". SerialNumbers 3 becomes NumberSerializedLabels and CopiesPerSerialNumber 2
            // becomes IdenticalCopiesOfLabel.
            var action = new PrintAction { Document = "label.btw", Printer = "Zebra", CopiesPerSerialNumber = "2", SerialNumbers = "3", JobName = "%Job%" };
            // data.csv is never created; the first record set keeps only its path, and that path
            // is checked as the first RecordSet's FileName.
            action.RecordSets.Add(new RecordSetData { FileName = Path.Combine(_dir, "data.csv") });
            // The second record set reads the DbRecordSet stored under Rows, and its row "Bolt"
            // turns up inline in the last RecordSet's TextData.
            action.RecordSets.Add(new RecordSetData { Type = RecordSetType.VariableName, DataSourceVariableName = "Rows" });
            action.NamedDataSources.Add("Lot", "A\u0001B");
            var rows = new DbRecordSet();
            rows.Tables.Add().Columns.Add("Part");
            rows.Tables[0].Rows.Add("Bolt");
            var context = NewContext(_dir);
            context.Variables["Job"] = "Ship";
            context.Variables["Rows"] = rows;

            Run(action, context);

            Assert.Equal(PrintActionResult.Success, (PrintActionResult)context.Variables["PrintJobStatus"]);
            // Exactly one message is expected, and its text carries the expanded job name.
            Assert.Contains("Ship", ((System.Collections.Generic.List<PrintMessage>)context.Variables["PrintJobMessages"]).Single().Text);
            var print = Spooled((string)context.Variables["Response"]).Element("Command").Element("Print");
            Assert.Equal("Ship", (string)print.Attribute("JobName"));
            Assert.Equal(Path.Combine(_dir, "label.btw"), (string)print.Element("Format"));
            var setup = print.Element("PrintSetup");
            // Pairs each PrintSetup element name with its expected value in order: 3 serial
            // numbers, 2 copies, then the printer name.
            Assert.Equal(new[] { "3", "2", "Zebra" }, new[] { "NumberSerializedLabels", "IdenticalCopiesOfLabel", "Printer" }.Select(n => (string)setup.Element(n)));
            Assert.Equal(Path.Combine(_dir, "data.csv"), (string)print.Element("RecordSet").Element("FileName"));
            Assert.Contains("Bolt", (string)print.Elements("RecordSet").Last().Element("TextData"));
            Assert.Equal("A<#0x01>B", (string)print.Element("NamedSubString").Element("Value"));
        }

        [Fact]
        public void PrintDocument_ReportsAMissingDocumentAndAnUnreachableScheduler()
        {
            // nowhere.btw does not exist in _dir, so the action sets PrintJobStatus to Failure and
            // names the file in LastErrorMessage.
            var missing = new PrintAction { Document = "nowhere.btw" };
            var context = Run(missing, NewContext(_dir));
            Assert.Equal(PrintActionResult.Failure, (PrintActionResult)context.Variables["PrintJobStatus"]);
            Assert.Contains("nowhere.btw", missing.LastErrorMessage);

            // A host under .invalid cannot resolve, so the scheduler call fails and the error
            // names both the host and the document.
            var unreachable = new PrintAction { Document = "label.btw", PrintServer = "printhost.invalid:5170" };
            Run(unreachable, NewContext(_dir));
            Assert.Contains("printhost.invalid", unreachable.LastErrorMessage);
            // This resource message is formatted with the document name, whereas the script
            // action's message is formatted with the server name.
            Assert.Contains(string.Format(Properties.Resources.Msg_PrintDocumentAction_PrintScheduler_Exception, "label.btw"), unreachable.LastErrorMessage);
        }

        [Fact]
        public void RunBtxmlScript_SendsAnInlineScriptAndOneFromAFile()
        {
            // The script is given inline; %Job% in its JobName attribute is expanded from the
            // context, just as it is for PrintAction.
            var inline = new BarTenderBatchAction { BatchXml = DataTarget.CreateDataTarget("<XMLScript Version=\"2.0\"><Command><Print JobName=\"%Job%\"><Format>label.btw</Format></Print></Command></XMLScript>") };
            var context = NewContext(_dir);
            context.Variables["Job"] = "Inline";
            Run(inline, context);
            Assert.Equal(PrintActionResult.Success, (PrintActionResult)context.Variables["PrintJobStatus"]);
            Assert.Equal("Inline", (string)Spooled((string)context.Variables["Response"]).Element("Command").Element("Print").Attribute("JobName"));

            // The file-based script lives in its own subfolder with its own label.btw. The spooled
            // Format points at that copy and not at _dir, so a relative Format in a script file
            // resolves against the script's folder.
            string scripts = Directory.CreateDirectory(Path.Combine(_dir, "scripts")).FullName;
            File.WriteAllText(Path.Combine(scripts, "label.btw"), "label document");
            File.WriteAllText(Path.Combine(scripts, "batch.xml"), "<XMLScript Version=\"2.0\"><Command><Print><Format>label.btw</Format></Print></Command></XMLScript>");
            var fromFile = new BarTenderBatchAction { BatchXml = DataTarget.CreateFileDataTarget() };
            fromFile.BatchXml.Path = Path.Combine(scripts, "batch.xml");
            context = Run(fromFile, NewContext(_dir));
            Assert.Equal(Path.Combine(scripts, "label.btw"), (string)Spooled((string)context.Variables["Response"]).Descendants("Format").Single());
        }

        [Fact]
        public void RunBtxmlScript_ReportsAMalformedScriptAndAnUnreachableScheduler()
        {
            // The unclosed XML cannot be parsed, and the action ends in the Faulted status.
            var malformed = new BarTenderBatchAction { BatchXml = DataTarget.CreateDataTarget("<XMLScript><Command>") };
            Run(malformed, NewContext(_dir));
            Assert.Equal(IntegrationActionStatus.Faulted, malformed.Status);

            // PrintServer here has no port; the expected message is formatted with the server name
            // exactly as given.
            var unreachable = new BarTenderBatchAction { PrintServer = "printhost.invalid", BatchXml = DataTarget.CreateDataTarget("<XMLScript><Command><Print><Format>label.btw</Format></Print></Command></XMLScript>") };
            Run(unreachable, NewContext(_dir));
            Assert.Contains(string.Format(Properties.Resources.Msg_BarTenderBatchAction_PrintScheduler_Exception, "printhost.invalid"), unreachable.LastErrorMessage);
        }

        /// <summary>
        /// OnRun repeats the edition check, which refuses here, so the test runs the steps OnRun takes
        /// past it: the event data is saved for /D="%FilePath%" (private, by reflection) and the line
        /// is transformed as OnRun transforms it.
        /// </summary>
        [Fact]
        public void CommandLinePrint_CarriesEventDataIntactAndMarksItsFileForDeletion()
        {
            var action = new BarTenderCommandLineAction();
            var context = NewContext(_dir);
            context.Variables["EventData"] = "Name,Qty\r\nBolt,5\r\nNut,\u00e9\u0002";
            context.Variables["FilePath"] = "";
            var ensureEventDataFile = typeof(BarTenderCommandLineAction).GetMethod("EnsureEventDataFile", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            // The returned line is the command line after the event data has been handled, and it
            // is what gets transformed next.
            string line = (string)ensureEventDataFile.Invoke(action, new object[] { "/F=\"label.btw\" /P /PRN=\"Zebra\" /C=2 /D=\"%FilePath%\"", context });

            // The transformer reads the database text file with the action's own encoding. If the
            // encodings differed, é would not survive the round trip.
            var transformer = new BtCommandLineToBtXmlTransformer { DatabaseTextFileEncoding = action.DatabaseFileEncoding.ToSystemTextEncoding() };
            BarTenderCommandLineOptions options;
            var print = XElement.Parse(transformer.Transform(line, Seagull.Repository.RepositoryFolder.FromPath(_dir, null), out options)).Element("Command").Element("Print");

            Assert.Equal(new[] { "2", "Zebra" }, new[] { "IdenticalCopiesOfLabel", "Printer" }.Select(n => (string)print.Element("PrintSetup").Element(n)));
            Assert.Equal("Name,Qty\nBolt,5\nNut,\u00e9<#0x02>", (string)print.Element("RecordSet").Element("TextData"));
            // DeleteASCIIDataFile marks the event-data file for removal after printing. No print
            // runs here, so the test deletes the file itself.
            Assert.True(options.DatabaseConnection.DeleteASCIIDataFile && File.Exists(options.DatabaseConnection.DatabaseFile));
            File.Delete(options.DatabaseConnection.DatabaseFile);
        }

        [Fact]
        public void CommandLineToBtxml_MapsEachOptionIntoTheScript()
        {
            File.WriteAllText(Path.Combine(_dir, "other.btw"), "other");
            // /AF and /F name different formats: label resolves to label.btw as the Print Format,
            // and other.btw ends up in a later FormatSetup command. /?Lot=42 becomes a QueryPrompt
            // value.
            string line = "/AF=label /F=other.btw /P /C=2 /S=3 /PRN=\"Zebra ZT\" /PRNMDL=ZT410,USB001 /PRINTJOBNAME=Ship /TRAY=Upper /R=4 /FP /CLOSE "
                + "/MediaHandling=Action=FormFeed;Occurrence=AfterNumberOfLabels;NumberLabels=5 /IDOC=doc.idoc /UID=u /PWD=p /?Lot=42";
            var script = XElement.Parse(new BtCommandLineToBtXmlTransformer().Transform(line, Seagull.Repository.RepositoryFolder.FromPath(_dir, null), out _));

            var print = script.Elements("Command").First().Element("Print");
            Assert.Equal("Ship", (string)print.Attribute("JobName"));
            Assert.Equal(Path.Combine(_dir, "label.btw"), (string)print.Element("Format"));
            Assert.Equal("true", (string)print.Element("Format").Attribute("CloseAtEndOfJob"));
            // The join depends on the order of the PrintSetup children, so changing that order
            // breaks this check. /PRNMDL's value is split at its comma into two separate values.
            Assert.Equal("true|2|3|4...|Zebra ZT|ZT410|USB001|Upper", string.Join("|", print.Element("PrintSetup").Elements().Select(e => e.Value)));
            // The /MediaHandling value is a semicolon-separated list of Key=Value pairs, and each
            // value becomes one child element in order.
            Assert.Equal("FormFeed|AfterNumberOfLabels|5", string.Join("|", print.Element("MediaHandling").Elements().Select(e => e.Value)));
            // /IDOC together with /UID and /PWD yields a RecordSet of the asserted Type, holding
            // the file, user and password in that order.
            Assert.Equal("btSAPIDoc|doc.idoc|u|p", (string)print.Element("RecordSet").Attribute("Type") + "|" + string.Join("|", print.Element("RecordSet").Elements().Select(e => e.Value)));
            Assert.Equal("42", (string)print.Element("QueryPrompt").Element("Value"));
            Assert.Equal(Path.Combine(_dir, "other.btw"), (string)script.Elements("Command").Last().Element("FormatSetup").Element("Format"));
        }

        [Fact]
        public void CommandLineToBtxml_RejectsAnInvalidOptionWithItsMessage()
        {
            // An unknown option makes IsValid throw FormatException, and the message names both
            // the whole line and the offending option.
            var error = Assert.Throws<FormatException>(() => BtCommandLineToBtXmlTransformer.IsValid("/F=label.btw /P /Copies=2"));
            Assert.Equal(string.Format(Properties.Resources.Msg_CommandLineTranform_InvalidParameter, "/F=label.btw /P /Copies=2", "Copies"), error.Message);
            // A line holding only /F also fails validation.
            Assert.Throws<FormatException>(() => BtCommandLineToBtXmlTransformer.IsValid("/F=label.btw"));
        }

        [Fact]
        public void LegacyCommandOptions_BecomeACommandLine()
        {
            var handler = new XmlDocument();
            // LoadFormatType 1 with two quoted names produces /AF for the first and /F for the
            // second. Each Use* flag gates its value, so UseCopies with Copies 2 gives /C=2 and
            // UseTextDatabaseFile with the name gives /D.
            handler.LoadXml("<BarTenderCommandHandler><StartupCommand><Properties><LoadFormatType>1</LoadFormatType><FormatFileName>\"a.btw\" \"b.btw\"</FormatFileName>"
                + "<PrinterType>1</PrinterType><PrinterName>Zebra</PrinterName><Print>true</Print><UseDatabase>true</UseDatabase><UseCopies>true</UseCopies><Copies>2</Copies>"
                + "<UseTextDatabaseFile>true</UseTextDatabaseFile><TextDatabaseFileName>d.txt</TextDatabaseFileName><DeleteTextDatabase>true</DeleteTextDatabase>"
                + "<OdbcOleDbUserName>u</OdbcOleDbUserName><CloseFormats>true</CloseFormats></Properties></StartupCommand></BarTenderCommandHandler>");

            var options = new BarTenderCommandOptions(new XmlNodeWrapper(handler.DocumentElement));

            // Option order is fixed by the parser, and string values keep their quotes.
            Assert.Equal("/AF=\"a.btw\" /F=\"b.btw\" /PRN=\"Zebra\" /QP /C=2 /D=\"d.txt\" /DD /UID=\"u\" /Close", options.CommandLine);
        }

        [Fact]
        public void PrinterInformation_ComesFromCupsAndIsEmptyWithoutAPrinter()
        {
            // The default-printer checks run only when PRINT_TEST_PRINTER is set, with
            // PRINT_TEST_PRINTER_URI holding the expected port.
            string printer = Environment.GetEnvironmentVariable("PRINT_TEST_PRINTER");
            if (!string.IsNullOrEmpty(printer))
            {
                Assert.Equal(printer, PrinterHelper.GetDefaultPrinterName());
                Assert.Equal(Environment.GetEnvironmentVariable("PRINT_TEST_PRINTER_URI"), PrinterHelper.GetDefaultPrinterPort());
                Assert.NotEmpty(PrinterHelper.GetDefaultPrinterModel());
            }

            string server = Environment.GetEnvironmentVariable("CUPS_SERVER");
            // CUPS_SERVER is pointed at a local address where no printer is expected, so name,
            // model and port all come back empty. The finally block restores the old value;
            // setting it back to null removes the variable.
            Environment.SetEnvironmentVariable("CUPS_SERVER", "127.0.0.1:9");
            try
            {
                Assert.Equal("||", PrinterHelper.GetDefaultPrinterName() + "|" + PrinterHelper.GetDefaultPrinterModel() + "|" + PrinterHelper.GetDefaultPrinterPort());
            }
            finally
            {
                Environment.SetEnvironmentVariable("CUPS_SERVER", server);
            }
        }
    }
}
