/*
 * Stream data event whose condition is met once no new data has arrived for IdleUntil. Every
 * AppendBuffer restarts a one-shot timer; if it runs out, it marks the condition met and signals
 * DataArrivedEvent. For example, with 500 ms and chunks at 0 and 300 ms, it fires near 800 ms.
 * TimeSpan.MaxValue disables the timer. ProcessData moves buffered text into StringRead under a
 * lock.
 */
using System;
using System.Xml.Serialization;
using System.Threading;
using Seagull.Framework.Data;
using Seagull.Framework.Serialization;
using Seagull.Framework.Logging;

namespace Seagull.Integrations.Integrations
{
    [Serializable]
    [XmlRoot("IdleStreamDataEvent")]
    public class IdleStreamDataEvent : StreamDataEvent
    {
        private Timer _timer = null;

        [XmlIgnore]
        public TimeSpan IdleUntil { get; set; }

        [XmlAttribute]
        public int IdleUntilMilliSeconds
        {
            get { return (int)IdleUntil.TotalMilliseconds; }
            set { IdleUntil = TimeSpan.FromMilliseconds(value); }
        }

        public IdleStreamDataEvent()
        {
            IdleUntil = TimeSpan.MaxValue;
        }

        public IdleStreamDataEvent(TimeSpan ts)
        {
            this.IdleUntil = ts;
        }

        public IdleStreamDataEvent(int milliSeconds)
        {
            this.IdleUntil = TimeSpan.FromMilliseconds(milliSeconds);
        }

        internal override void Initialize()
        {
            // Stops any pending timeout so an earlier idle period cannot mark the new run as
            // complete.
            if (_timer != null)
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            base.Initialize();
        }

        internal override void Reset()
        {
            if (_timer != null)
                _timer.Change(Timeout.Infinite, Timeout.Infinite);
            base.Reset();
        }

        internal override void AppendBuffer(char[] arrayIn, int numberOfChars)
        {
            // A period of -1 ms means the timer fires only once; MaxValue maps to -1, so it never
            // fires.
            TimeSpan dueTime = IdleUntil == TimeSpan.MaxValue ? TimeSpan.FromMilliseconds(-1) : IdleUntil;
            if (_timer == null)
                _timer = new Timer(timerCallback, null, dueTime, TimeSpan.FromMilliseconds(-1));
            else
                _timer.Change(dueTime, TimeSpan.FromMilliseconds(-1));

            lock (StringBuffer)
                StringBuffer.Append(arrayIn, 0, numberOfChars);
        }

        private void timerCallback(object _)
        {
            this.ConditionMet = true;
            this.DataArrivedEvent.Set();
        }

        internal override bool ProcessData(bool bIsConnected)
        {
            // copy data to string read and reset string buffer
            lock (StringBuffer)
            {
                if (this.StringBuffer.Length > 0)
                {
                    this.StringRead.Append(this.StringBuffer);
                    this.StringBuffer.Clear();
                }
            }

            // Until the idle timeout has fired this reports false, even while connected.
            return this.ConditionMet ? bIsConnected : false;
        }
    }
}
