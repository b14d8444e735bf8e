namespace Seagull.Integrations
{
   /// <summary>
    /// Represent command-line options of BarTender.
   /// </summary>
   public class BarTenderCommandLineOptions
   {
      /// <summary>
      /// Every option group is created up front, so callers can set nested options without null
      /// checks. The setters can still replace a group with null.
      /// </summary>
      public BarTenderCommandLineOptions()
      {
         Documents = new CommandLineDocuments();
         Printing = new CommandLinePrinting();
         DatabaseConnection = new CommandLineDatabaseConnection();
      }

      /// <summary>
      /// Gets or sets the complete command line string.
      /// </summary>
      public string CommandLine { get; set; }

      /// <summary>
      /// Gets or sets the documents options.
      /// </summary>
      public CommandLineDocuments Documents { get; set; }

      /// <summary>
      /// Gets or sets the printing options.
      /// </summary>
      public CommandLinePrinting Printing { get; set; }

      /// <summary>
      /// Gets or sets the database connection options.
      /// </summary>
      public CommandLineDatabaseConnection DatabaseConnection { get; set; }

   }
}
