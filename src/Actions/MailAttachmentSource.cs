/*
 * Base type for mail attachment sources. It holds the content type, name, encodings and transfer
 * encoding shared by all of them. Subclasses override ToAttachments, SubstituteVariables, Validate
 * and Get/SetFileSystem; the base versions return null or do nothing. ToAttachment is the common
 * step that turns a DataTarget's bytes or text into a System.Net.Mail.Attachment. Clone copies an
 * instance by serializing it and deserializing as its runtime type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Xml.Serialization;
using Seagull.Data.Core;
using Seagull.Framework;
using Seagull.Framework.Data;
using Seagull.Framework.Serialization;
using Seagull.Framework.Utility;
using Seagull.Integrations.Properties;
using Seagull.Repository;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// 表示邮件附件的源。
    /// </summary>
    [Serializable]
    [XmlRoot("MailAttachmentSource")]
    public class MailAttachmentSource
    {
        /// <summary>
        /// 初始化属性默认值。
        /// </summary>
        public void InitializeProperties_MailAttachmentSource()
        {
            ContentType = MailContentType.TextPlain;
            Name = StringUtility.EmptyString;
            NameEncoding = ActionTextEncoding.WindowsDefault;
            ContentEncoding = ActionTextEncoding.WindowsDefault;
            // The defaults are plain text, an empty name, WindowsDefault for both name and content
            // encoding, and Base64 transfer. Validate rejects the empty name until one is set.
            TransferEncoding = TransferEncoding.Base64;
        }

        /// <summary>
        /// 附件的内容类型。
        /// </summary>
        [XmlElement]
        [DefaultValue(MailContentType.TextPlain)]
        public MailContentType ContentType { get; set; }

        /// <summary>
        /// 附件的名称。
        /// </summary>
        [XmlAttribute]
        [DefaultValue(StringUtility.EmptyString)]
        public string Name { get; set; }

        /// <summary>
        /// 附件名称的编码方式。
        /// </summary>
        [DefaultValue(ActionTextEncoding.WindowsDefault)]
        [XmlAttribute]
        public ActionTextEncoding NameEncoding { get; set; }

        /// <summary>
        /// 附件内容的编码方式。
        /// </summary>
        [DefaultValue(ActionTextEncoding.WindowsDefault)]
        [XmlAttribute]
        public ActionTextEncoding ContentEncoding { get; set; }

        /// <summary>
        /// 附件的内容传输编码方式。
        /// </summary>
        [DefaultValue(TransferEncoding.Base64)]
        [XmlAttribute]
        public TransferEncoding TransferEncoding { get; set; }

        /// <summary>
        /// 创建当前类的新实例。
        /// </summary>
        public MailAttachmentSource()
        {
            InitializeProperties_MailAttachmentSource();
        }

        /// <summary>
        /// 创建当前类的新实例。
        /// </summary>
        /// <param name="source">源对象。</param>
        public MailAttachmentSource(MailAttachmentSource source)
        {
            // The copy constructor does not call InitializeProperties_MailAttachmentSource; all
            // five settings come from the source instead.
            ContentType = source.ContentType;
            Name = source.Name;
            NameEncoding = source.NameEncoding;
            ContentEncoding = source.ContentEncoding;
            TransferEncoding = source.TransferEncoding;
        }

        /// <summary>
        /// 转换为邮件附件的集合。
        /// </summary>
        /// <returns></returns>
        internal virtual List<Attachment> ToAttachments()
        {
            // The base returns null rather than an empty list, so a caller holding a plain
            // MailAttachmentSource gets null.
            return null;
        }

        /// <summary>
        /// 替换此对象的变量。
        /// </summary>
        /// <param name="actionContext"></param>
        internal virtual void SubstituteVariables(ActionContext actionContext)
        {
        }

        /// <summary>
        /// 校验附件目标。
        /// </summary>
        /// <param name="alwaysValidate">始终校验。</param>
        /// <param name="actionName"></param>
        public virtual void Validate(bool alwaysValidate, string actionName)
        {
            // Only a blank Name is checked here. Subclasses call this first and then add their own
            // checks.
            if (string.IsNullOrWhiteSpace(Name))
                throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_MailAttachmentSource_EmptyName, actionName);
        }

        /// <summary>
        /// 转换为邮件附件。
        /// </summary>
        /// <param name="dataTarget"></param>
        /// <param name="name">附件名。</param>
        /// <returns></returns>
        public virtual Attachment ToAttachment(DataTarget dataTarget, string name)
        {
            byte[] bytes = null;
            // When neither bytes nor a value is present, the attachment is created with empty
            // content rather than failing.
            if (dataTarget.ValueBytes == null && dataTarget.Value == null) bytes = new byte[] { };
            else
            {
                // Raw ValueBytes win when present. Otherwise Value is cast to string and encoded
                // with ContentEncoding, and a non-string Value makes the cast throw
                // InvalidCastException.
                bytes = dataTarget.ValueBytes ?? ContentEncoding.ToSystemTextEncoding().GetBytes((string)dataTarget.Value);
            }
            // The attachment owns the MemoryStream; disposing the Attachment disposes its content
            // stream.
            var attachment = new Attachment(new MemoryStream(bytes), ContentType.ToSystemContentType(dataTarget));
            attachment.Name = name;
            attachment.NameEncoding = NameEncoding.ToSystemTextEncoding();
            attachment.TransferEncoding = TransferEncoding;
            if (ContentEncoding != ActionTextEncoding.Binary)
            {
                attachment.ContentType.CharSet = ContentEncoding.ToSystemTextEncoding().WebName;
            }

            var fileDataSystem = dataTarget.DataSystem as FileDataSystem;
            // Only file-backed data gets disposition metadata. Other data targets keep the
            // Attachment's default disposition.
            if (fileDataSystem != null)
            {
                // Each file property is read in its own try, so one that cannot be read leaves the
                // others set. Failures are dropped silently.
                try
                {
                    attachment.ContentDisposition.CreationDate = fileDataSystem.File.File.FileInfo.CreationTime;
                }
                catch { }
                try
                {
                    attachment.ContentDisposition.ModificationDate = fileDataSystem.File.File.FileInfo.LastWriteTime;
                }
                catch { }
                try
                {
                    attachment.ContentDisposition.ReadDate = fileDataSystem.File.File.FileInfo.LastAccessTime;
                }
                catch { }
                try
                {
                    attachment.ContentDisposition.Size = fileDataSystem.File.File.FileInfo.Length;
                }
                catch { }
                // The disposition is marked as an attachment, and its FileName repeats the
                // attachment name, so the receiver sees the same name in both places.
                attachment.ContentDisposition.DispositionType = DispositionTypeNames.Attachment;
                attachment.ContentDisposition.FileName = name;
            }

            return attachment;
        }

        /// <summary>
        /// 克隆一个对象。
        /// </summary>
        /// <returns></returns>
        /// <remarks>返回的实例已经经过序列化和反序列化的处理。</remarks>
        public virtual MailAttachmentSource Clone()
        {
            // The instance is serialized once and read back as its runtime type. Only
            // MailAttachmentDataTarget and MailAttachmentFolderTarget are handled, so any other
            // type, the base included, clones to null.
            string s = Serializer.ToString(this);
            if (this is MailAttachmentDataTarget)
            {
                return Serializer.FromString<MailAttachmentDataTarget>(s);
            }
            else if (this is MailAttachmentFolderTarget)
            {
                return Serializer.FromString<MailAttachmentFolderTarget>(s);
            }
            return null;
        }

        /// <summary>
        /// 获取文件系统。
        /// </summary>
        /// <returns></returns>
        public virtual FileSystem GetFileSystem()
        {
            // The base has no file system and ignores SetFileSystem. Only subclasses that read
            // from a repository return one.
            return null;
        }

        /// <summary>
        /// 设置文件系统。
        /// </summary>
        /// <param name="fileSystem"></param>
        public virtual void SetFileSystem(FileSystem fileSystem)
        {
        }
    }
}
