/*
 * Mail settings serialized as XML: a Timeout attribute plus POP3 and SMTP child elements. Each is
 * created by the constructor, so none is null on a new instance.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Seagull.Integrations
{
    #region public class MailSetup
    /// <summary>
    /// 郵件設定。
    /// </summary>
    [Serializable]
    [XmlRoot("MailSetup")]
    public class MailSetup
    {
        #region 建構函數

        /// <summary>
        /// 預設設定。
        /// </summary>
        public MailSetup()
        {
            // This matches DefaultValue(100000), so XmlSerializer omits the attribute at that
            // value and reading XML without it keeps this value.
            Timeout = 100000;
            Pop3 = new Pop3Setup();
            Smtp = new SmtpSetup();
        }

        #endregion

        [XmlAttribute]
        [DefaultValue(100000)]
        public int Timeout { get; set; }

        [XmlElement(ElementName = "Pop3Setup")]
        public Pop3Setup Pop3 { get; set; }

        [XmlElement(ElementName = "SmtpSetup")]
        public SmtpSetup Smtp { get; set; }
    }
    #endregion
}
