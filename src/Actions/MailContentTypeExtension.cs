/*
 * Maps MailContentType values to MIME content types and sorts them into text and binary kinds. For
 * an explicit type, ToSystemContentType builds the MIME type from the member's user string. For
 * Auto, it reads the data target's file extension and, if that gives no match, falls back to
 * text/plain or application/octet-stream by the target's IsText flag. IsTextType and IsBinaryType
 * are separate switches, and Auto, ApplicationRtf and ApplicationSoap give false from both, so a
 * false from one does not imply true from the other.
 */
using System;
using System.Linq;
using System.Text;
using Seagull.Framework.Extensions;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// This class provides extension method for each enumerate type within it's namespace.
    /// </summary>
    public static class MailContentTypeExtension
    {
        #region Public members

        /// <summary>
        /// Convert the mail content type to the equivalent System's content type.
        /// </summary>
        /// <param name="mailContentType"></param>
        /// <param name="dataTarget">Used for Auto mail data type.</param>
        /// <returns></returns>
        public static System.Net.Mime.ContentType ToSystemContentType(this MailContentType mailContentType, DataTarget dataTarget)
        {
            // Any explicit type returns here without reading dataTarget, so only Auto needs a
            // usable data target.
            if (mailContentType != MailContentType.Auto)
            {
                // The member's user string must parse as a MIME type such as "type/subtype", since
                // the ContentType constructor throws FormatException for a string it cannot parse.
                return new System.Net.Mime.ContentType(mailContentType.ToUserString() );
            }

            // Auto detect the type and get the MIME accordingly.

            FileDataSystem dataSystem = dataTarget.DataSystem as FileDataSystem;
            // Only file-backed targets have an extension to inspect; for any other data system the
            // as-cast gives null and control goes straight to the IsText fallback below.
            if(dataSystem != null)
            {
                // GetExtension keeps the leading dot, so each comparison includes it; e.g.
                // "label.PDF" yields ".PDF", which matches ".Pdf" because case is ignored, while
                // an unlisted extension such as ".csv", or a name with none (empty string), falls
                // through every branch.
                string extension = System.IO.Path.GetExtension( dataSystem.File.Path );
                if( extension.Equals(".Pdf", StringComparison.InvariantCultureIgnoreCase) )
                {
                    return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Application.Pdf );
                }
                else if( extension.Equals(".Rtf", StringComparison.InvariantCultureIgnoreCase) )
                {
                    // RTF is the one extension whose MIME type depends on encoding: binary-encoded
                    // data goes out as application/rtf, any other encoding as text/richtext.
                    if(dataSystem.Encoding == ActionTextEncoding.Binary )
                    {
                        return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Application.Rtf );
                    }
                    else
                    {
                        return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Text.RichText );
                    }
                }
                else if( extension.Equals(".Soap", StringComparison.InvariantCultureIgnoreCase) )
                {
                    return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Application.Soap );
                }
                else if( extension.Equals(".Zip", StringComparison.InvariantCultureIgnoreCase) )
                {
                    return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Application.Zip );
                }
                else if( extension.Equals(".Html", StringComparison.InvariantCultureIgnoreCase) )
                {
                    return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Text.Html );
                }
                else if( extension.Equals(".txt", StringComparison.InvariantCultureIgnoreCase) )
                {
                    return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Text.Plain );
                }
                else if( extension.Equals(".Xml", StringComparison.InvariantCultureIgnoreCase) )
                {
                    return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Text.Xml );
                }
                else if( extension.Equals(".Gif", StringComparison.InvariantCultureIgnoreCase) )
                {
                    return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Image.Gif );
                }
                else if( extension.Equals(".Jpg", StringComparison.InvariantCultureIgnoreCase) )
                {
                    // Both ".jpg" and ".jpeg" map to image/jpeg.
                    return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Image.Jpeg );
                }
                else if( extension.Equals(".Jpeg", StringComparison.InvariantCultureIgnoreCase) )
                {
                    return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Image.Jpeg );
                }
                else if( extension.Equals(".Tiff", StringComparison.InvariantCultureIgnoreCase) )
                {
                    return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Image.Tiff );
                }
            }

            //text except the above cases
            if (dataTarget.IsText)
            {
                // Reached for Auto when the target is not file-backed or its extension matched
                // nothing above; IsText alone then picks text/plain over application/octet-stream.
                return new System.Net.Mime.ContentType( System.Net.Mime.MediaTypeNames.Text.Plain );
            }

            // Final default for non-text data of unknown kind.
            return new System.Net.Mime.ContentType(System.Net.Mime.MediaTypeNames.Application.Octet);
        }

        /// <summary>
        /// Check if the mail content type is a text type.
        /// </summary>
        /// <param name="mailContentType"></param>
        /// <returns></returns>
        public static bool IsTextType(this MailContentType mailContentType)
        {
            // Only the four Text* members count as text; Auto counts as not text because its
            // actual type is resolved only later, by ToSystemContentType, and any member not
            // listed also falls to false.
            switch (mailContentType)
            {
                case MailContentType.Auto:
                case MailContentType.ApplicationOctet:
                case MailContentType.ApplicationPdf:
                case MailContentType.ApplicationRtf:
                case MailContentType.ApplicationSoap:
                case MailContentType.ApplicationZip:
                    return false;

                case MailContentType.TextHtml:
                case MailContentType.TextPlain:
                case MailContentType.TextRichText:
                case MailContentType.TextXml:
                    return true;

                case MailContentType.ImageGif:
                case MailContentType.ImageJpeg:
                case MailContentType.ImageTiff:
                    return false;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Check if the mail content type is a binary type.
        /// </summary>
        /// <param name="mailContentType"></param>
        /// <returns></returns>
        public static bool IsBinaryType(this MailContentType mailContentType)
        {
            // Only Octet, Pdf, Zip and the three Image* members count as binary; Rtf and Soap are
            // neither binary here nor text in IsTextType, and Auto or any unlisted member returns
            // false.
            switch (mailContentType)
            {
                case MailContentType.Auto:
                    return false;

                case MailContentType.ApplicationOctet:
                case MailContentType.ApplicationPdf:
                    return true;

                case MailContentType.ApplicationRtf:
                case MailContentType.ApplicationSoap:
                    return false;

                case MailContentType.ApplicationZip:
                    return true;

                case MailContentType.TextHtml:
                case MailContentType.TextPlain:
                case MailContentType.TextRichText:
                case MailContentType.TextXml:
                    return false;

                case MailContentType.ImageGif:
                case MailContentType.ImageJpeg:
                case MailContentType.ImageTiff:
                    return true;

                default:
                    return false;
            }
        }

   #endregion
    }

 
}
