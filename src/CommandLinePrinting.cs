using System.Collections.Generic;

namespace Seagull.Integrations
{
    /// <summary>
    /// The printing options of a command line. PrinterModel and MediaHandling are never null, so
    /// the parser can fill them without checks.
    /// </summary>
    public class CommandLinePrinting
    {
        public CommandLinePrinting()
        {
            UseDatabase = true;
            PrinterModel = new CommandLinePrinterModel();
            MediaHandling = new List<MediaHandlingOption>();
        }

        public bool Print { get; set; }
        public bool UseDatabase { get; set; }
        public bool UseDatabaseSet { get; set; }
        public bool ForceUseDatabase { get; set; }
        public bool UseNumberOfCopies { get; set; }
        public int NumberOfCopies { get; set; }
        public bool UseSerializedValue { get; set; }
        public int SerializedValue { get; set; }
        public string PrinterName { get; set; }
        public string PrinterFileName { get; set; }
        public string PrinterJobName { get; set; }
        public string Tray { get; set; }
        public CommandLinePrinterModel PrinterModel { get; set; }
        public List<MediaHandlingOption> MediaHandling { get; set; }
    }

    /// <summary>
    /// The /PRNMDL=model,port option.
    /// </summary>
    public class CommandLinePrinterModel
    {
        public string ModelName { get; set; }
        public string Port { get; set; }
    }

    /// <summary>
    /// One Name=Value item of the /MediaHandling option.
    /// </summary>
    public class MediaHandlingOption
    {
        public string Option { get; set; }
        public string Value { get; set; }
    }
}
