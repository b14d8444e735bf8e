using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// This integration class is the event provided for the Integration Service to
    /// act on in the case were the Integration is triggered by certain character count 
    /// </summary>
    [Serializable]
    [XmlRoot("CharacterNumberStreamDataEvent")]
    public class CharacterNumberStreamDataEvent : StreamDataEvent
    {
        [XmlAttribute]
        public int CharacterCount { get; set; }
        /// <summary>
        /// This is the parameterless constructor used by XML serialization. The default count is
        /// Int32.MaxValue, so an actual count must be set.
        /// </summary>
        public CharacterNumberStreamDataEvent()
        {
            CharacterCount = Int32.MaxValue;
        }
        /// <summary>
        /// Alternate constructor to build Event instance
        /// </summary>
        public CharacterNumberStreamDataEvent(int charCount)
        {
            CharacterCount = charCount;
        }
        /// <summary>
        /// The method is invoked when a new piece of character is received by 
        /// Integration Service. It checks if the condition is met. When triggered, 
        /// the matched character sting content is copied to EventData
        /// </summary>
        internal override bool ProcessData(bool bIsConnected)
        {
            // Only the characters needed to reach CharacterCount are moved, and the rest stay
            // buffered. With a count of 5, 3 already read and "abcd" buffered, "ab" moves and "cd"
            // stays. A count of zero or less is met at once.
            int k = 0;
            lock (StringBuffer)
            {
                for ( ; k < StringBuffer.Length; k++)
                {
                    if (StringRead.Length >= CharacterCount)
                    {
                        break;
                    }
                    StringRead.Append(StringBuffer[k]);
                }
                StringBuffer.Remove(0, k);
            }
            ConditionMet = StringRead.Length >= CharacterCount;
            return ConditionMet;
        }
    }
}
