/*
 * Converts between integer code pages, the ActionTextEncoding enum and System.Text.Encoding
 * objects. Default resolves to the machine's default encoding. Binary has no text encoding of its
 * own, so it falls back to the default whenever a text encoding is needed.
 */
using System;
using System.Text;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations
{
    public static class ActionTextEncodingExtension
    {
        /// <exception cref="ArgumentException"><paramref name="codepage" /> is not defined in <see cref="ActionTextEncoding" />.</exception>
        public static ActionTextEncoding ToActionTextEncoding(this int codepage)
        {
            // Only integers declared as enum members are accepted, so an arbitrary code page
            // number throws instead of being cast through.
            if (Enum.IsDefined(typeof(ActionTextEncoding), codepage))
            {
                return (ActionTextEncoding)codepage;
            }
            else 
            {
                throw new ArgumentException(string.Format(Resources.Msg_TextEncoding_Unsupported_CodePage, codepage));
            }
        }

        public static int ToCodePage(this ActionTextEncoding encoding)
        {
            if (encoding == ActionTextEncoding.Default)
            {
                return Encoding.Default.CodePage;
            }
            else
            {
                return (int)encoding;
            }
        }

        public static Encoding ToSystemTextEncoding(this ActionTextEncoding encoding)
        {
            if (encoding == ActionTextEncoding.Default || encoding == ActionTextEncoding.Binary)
            {
                return Encoding.Default;
            }
            else
            {
                // GetEncoding throws for code pages the runtime cannot provide, and the serial
                // port validation relies on that.
                return Encoding.GetEncoding((int)encoding);
            }
        }
    }
}
