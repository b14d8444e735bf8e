using System;
using System.Net.Mime;

namespace OpenPop.Mime.Header
{
    /// <summary>
    /// <see href="http://tools.ietf.org/html/rfc2045#section-6.1">RFC 2045, Section 6.1</see> defines two mechanisms for encoding arbitrary binary content for transmission via email.
    /// </summary>
    /// <remarks>
    /// Because <see cref="System.Net.Mime.TransferEncoding.SevenBit"/> and <see cref="System.Net.Mime.TransferEncoding.EightBit"/> are essentially identical, they are
    /// referred to again as <strong>7bit data</strong> in the <see cref="ContentTransferEncoding.SevenBit"/>."
    /// </remarks>
    internal static class SystemTransferEncodingExtension
    {
        ///<summary>
        /// Convert this <see cref="System.Net.Mime.TransferEncoding"/> to a <see cref="ContentTransferEncoding"/>
        ///</summary>
        internal static ContentTransferEncoding ToContentTransferEncoding(this TransferEncoding transferEncoding)
        {
            switch (transferEncoding)
            {
                // EightBit, Unknown and any unlisted value all fall back to QuotedPrintable, so
                // the method always returns a value and never throws.
                case TransferEncoding.QuotedPrintable:
                    return ContentTransferEncoding.QuotedPrintable;
                case TransferEncoding.Base64:
                    return ContentTransferEncoding.Base64;
                case TransferEncoding.SevenBit:
                    return ContentTransferEncoding.SevenBit;
                // Unknown is listed explicitly but gives the same result as the fallback below.
                case TransferEncoding.Unknown:
                    return ContentTransferEncoding.QuotedPrintable;
            }

            return ContentTransferEncoding.QuotedPrintable;
        }
    }
}
