/*
 * Decides when a stream read is complete by moving buffered characters into the read text up to
 * the end of a configured character sequence.
 */
using System;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Completes a read when the characters read end with CharacterSequence. The characters after
    /// the sequence stay buffered for the next read.
    /// </summary>
    [Serializable]
    [XmlRoot("CharacterSequenceStreamDataEvent")]
    public class CharacterSequenceStreamDataEvent : StreamDataEvent
    {
        [XmlAttribute]
        public string CharacterSequence { get; set; }

        public CharacterSequenceStreamDataEvent()
        {
            CharacterSequence = string.Empty;
        }

        public CharacterSequenceStreamDataEvent(string characterSequence)
        {
            CharacterSequence = characterSequence;
        }

        private bool EndsWithSequence()
        {
            int length = CharacterSequence.Length;
            if (StringRead.Length < length)
                return false;
            return StringRead.ToString(StringRead.Length - length, length) == CharacterSequence;
        }

        internal override bool ProcessData(bool bIsConnected)
        {
            int k = 0;
            lock (StringBuffer)
            {
                // Characters move one at a time, and the check runs before each one, so the move
                // stops right after the sequence. With "END", an empty read and a buffer of
                // "abENDxy", five characters move and "xy" stays buffered.
                for (; k < StringBuffer.Length && !EndsWithSequence(); k++)
                {
                    StringRead.Append(StringBuffer[k]);
                }
                StringBuffer.Remove(0, k);
            }
            // An empty sequence matches at once and moves nothing, so it is never reported as met.
            ConditionMet = !string.IsNullOrEmpty(CharacterSequence) && EndsWithSequence();
            return ConditionMet;
        }
    }
}
