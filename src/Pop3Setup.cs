using Seagull.Framework.Encryption;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace Seagull.Integrations {
    [Serializable]
    [XmlRoot("Pop3Setup")]
    public class Pop3Setup {
        /// <summary>
        /// These values match the DefaultValue attributes, which XmlSerializer uses to skip writing
        /// them, so an omitted attribute reads back as the same value.
        /// </summary>
        public Pop3Setup() {
            MailServer = string.Empty;
            EmailAddress = string.Empty;
            UserName = string.Empty;
            Password = new EncryptedString();
            IncomingPort = 110;
            // true connects with implicit SSL, typically on port 995.
            EnableSSL = false;
        }

        [XmlAttribute]
        [DefaultValue("")]
        public String MailServer { get; set; }

        /// <summary>
        /// The mailbox's own address: the recipient of the test message and the sender when SMTP
        /// has none.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("")]
        public String EmailAddress { get; set; }

        [DefaultValue("")]
        [XmlAttribute]
        public String UserName { get; set; }

        [XmlElement]
        [DefaultValue("")]
        public Seagull.Framework.Encryption.EncryptedString Password { get; set; }

        [XmlAttribute]
        [DefaultValue(110)]
        public int IncomingPort { get; set; }

        [DefaultValue(false)]
        [XmlAttribute]
        public bool EnableSSL { get; set; }

        /// <summary>
        /// XmlSerializer finds this by name and writes the Password element only when its Value is
        /// non-empty; Password must not be null here.
        /// </summary>
        public bool ShouldSerializePassword() {
            return !String.IsNullOrEmpty(this.Password.Value);
        }
    }
}
