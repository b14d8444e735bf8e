using System;
using Seagull.Framework;
using Seagull.Framework.Extensions;
using Seagull.Framework.Logging;
using Seagull.Framework.Utility;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations
{
    /// <summary>
    /// Provides helper functions for printer settings management.
    /// </summary>
    public static class PrinterHelper
    {
        #region Class Variables

        /// <summary>
        /// Represents internal log instance.
        /// </summary>
        private static Log _log = new Log();

        #endregion

        #region Class Methods

        /// <summary>
        /// Gets the name of default system printer.
        /// </summary>
        /// <returns>
        /// The name of default system printer.
        /// </returns>
        public static string GetDefaultPrinterName()
        {
            try
            {
                return PrinterUtility.GetDefaultPrinterName();
            }
            catch (Exception exception)
            {
                // The failure is reported through a localized resource message that includes the
                // flattened message of the inner exception.
                string message = string.Format(Resources.Msg_GetDefaultPrinterNameFailed, exception.FlattenMessage());
                // The original exception is kept as the inner exception so callers can still reach
                // the platform error.
                throw new Exception(message, exception);
            }
        }

        /// <summary>
        /// Gets the default system printer's model.
        /// </summary>
        /// <returns>
        /// A string contains the default system printer the model.
        /// </returns>
        public static string GetDefaultPrinterModel()
        {
            try
            {
                // Both the name lookup and the model lookup sit inside the try, so a failure in
                // either one is wrapped.
                return PrinterUtility.GetPrinterModel(PrinterUtility.GetDefaultPrinterName());
            }
            catch (Exception exception)
            {
                // The catch block queries the default printer name again to put it in the message;
                // if that call throws, its exception escapes in place of the wrapped one.
                string message = string.Format(Resources.Msg_GetDefaultPrinterModelFailed, PrinterUtility.GetDefaultPrinterName(), exception.FlattenMessage());
                throw new Exception(message, exception);
            }
        }

        /// <summary>
        /// Gets the default system printer's printing port.
        /// </summary>
        /// <returns>
        /// A string contains the default system printer the printing port.
        /// </returns>
        public static string GetDefaultPrinterPort()
        {
            try
            {
                return PrinterUtility.GetPrinterPort(PrinterUtility.GetDefaultPrinterName());
            }
            catch (Exception exception)
            {
                // The catch block looks up the printer name again, so the same rule applies as for
                // the model lookup.
                string message = string.Format(Resources.Msg_GetDefaultPrinterPortFailed, PrinterUtility.GetDefaultPrinterName(), exception.FlattenMessage());
                throw new Exception(message, exception);
            }
        }

        #endregion
    }
}
