/*
 * Holds outgoing mail server settings that are stored as XML, with the simple values as attributes
 * of a SmtpSetup root and the password as a nested element. The constructor's values match the
 * DefaultValue attributes on the simple settings, so XmlSerializer leaves any setting still at its
 * default out of the output.
 */
using Seagull.Framework.Encryption;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Seagull.Integrations {
    [Serializable]
    [XmlRoot("SmtpSetup")]
    public class SmtpSetup {
        public SmtpSetup() {
            MailServer = string.Empty;
            EmailAddressFrom = string.Empty;
            RequireAuthentication = false;
            UsePop3Setting = false;
            UserName = string.Empty;
            // Starts as an empty EncryptedString rather than null, so ShouldSerializePassword can
            // read its Value on a fresh instance.
            Password = new EncryptedString();
            // Equal to DefaultValue(25), so a setup that keeps port 25 writes no OutgoingPort
            // attribute.
            OutgoingPort = 25;

            // Reference: https://msdn.microsoft.com/en-us/library/system.net.mail.smtpclient.enablessl(v=vs.110).aspx
            // https://stackoverflow.com/questions/18376265/system-net-mail-smtpclient-enablessl-for-different-ports
            EnableSSL = false;
        }

        [XmlAttribute]
        [DefaultValue("")]
        public String MailServer { get; set; }

        [XmlAttribute]
        [DefaultValue("")]
        public String EmailAddressFrom { get; set; }

        [XmlAttribute]
        [DefaultValue(false)]
        public bool RequireAuthentication { get; set; }

        [DefaultValue(false)]
        [XmlAttribute]
        public bool UsePop3Setting { get; set; }


        [DefaultValue("")]
        [XmlAttribute]
        public String UserName { get; set; }

        [XmlElement]
        [DefaultValue("")]
        public Seagull.Framework.Encryption.EncryptedString Password { get; set; }

        [XmlAttribute]
        [DefaultValue(25)]
        public int OutgoingPort { get; set; }

        [DefaultValue(false)]
        [XmlAttribute]
        public bool EnableSSL { get; set; }

        /// <summary>
        /// XmlSerializer finds this method by its name and calls it before writing Password. A null
        /// or empty Value leaves the element out.
        /// </summary>
        public bool ShouldSerializePassword() {
            return !String.IsNullOrEmpty(this.Password.Value);
        }
    }
}
