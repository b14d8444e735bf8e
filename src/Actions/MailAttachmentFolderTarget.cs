/*
 * Turns every file in a repository folder into a mail attachment. Each file is read as binary
 * through its own FileDataSystem, and the shared base ToAttachment builds the attachment.
 * SubstituteVariables rewrites the folder path before use. Validate rejects an empty path and,
 * when the path can already be resolved, one that fails to resolve. Get/SetFileSystem read and
 * write the folder's file system, which every file reader then shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;
using System.Xml.Serialization;
using Seagull.Data.Core;
using Seagull.Framework;
using Seagull.Framework.Collections;
using Seagull.Framework.Data;
using Seagull.Framework.Serialization;
using Seagull.Integrations.Properties;
using Seagull.Repository;
using Seagull.Repository.FileTargets;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// 表示邮件附件的目标文件夹。
    /// </summary>
    [Serializable]
    [XmlRoot("MailAttachmentFolderTarget")]
    public class MailAttachmentFolderTarget : MailAttachmentSource
    {
        /// <summary>
        /// 初始化属性默认值。
        /// </summary>
        public void InitializeProperties_MailAttachmentFolderTarget()
        {
            Folder = new FolderTarget();
            // Binary content encoding stops the base ToAttachment from setting a CharSet on
            // attachments read from files.
            ContentEncoding = ActionTextEncoding.Binary;
        }

        /// <summary>
        /// 文件夹目标。
        /// </summary>
        [XmlElement]
        public FolderTarget Folder { get; set; }

        /// <summary>
        /// 创建当前类的新实例。
        /// </summary>
        public MailAttachmentFolderTarget()
        {
            InitializeProperties_MailAttachmentFolderTarget();
        }

        /// <summary>
        /// 创建当前类的新实例。
        /// </summary>
        /// <param name="copySource"></param>
        public MailAttachmentFolderTarget(MailAttachmentSource copySource)
            : base(copySource)
        {
            // The base constructor copies the common settings. From another folder target only
            // Path is carried over; other FolderTarget settings such as FileSystem are left as a
            // new FolderTarget has them.
            if (copySource is MailAttachmentFolderTarget)
            {
                Folder = new FolderTarget()
                    {
                        Path = (copySource as MailAttachmentFolderTarget).Folder.Path
                    };
            }
            else
            {
                Folder = new FolderTarget();
            }
            // This overrides whatever ContentEncoding the base copy took from the source, so
            // folder attachments are always binary.
            ContentEncoding = ActionTextEncoding.Binary;
        }

        /// <inheritdoc/>
        internal override List<Attachment> ToAttachments()
        {
            List<Attachment> attachments = new List<Attachment>();
            // Folder.Folder resolves the path to a repository folder. Each file returned becomes
            // one attachment, so an empty folder gives an empty list.
            foreach (RepositoryFile file in Folder.Folder.GetFiles())
            {
                var fileDataSystem = new FileDataSystem
                {
                    Encoding = ActionTextEncoding.Binary
                };
                // The reader uses the folder's file system, so the full name resolves in the same
                // repository that listed it.
                fileDataSystem.File.FileSystem = Folder.FileSystem;
                fileDataSystem.File.Path = file.FullName;

                DataTarget dataTarget = new DataTarget { DataSystem = fileDataSystem };
                // The data system gets the full path, but the attachment is named with the bare
                // file name. Because the DataSystem is a FileDataSystem, ToAttachment also fills
                // in the disposition dates and size.
                var attachment = ToAttachment(dataTarget, file.Name);
                attachments.Add(attachment);
            }
            return attachments;
        }

        /// <inheritdoc/>
        internal override void SubstituteVariables(ActionContext actionContext)
        {
            // Folder.Path is overwritten in place, so afterwards this instance holds the
            // substituted path rather than the template.
            Folder.Path = actionContext.Variables.SubstituteTwice(Folder.Path);
        }

        /// <inheritdoc/>
        public override void Validate(bool alwaysValidate, string actionName)
        {
            // The base check rejects an empty attachment Name before the folder path is looked at.
            base.Validate(alwaysValidate, actionName);

            if (string.IsNullOrWhiteSpace(Folder.Path))
                throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_MailAttachmentFolderTarget_FolderPathIsEmpty, actionName, Name);
            // A path that still holds unresolved variables is accepted unless alwaysValidate is
            // set. Resolving it is attempted only when it can be resolved now.
            if (alwaysValidate || !DynamicConcurrentDictionary.HasUnresolvedVariables(Folder.Path))
            {
                try
                {
                    // The value is read only to force the folder to resolve. Any exception from
                    // that is rethrown as an InvalidIntegrationActionException carrying the path
                    // and the original message.
                    var repositoryFolder = Folder.Folder;
                }
                catch (Exception ex)
                {
                    throw new InvalidIntegrationActionException(Resources.Msg_SendEmailAction_MailAttachmentFolderTarget_InvalidFolderPath, actionName, Folder.Path, ex.Message);
                }
            }
        }

        /// <inheritdoc/>
        public override FileSystem GetFileSystem()
        {
            return Folder.FileSystem;
        }

        /// <inheritdoc/>
        public override void SetFileSystem(FileSystem fileSystem)
        {
            Folder.FileSystem = fileSystem;
        }
    }
}
