using System;
using System.Collections.Generic;
using OpenPop.Mime;
using OpenPop.Pop3;
using OpenPop.Pop3.Exceptions;
using OpenPop;

namespace OpenPop.Mime.Traverse
{
    #region Class MultipleMessagePartFinder
    /// <summary>
    /// This visitor implements a A visitor pattern, that finds multiple message parts in a MIME message
    /// </summary>
    public abstract class MultipleMessagePartFinder : AnswerMessageTraverser<List<MessagePart>>
    {
        /// <summary>
        /// Implements a reducer for the list. Simply concatenates all found list
        /// </summary>
        /// <param name="leafAnswers">List of list of MessageParts to return</param>
        /// <returns>A new list containing all message parts in all the lists of <paramref name="leafAnswers"/></returns>
        protected override List<MessagePart> MergeLeafAnswers(List<List<MessagePart>> leafAnswers)
        {
            if (leafAnswers == null) throw new ArgumentNullException("leafAnswers");

            // Lists are appended in the order the leaves were visited, and duplicates are kept.
            var res = new List<MessagePart>();
            foreach (var list in leafAnswers)
            {
                res.AddRange(list);
            }
            return res;
        }
    }
    #endregion /* MultipleMessagePartFinder class */

    #region TextVersionFinder
    /// <summary>
    /// This class is used as a helper for finding ALL of the Text bodies of a MessagePart.
    /// </summary>
    /// <remarks>
    /// This class is based upon the OpenPop version of TextVersionFinder.
    /// That version will find ONE version of the text of a MIME message;
    /// this one finds multiple.
    /// </remarks>
    class TextVersionFinder : MultipleMessagePartFinder
    {
        /// <summary>
        /// Takes a <see cref="MessagePart"/> and tests if it is a leaf and has a content type of either text/plain or text/html.
        /// If it is a leaf, it should be a body of the message.
        /// </summary>
        /// <param name="messagePart">The <see cref="MessagePart"/> to test and see if it is a text part of the message</param>
        /// <returns>A list with a part that is the text body, if the <paramref name="messagePart"/> was a text part.
        ///            An empty list is returned otherwise.</returns>
        protected override List<MessagePart> CaseLeaf(MessagePart messagePart)
        {
            if (messagePart == null) throw new ArgumentNullException("messagePart");

            // Capacity is 1 because a leaf yields at most one part.
            var parts = new List<MessagePart>(1);

            // A non-text leaf returns an empty list, so it adds nothing when the lists are merged.
            if (messagePart.IsText)
            {
                parts.Add(messagePart);
            }

            return parts;
        }
    }
    #endregion /* TextVersionFinder class */
}
