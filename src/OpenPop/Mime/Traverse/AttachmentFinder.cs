using System;
using System.Collections.Generic;

namespace OpenPop.Mime.Traverse
{
    /// <summary>
    /// Finds all attachments in a message.
    /// </summary>
    class AttachmentFinder : MultipleMessagePartFinder
    {
        /// <summary>
        /// Add message part to the result if they are attachments.
        /// </summary>
        /// <param name="messagePart">The message part to check</param>
        /// <returns>A list containing messagePart if it is an attachment, empty otherwise</returns>
        protected override List<MessagePart> CaseLeaf( MessagePart messagePart )
        {
            if( messagePart == null )
                throw new ArgumentNullException( "messagePart" );

            // Capacity is one because a leaf contributes at most itself.
            List<MessagePart> messageParts = new List<MessagePart>( 1 );

            // A leaf that is not an attachment yields an empty list rather than null, so results
            // can be merged without null checks.
            if( messagePart.IsAttachment )
                messageParts.Add( messagePart );

            return messageParts;
        }
    }
}
