using System.Text;
using System.Threading;
using System.Xml.Serialization;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// An ExternalDataInterface event object that holds the information read from an external 
    /// data interface (and any other state information required) and contains the
    /// ProcessEvent() method that tells what to do after the receive is complete.
    /// </summary>
    [System.Serializable]  // Has to be here because this class is inherited by other serializable classes
    public abstract class StreamDataEvent : System.ICloneable   // Because this is the base class for the MessageEvent it must have a default public ctor to deserialize
    {
        /// <summary>
        /// Process the currently loaded StringBuffer to see if the pattern the Criteria should end the read and 
        /// continue on in the task.
        /// </summary>
        /// <param name="bIsConnected">(true/false) See abstract class description for what this means to the subclasses.</param>
        /// <returns>The truth value of the condition the Event is looking for being met yes/no.</returns>
        internal abstract bool ProcessData(bool bIsConnected);

        /// <summary>
        /// A public parameterless constructor is required for XML deserialization of the derived
        /// classes.
        /// </summary>
        public StreamDataEvent():base()
        {
            // configure the boilerplate stuff 
            StringRead = new StringBuilder();
            StringBuffer = new StringBuilder();
            // Starts unsignaled. Each Set releases a single waiter, and the event then resets
            // itself.
            DataArrivedEvent = new AutoResetEvent(false);
        }

        /// <summary>
        /// Gets the data that has been taken from the buffer while checking the event condition.
        /// </summary>
        [XmlIgnore]
        protected internal StringBuilder StringRead { get; protected set; }

        /// <summary>
        /// Gets a buffer containing the actual data read from the interface (one character at a time until 
        /// the event condition is met).  <see cref="AutoResetEvent"/> Events are longer lived than StringRead 
        /// and allow messages to accumulate in the background for later processing.
        /// </summary>
        [XmlIgnore]
        protected internal StringBuilder StringBuffer { get; protected set; }

        /// <summary>
        /// Gets or sets whether the event condition has been met.
        /// </summary>
        /// <value>
        /// true if the condition has been met; false while still waiting for it.
        /// </value>
        [XmlIgnore]
        protected internal bool ConditionMet { get; protected set; }

        /// <summary>
        /// Gets or sets the number of bytes in the buffer to retrieve when the interface type is "BYTE". Unused otherwise. <para/>
        /// <see cref="MessageEvent"/>
        /// </summary>
        [XmlIgnore]
        protected internal int ReceivedDataBytes { get; set; }

        /// <summary>
        /// Gets or sets an <see cref="AutoResetEvent"/> event object that can wait for data to arrive on the buffer
        /// </summary>
        [XmlIgnore]
        public AutoResetEvent DataArrivedEvent { get; protected internal set; }

        /// <summary>
        /// Gets or sets the <see cref="System.Text.Decoder"/> saved for this event to ensure the previous parts of a 
        /// partial byte are preserved in case the message events are broken up into parts.
        /// </summary>
        [XmlIgnore]
        protected internal Decoder Decoder { get; set; } // Need context here to make sure we can detect the results of a byte data event even when the data is in a packet

        /// <summary>
        /// Check for any additional data in the buffer (unprocessed)
        /// </summary>
        /// <returns></returns>
        internal bool HasMoreData()
        {
            bool retVal;
            // StringBuffer is also the lock object, because data is appended on the receiving side
            // while other code reads and clears it. The instance must not be swapped while it is
            // shared.
            lock (StringBuffer)
            {
                retVal = StringBuffer.Length > 0;
            }
            return retVal;
        }

        /// <summary>
        /// MemberwiseClone alone would share both builders and the wait handle between the copies.
        /// Only those three are replaced, so the Decoder reference is still shared with the
        /// original.
        /// </summary>
        public virtual object Clone()
        {
            //shallow copy first
            StreamDataEvent copy = (StreamDataEvent)this.MemberwiseClone();

            //now deep copies of everything
            copy.StringBuffer = new StringBuilder(this.StringBuffer.ToString());
            copy.StringRead = new StringBuilder(this.StringRead.ToString());

            // The copy starts unsignaled, even if the original was signaled.
            copy.DataArrivedEvent = new AutoResetEvent(false);

            return copy;
        }

        /// <summary>
        /// Initialize the event settings (and decoder settings) before waiting for new data to match
        /// the event
        /// </summary>
        internal virtual void Initialize()
        {
            // Decoder may be null. Resetting it drops any partial multi-byte character left from
            // earlier data.
            if (this.Decoder != null)
            {
                this.Decoder.Reset(); // Reset the decoder
            }

            // Unlike Reset, Initialize also discards data that is waiting in StringBuffer.
            lock (StringBuffer)
            {
                StringBuffer.Clear();
            }

            // Reset the event settings
            this.StringRead.Clear();
            this.Reset();
        }


        /// <summary>
        /// Reset the event (minus the decoder) before waiting for new data to match
        /// the event.
        /// </summary>
        internal virtual void Reset()
        {

            // Reset keeps buffered data but clears the signal, so a caller should check
            // HasMoreData before waiting, or it may block while data is already waiting.
            this.DataArrivedEvent.Reset();

            // Reset the event settings
            this.StringRead.Clear();
            this.ReceivedDataBytes = 0;
            this.ConditionMet = false;
        }


        /// <summary>
        /// Add the string to the buffer
        /// </summary>
        /// <param name="stringIn">The string to append to this event's buffer</param>
        internal virtual void AppendBuffer(string stringIn)
        {
            this.AppendBuffer(stringIn.ToCharArray(), stringIn.Length);
        }

        /// <summary>
        /// Add the string to the string buffer and register it as an event
        /// </summary>
        /// <param name="arrayIn">An array representing the character string returned from the interface.</param>
        /// <param name="numberOfChars">Number of chars to add from the array</param>
        internal virtual void AppendBuffer(char[] arrayIn, int numberOfChars)
        {
            lock (StringBuffer)
            {
                // The signal is raised after the lock is released, so a woken waiter can take the
                // lock at once and see the new data.
                StringBuffer.Append(arrayIn, 0, numberOfChars);
            }
            this.DataArrivedEvent.Set();

        }

        /// <summary>
        /// Add the bytes to the string buffer and register it as an event
        /// </summary>
        /// <param name="bufferIn">An array representing the character string returned from the interface.</param>
        /// <param name="bufferLength">Number of bytes.</param>
        /// <param name="bFlush">(true/false) should we use the current set of data and ignore any incomplete multi-byte characters that haven't been read yet</param>
        /// <param name="bytesUsed">Number of bytes used (outvalue)</param>
        internal virtual void AppendBuffer(byte[] bufferIn, int bufferLength, bool bFlush, out int bytesUsed)
        {
            // Returns before the Decoder is touched, so empty input works even when no decoder is
            // set.
            if (bufferLength == 0)
            {
                bytesUsed = 0;
                return;
            }

            char[] buffer;

            // The output array holds one char per input byte. Convert stops when the array is full
            // and reports how many input bytes it used.
            buffer = new char[bufferLength]; // For now this is a worst-case scenario sized (obviously wastes some memory)

            bool completed;
            int charsUsed;
            // Use the decoder to decode the data portion into the StringBuffer

            Decoder.Convert(bufferIn, 0, bufferLength, buffer, 0, buffer.Length, bFlush, out bytesUsed, out charsUsed, out completed);

            // With bFlush false, the bytes of an incomplete trailing character are kept in the
            // decoder and counted in bytesUsed; that character appears in the next call's output.
            // ReceivedDataBytes then moves forward by bytesUsed, so 10 bytes that are all used
            // advance it by 10.
            if (charsUsed > 0)
            {
                this.AppendBuffer(buffer, charsUsed);
            }

            // Keep track of the location of the data in case there's another message after this one in the buffer
            this.ReceivedDataBytes += bytesUsed;
        }
    }



    /// <summary>
    /// Event state class
    /// </summary>
    [System.Serializable]
    [XmlRoot("DisconnectedStreamDataEvent")]
    public class DisconnectedStreamDataEvent : StreamDataEvent // Because we'll want persistance we have to use concrete classes here and cant always serialize derived classes
    {
        public DisconnectedStreamDataEvent()
        {
        }


        /// <summary>
        /// Case 3:  Disconnected Event
        ///     
        ///     All we care about here is that we are currently disconnected from the port we are waiting to read from
        /// 
        ///     We support subnoding by allowing any other criteria/events to be met within this event.
        ///     
        ///     We want to spool and create events the entire time we are waiting for the port to disconnect
        ///     
        ///     This is an event state and returns whether the condition has been met
        /// </summary>
        /// <param name="isConnected"></param>
        /// <returns>true if disconnected</returns>
        internal override bool ProcessData(bool isConnected)
        {
            // Every call moves all pending data into StringRead, so input keeps being drained
            // while waiting. A call made while connected returns false but still empties the
            // buffer.
            lock (StringBuffer)
            {
                this.StringRead.Append(StringBuffer);
                StringBuffer.Clear();
            }
            // The result is recomputed on every call, so a later call made while connected sets it
            // back to false.
            this.ConditionMet = !isConnected;
            return this.ConditionMet;
        } // ProcessMessage
    }
}
