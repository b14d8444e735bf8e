using System;
using System.Linq;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Represents the action to take when the calling application detects
    /// an email sent to a monitored email account. 
    /// You can choose to delete it from the open email account, or forward it 
    /// and then delete it. The purpose of this setting is to prevent the mail
    /// from being listed again the next time you use a file trigger or event
    /// row action to check the email account. 
    /// </summary>
    [Serializable]
    public enum EmailArrivalAction
    {
        /// <summary>
        /// Only delete email restant on email server
        /// </summary>
        [XmlEnum()]
        Delete,
        /// <summary>
        /// Forward email to oneor more address and then delete email restant on email server
        /// </summary>
        [XmlEnum()]
        ForwardAndDelete
    }
}
