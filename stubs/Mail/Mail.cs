// Stand-in for Seagull.BtSystem.Support.Mail: the settings enums of the Send E-mail action, as its
// callers use them.
using System;
using System.Net.Mail;

namespace Seagull.BtSystem.Support.Mail
{
    public enum MailMessageFormat
    {
        Text,
        Html,
        /// <summary>HTML when the body looks like HTML.</summary>
        Auto
    }

    /// <summary>
    /// Delivery status notifications; the values are those of System.Net.Mail.DeliveryNotificationOptions.
    /// </summary>
    [Flags]
    public enum MailDeliveryNotificationOptions
    {
        None = 0,
        OnSuccess = 1,
        OnFailure = 2,
        Delay = 4,
        Never = 0x08000000
    }

    public static class MailDeliveryNotificationOptionsExtension
    {
        public static DeliveryNotificationOptions ToDeliveryNotificationOptions(this MailDeliveryNotificationOptions options)
        {
            return (DeliveryNotificationOptions)options;
        }
    }
}
