using System;
using System.Xml;
using System.Xml.Serialization;
using Seagull.Framework;

namespace Seagull.Integrations
{
    #region public class ActionMessage
    /// <summary>
    /// Action 訊息。
    /// </summary>
    [Serializable]
    [XmlRoot("Message")]
    public class ActionMessage
    {
        #region 建構函數
        /// <summary>
        /// 沒有參數的建構函數。
        /// </summary>
        public ActionMessage()
        {
        }
        #endregion

        #region 屬性
        /// <summary>
        /// Action 的顯示名稱。
        /// </summary>
        [XmlElement]
        public string ActionName { get; set; }

        /// <summary>
        /// 訊息等級。
        /// </summary>
        [XmlElement]
        public ActionMessageLevel Level { get; set; }

        /// <summary>
        /// 訊息內容。
        /// </summary>
        [XmlElement]
        public string Text { get; set; }
        #endregion

        #region 方法

        /// <summary>
        /// 將 XML 轉換成 ActionMessasge。
        /// </summary>
        /// <param name="xml">XML 字串。</param>
        public static ActionMessage FromXML(string xml)
        {
            //檢查參數。
            if (String.IsNullOrEmpty(xml))
                throw new ArgumentException("The xml string must not be empty or null.");

            // ReadXml in ActionMessageCollection calls this once per element with that element's
            // outer XML. Empty input is rejected above.
            return Seagull.Framework.Serialization.Serializer.FromString<ActionMessage>(xml);
        }
        #endregion
    }
    #endregion
}
