/*
 * Describes a mail attachment whose content comes from a DataTarget, which is either inline text
 * or a file reached through a FileDataSystem. The constructors build or deep-copy that DataTarget,
 * force binary encoding when it is a file, and then pick a content type from the file extension.
 * Before sending, SubstituteVariables replaces variables in the text or the file path. Validate
 * checks the target and, once the path is resolved or validation is forced, checks that the file
 * exists and is readable. ToAttachments then turns the target into a single attachment, and
 * GetFileSystem and SetFileSystem reach the file's file system only for file targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Net.Mail;
using Seagull.Data.Core;
using Seagull.Repository.FileTargets;
using Seagull.Framework.Serialization;
using Seagull.Framework.Collections;
using Seagull.Repository;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("MailAttachmentDataTarget")]
    public class MailAttachmentDataTarget : MailAttachmentSource
    {
        /// <summary>
        /// Initializes a new instance of the MailAttachmentDataTarget class.
        /// </summary>
        public MailAttachmentDataTarget()
        {
            this.InitializeProperties_MailAttachmentDataTarget();
        }

        /// <summary>
        /// Initializes a new instance of the MailAttachmentDataTarget class.
        /// </summary>
        /// <param name="isFileDataSystem">Inform if the attachment is a file.</param>
        public MailAttachmentDataTarget(bool isFileDataSystem)
        {
            this.Source = new DataTarget();
            if (isFileDataSystem)
            {
                this.Source.DataSystem = new FileDataSystem
                {
                    Encoding = ActionTextEncoding.Binary
                };
                // The attachment's encoding is kept binary so it matches the encoding just given
                // to the file data system.
                this.ContentEncoding = ActionTextEncoding.Binary;
            }

            // The content type is computed last because it depends on the data system and encoding
            // chosen above; a target that is not a file gets Auto.
            this.ContentType = GetDefaultMailContentType(this);
        }

        /// <summary>
        /// Initializes a new instance of the MailAttachmentDataTarget class.
        /// </summary>
        /// <param name="copySource">Source of attachments to be copied.</param>
        /// <param name="isFileDataSystem">Inform if the attachment is a file.</param>
        public MailAttachmentDataTarget(MailAttachmentSource copySource, bool isFileDataSystem = false)
            : base(copySource)
        {
            if (copySource is MailAttachmentDataTarget)
            {
                // Copies the target by writing it to XML and reading it back, so this instance
                // gets its own DataTarget object instead of sharing the source's.
                this.Source = DataTarget.FromXML<DataTarget>((copySource as MailAttachmentDataTarget).Source.ToXML());
            }
            else
            {
                // When the copy source is not a MailAttachmentDataTarget, no target is copied and
                // an empty one is used.
                this.Source = new DataTarget();
            }
            // A non-file data system is replaced only when a file attachment is requested; an
            // existing FileDataSystem is kept along with its file.
            if (isFileDataSystem && !(this.Source.DataSystem is FileDataSystem))
            {
                this.Source.DataSystem = new FileDataSystem
                {
                    Encoding = ActionTextEncoding.Binary
                };
            }
            // This runs for both copied and newly created file systems, so a copied file target
            // whose encoding was text is forced to binary as well.
            if (this.Source.DataSystem is FileDataSystem)
            {
                ((this.Source.DataSystem as FileDataSystem)).Encoding = ActionTextEncoding.Binary;
                this.ContentEncoding = ActionTextEncoding.Binary;
            }
            this.ContentType = GetDefaultMailContentType(this);
        }

        /// <summary>
        /// Get a MailAttachment from the MailAttachmentSource to adding it to the MailMessage.
        /// </summary>
        internal override List<Attachment> ToAttachments()
        {
            var result = new List<Attachment>();

            // Exactly one attachment is produced, built by ToAttachment from Source and Name.
            result.Add(ToAttachment(Source, Name));

            return result;
        }

        internal override void SubstituteVariables(ActionContext actionContext)
        {
            // Text targets get variables replaced in their value and file targets in their path;
            // any other kind of target is not changed here.
            if (Source.IsText)
            {
                Source.Value = actionContext.Variables.SubstituteTwice(Source.Value);
            }
            else if (Source.DataSystem is FileDataSystem)
            {
                var fileTarget = (Source.DataSystem as FileDataSystem).File;

                fileTarget.Path = actionContext.Variables.SubstituteTwice((Source.DataSystem as FileDataSystem).File.Path);
            }
        }

        public override void Validate(bool alwaysValidate, string actionName)
        {
            // Base checks run first, so their failures are reported before any problem with the
            // data target.
            base.Validate(alwaysValidate, actionName);

            try
            {
                // ArgumentNullException maps to the empty-target message, and any other exception
                // maps to the invalid-target message carrying the original text; the specific
                // handler has to stay ahead of the general one.
                DataTarget.Validate(Source);
            }
            catch (ArgumentNullException)
            {
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_SendEmailAction_MailAttachmentDataTarget_EmptyDataTarget, actionName, Name);
            }
            catch (Exception argumentException)
            {
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_SendEmailAction_MailAttachmentSource_InvalidDataTarget, actionName, Name, argumentException.Message);
            }

            if (Source.DataSystem is FileDataSystem)
            {
                var fileDataSystem = Source.DataSystem as FileDataSystem;

                // A file data system with no file is rejected before its path is read.
                if (fileDataSystem.File == null)
                {
                    throw new InvalidIntegrationActionException(Properties.Resources.Msg_SendEmailAction_MailAttachmentDataTarget_InvalidEmptyFile, actionName, Name);
                }

                // A path that still holds unresolved variables cannot be checked yet, so the file
                // check is skipped unless alwaysValidate forces it.
                if (alwaysValidate || !DynamicConcurrentDictionary.HasUnresolvedVariables(fileDataSystem.File.Path))
                {
                    ValidateReadableFilePath(fileDataSystem.File, actionName);
                }
            }
        }

        /// <summary>
        /// Gets the file system where the attachment must exist.
        /// </summary>
        public override FileSystem GetFileSystem()
        {
            // Returns null for targets that are not files, so callers must handle a missing file
            // system.
            if (Source.DataSystem is FileDataSystem)
            {
                return (Source.DataSystem as FileDataSystem).File.FileSystem;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the file system where the attachment must exist.
        /// </summary>
        public override void SetFileSystem(FileSystem fileSystem)
        {
            // Does nothing for targets that are not files.
            if (Source.DataSystem is FileDataSystem)
            {
                (Source.DataSystem as FileDataSystem).File.FileSystem = fileSystem;
            }
        }

        /// <summary>
        /// Validate the content of a file to be readable.
        /// </summary>
        /// <param name="fileTarget">File to check.</param>
        /// <param name="actionName">Action name with issues.</param>
        private void ValidateReadableFilePath(FileTarget fileTarget, string actionName)
        {
            // Existence is checked before permissions, so a missing file gets its own message.
            if (!fileTarget.Exists)
            {
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_Action_InexistentFile, actionName, fileTarget.Path);
            }

            try
            {
                // If the permission lookup throws NotImplementedException, the check is skipped
                // and validation passes.
                if (!fileTarget.File.GetPermissions().HasFlag(RepositoryItemPermissions.Read))
                {
                    throw new InvalidIntegrationActionException(Properties.Resources.Msg_Action_InvalidFilePermissions, actionName, fileTarget.Path);
                }
            }
            catch (NotImplementedException)
            {
            }
        }

        /// <summary>
        /// Maps the file extension to a content type, ignoring case; unlisted extensions and all
        /// non-file targets get Auto. For example, report.PDF gives ApplicationPdf, while notes.rtf
        /// gives ApplicationRtf when the encoding is binary and TextRichText otherwise.
        /// </summary>
        public static MailContentType GetDefaultMailContentType(MailAttachmentDataTarget mailAttachmentDataTarget)
        {
            var dataTarget = mailAttachmentDataTarget.Source;
            if (dataTarget.DataSystem is FileDataSystem)
            {
                // GetExtension keeps the leading dot and only the last extension, so
                // archive.tar.zip is treated as .zip.
                var extension = System.IO.Path.GetExtension((dataTarget.DataSystem as FileDataSystem).File.Path);

                if (extension.Equals(".Pdf", StringComparison.InvariantCultureIgnoreCase))
                {
                    return MailContentType.ApplicationPdf;
                }
                else if (extension.Equals(".Rtf", StringComparison.InvariantCultureIgnoreCase))
                {
                    return (dataTarget.DataSystem as FileDataSystem).Encoding == ActionTextEncoding.Binary ?
                        MailContentType.ApplicationRtf :
                        MailContentType.TextRichText;
                }
                else if (extension.Equals(".Soap", StringComparison.InvariantCultureIgnoreCase))
                {
                    return MailContentType.ApplicationSoap;
                }
                else if (extension.Equals(".Zip", StringComparison.InvariantCultureIgnoreCase))
                {
                    return MailContentType.ApplicationZip;
                }
                else if (extension.Equals(".Html", StringComparison.InvariantCultureIgnoreCase))
                {
                    return MailContentType.TextHtml;
                }
                else if (extension.Equals(".txt", StringComparison.InvariantCultureIgnoreCase))
                {
                    return MailContentType.TextPlain;
                }
                else if (extension.Equals(".Xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    return MailContentType.TextXml;
                }
                else if (extension.Equals(".Gif", StringComparison.InvariantCultureIgnoreCase))
                {
                    return MailContentType.ImageGif;
                }
                else if (extension.Equals(".Jpg", StringComparison.InvariantCultureIgnoreCase))
                {
                    return MailContentType.ImageJpeg;
                }
                else if (extension.Equals(".Jpeg", StringComparison.InvariantCultureIgnoreCase))
                {
                    return MailContentType.ImageJpeg;
                }
                else if (extension.Equals(".Tiff", StringComparison.InvariantCultureIgnoreCase))
                {
                    return MailContentType.ImageTiff;
                }
                else if (extension.Equals(".exe", StringComparison.InvariantCultureIgnoreCase) ||
                         extension.Equals(".app", StringComparison.InvariantCultureIgnoreCase) ||
                         extension.Equals(".vb", StringComparison.InvariantCultureIgnoreCase) ||
                         extension.Equals(".scr", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Executable and script extensions are sent as generic octet streams.
                    return MailContentType.ApplicationOctet;
                }
            }

            return MailContentType.Auto;
        }

        /// <summary>
        /// Calling this on an existing instance replaces Source with a new empty DataTarget,
        /// discarding the configured one.
        /// </summary>
        public void InitializeProperties_MailAttachmentDataTarget()
        {
            this.Source = new DataTarget();
        }

        /// <summary>
        /// Gets or sets the Data target that will retrieve the integration data to send as attachment.
        /// </summary>
        [XmlElement]
        public DataTarget Source
        {
            get;
            set;
        }
    }
}
