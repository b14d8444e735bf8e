using System;
using Seagull.Framework.Encryption;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Seagull.Integrations
{
    /// <summary>
    /// This class contains the credentials of a particular user account.
    /// </summary>
    [Serializable]
    [XmlRoot("Credentials")]
    public class ActionCredentials
    {
        /// <summary>
        /// Password starts as an empty EncryptedString, so ShouldSerializePassword can read its
        /// Value on a new instance.
        /// </summary>
        public ActionCredentials()
        {
            UserName = String.Empty;
            Password = new EncryptedString();
            Domain = String.Empty;
        }

        /// <summary>
        /// Gets or sets the domain of the user account.
        /// </summary>
        [DefaultValue("")]
        [XmlAttribute]
        public string Domain { get; set; }

        /// <summary>
        /// Gets or sets the user name of the user account.
        /// </summary>
        [XmlAttribute]
        [DefaultValue("")]
        public string UserName { get; set; }

        /// <summary>
        /// Gets the full username with domain and username
        /// </summary>
        public string FullUserName
        {
            get 
            {
                string domain;

                if (!String.IsNullOrEmpty(Domain))
                {
                    domain = Domain + @"\";
                }
                else
                {
                    // With no domain, the local machine name is used instead, so UserName "bob" on
                    // machine "PC1" gives "PC1\bob".
                    domain = System.Environment.MachineName + @"\";
                }

                domain += UserName;
                return domain; 
            }
        }

        /// <summary>
        /// Gets or sets the password of the user account.
        /// </summary>
        [XmlElement]
        public EncryptedString Password { get; set; }

        /// <summary>
        /// XmlSerializer calls this by naming convention, so the Password element is written only
        /// when it holds a value.
        /// </summary>
        public bool ShouldSerializePassword()
        {
            return !String.IsNullOrEmpty(Password.Value);
        }
    }

    public static class ActionCredentialsExtension
    {
        /// <summary>
        /// Determines whether the credentials are present and hold a user name.
        /// </summary>
        public static bool IsValid(this ActionCredentials credentials)
        {
            // A user name made only of whitespace counts as invalid.
            return credentials != null && !String.IsNullOrWhiteSpace(credentials.UserName);
        }
    }
}
