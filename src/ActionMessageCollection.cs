using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using Seagull.Framework;
using Seagull.Framework.Serialization;

namespace Seagull.Integrations
{
    #region public class ActionMessageCollection
    /// <summary>
    /// Action 訊息集合。
    /// </summary>
    [Serializable]
    [XmlRoot("Messages")]
    public class ActionMessageCollection : IXmlSerializable
    {
        #region 實作欄位

        #region _syncList
        /// <summary>
        /// 存取訊息清單的鎖定物件。
        /// </summary>
        private object _syncList = new object();
        #endregion

        #region _messageList
        /// <summary>
        /// 保存Action 訊息清單。
        /// </summary>
        private List<ActionMessage> _messageList = new List<ActionMessage>();
        #endregion

        #endregion

        #region 建構函數

        /// <summary>
        /// 沒有參數的建構函數。
        /// </summary>
        public ActionMessageCollection()
            : base()
        {
        }

        #endregion

        #region 屬性

        /// <summary>
        /// 取得 Action 訊息個數。
        /// </summary>
        [XmlAttribute]
        public int Count
        {
            get
            {
                //使用 lock 以避免多執行緒下同時存取訊息清單。
                int result;
                // Every read and write of _messageList in this class goes through _syncList,
                // except the XML methods.
                lock (this._syncList)
                {
                    result = this._messageList.Count();
                }

                return result;
            }
        }

        /// <summary>
        /// 取得 Action 執行時收集到的錯誤訊息。
        /// </summary>
        [XmlElement]
        public string LastErrorMessage
        {
            get
            {
                //使用 lock 以避免多執行緒下同時存取訊息清單。
                string result;
                lock (this._syncList)
                {
                    // Only Error messages count. For example, Info a, Error b, Info c gives b.
                    IEnumerable<ActionMessage> errorMessages =
                        this._messageList.Where(p => p.Level == ActionMessageLevel.Error);

                    ActionMessage lastErrorMessage;
                    // A list with no error message gives an empty text.
                    if (errorMessages != null && errorMessages.Count() > 0
                     && (lastErrorMessage = errorMessages.Last()) != null)
                    {
                        result = lastErrorMessage.Text;
                    }
                    else
                    {
                        result = string.Empty;
                    }
                }
                return result;
            }
        }
        #endregion

        #region 方法
        /// <summary>
        /// 新增訊息到列表末端。
        /// </summary>
        public void Add(ActionMessage message)
        {
            //使用 lock 以避免多執行緒下同時存取訊息清單。
            lock (this._syncList)
            {
                this._messageList.Add(message);
            }
        }

        /// <summary>
        /// 清除所有訊息。
        /// </summary>
        public void Clear()
        {
            lock (this._syncList)
            {
                this._messageList.Clear();
            }
        }

        /// <summary>
        /// 將目前 ActionMessageCollection 轉換為泛型 List。
        /// </summary>
        /// <returns>泛型 List。</returns>
        public List<ActionMessage> ToList()
        {
            //使用 lock 以避免多執行緒下同時存取訊息清單。
            List<ActionMessage> result;
            lock (this._syncList)
            {
                // Returns a copy, so callers can iterate it without holding the lock.
                result = this._messageList.ToList();
            }
            return result;
        }

        /// <summary>
        /// 對 ActionMessageCollection 的每個項目執行指定的動作。
        /// </summary>
        /// <param name="itemAction">要在每個項目上執行的 Action 委派。</param>
        public void ForEach(Action<ActionMessage> itemAction)
        {
            //使用 lock 以避免多執行緒下同時存取訊息清單。
            lock (this._syncList)
            {
                // The lock is held while itemAction runs and is re-entrant on the same thread. The
                // callback must not call Add or Clear on this collection, or the list changes
                // mid-enumeration and throws.
                foreach (ActionMessage message in this._messageList)
                {
                    itemAction(message);
                }
            }
        }
        #endregion

        #region IXmlSerializable 實作
        /// <summary>
        /// 取得 XML 結構描述，固定回覆 null。
        /// </summary>
        public XmlSchema GetSchema()
        {
            return null;
        }
        /// <summary>
        /// 把類別轉換成 XML。
        /// </summary>
        /// <param name="writer">要寫入的 XmlWriter。</param>
        public void WriteXml(XmlWriter writer)
        {
            // ReadXml does not read this attribute. The count comes from the child elements.
            writer.WriteAttributeString("Count", this.Count.ToString());

            //如果有記錄。
            if (this._messageList.Count > 0)
            {
                //將每個記錄轉換成 XML。
                foreach (ActionMessage message in this._messageList)
                {
                    Serializer.WriteObject(writer, message);
                }
            }
        }
        /// <summary>
        /// 把 XML 轉換成類別。
        /// </summary>
        /// <param name="reader">要讀取的 XmlReader。</param>
        public void ReadXml(XmlReader reader)
        {
            //跳到有內容的節點。
            reader.MoveToContent();

            //檢查是否是空物件。
            if (reader.IsEmptyElement)
            {
                // Consumes the empty wrapper so the caller's reader moves past it.
                reader.Read();
                return;
            }

            //跳過根元素。
            reader.Read();
            //如果不到檔尾。
            while (!reader.EOF)
            {
                //檢查不同元素。
                switch (reader.Name)
                {
                    //如果是 ActionMessage。
                    case "ActionMessage":
                        //如果是起始節點。
                        if (reader.IsStartElement())
                        {
                            //取出 ActionMessage（為 xml 文字列）。
                            string xml = reader.ReadOuterXml();
                            //把文字轉換成 ActionMessage 物件。
                            ActionMessage message = ActionMessage.FromXML(xml);
                            //把轉換後的物件加入列表。
                            this._messageList.Add(message);
                        }
                        //換下一個節點。
                        else
                        {
                            // ReadOuterXml in the start branch already moves past the element.
                            // Only end tags need this explicit Read.
                            reader.Read();
                        }
                        break;

                    //如果是 Messages。
                    case "Messages":
                        //如果是起始節點。
                        if (reader.IsStartElement())
                        {
                            //不用做，繼續下一個。
                        }
                        //如果是結束節點。
                        else
                        {
                            //換下一個節點後離開。
                            reader.Read();
                            // The closing Messages tag is consumed before returning, leaving the
                            // reader after this element.
                            return;
                        }
                        break;

                    //其他。
                    default:
                        //換下一個節點。
                        reader.Read();
                        break;
                }
            }
        }
        #endregion
    }
    #endregion
}
