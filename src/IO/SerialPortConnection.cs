using System;
using System.IO.Ports;
using System.Threading;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Integrations;

namespace Seagull.Integrations.IO
{
    /// <summary>
    /// An open serial port of an action or trigger: sends bytes and text, and reads into a stream
    /// data event on a loop that polls the port, because Mono never raises DataReceived.
    /// </summary>
    public abstract class SerialPortConnection
    {
        /// <summary>How long the read loop sleeps when the port has no data.</summary>
        private const int PollMilliseconds = 20;

        protected SerialPort _connectedSerialPort;
        protected ActionContext _actionContext;
        protected StreamDataEvent _streamDataEvent;
        private Thread _listener;
        private volatile bool _listening;
        private bool _initialized;

        public SerialPort SerialPort { get { return _connectedSerialPort; } }

        public abstract bool Open(ActionContext actionContext);

        public virtual void Close()
        {
            StopListening();
        }

        /// <summary>
        /// Opens the port of a serial-port action (its own, a pooled one, or the trigger's).
        /// </summary>
        public static SerialPortConnection CreateSerialPortConnection(IntegrationAction actionProperties, ActionContext actionContext)
        {
            var connection = new SerialPortActionConnection(actionProperties, actionContext);
            if (!connection.Open(actionContext))
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_WriteSerialPortAction_OpenConnectionToSerialPortFailed,
                    actionProperties.DisplayName, (actionProperties as ReadWriteSerialPortActionBase)?.Port?.PortName);
            return connection;
        }

        public void SendBytes(CancellationToken cancelToken, byte[] data)
        {
            cancelToken.ThrowIfCancellationRequested();
            if (data != null && data.Length > 0)
                _connectedSerialPort.Write(data, 0, data.Length);
        }

        public void SendString(CancellationToken cancelToken, string text)
        {
            cancelToken.ThrowIfCancellationRequested();
            if (!string.IsNullOrEmpty(text))
                _connectedSerialPort.Write(text);
        }

        /// <summary>
        /// Starts the loop that moves the bytes arriving at the port into the stream data event.
        /// </summary>
        public void StartListening()
        {
            if (_listening)
                return;
            // Initialised once: data left after an event stays buffered across a stop and restart.
            if (!_initialized)
            {
                _streamDataEvent.Decoder = _connectedSerialPort.Encoding.GetDecoder();
                _streamDataEvent.Initialize();
                _initialized = true;
            }
            _listening = true;
            var port = _connectedSerialPort;
            var streamDataEvent = _streamDataEvent;
            _listener = new Thread(() => Listen(port, streamDataEvent)) { IsBackground = true, Name = "Serial port " + port.PortName };
            _listener.Start();
        }

        public void StopListening()
        {
            _listening = false;
            if (_listener != null && _listener != Thread.CurrentThread)
                _listener.Join();
            _listener = null;
        }

        private void Listen(SerialPort port, StreamDataEvent streamDataEvent)
        {
            var buffer = new byte[4096];
            while (_listening && port.IsOpen)
            {
                int count = 0;
                try
                {
                    if (port.BytesToRead > 0)
                        count = port.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException) { }
                catch (Exception)
                {
                    break;
                }
                if (count > 0)
                {
                    int used;
                    streamDataEvent.AppendBuffer(buffer, count, false, out used);
                }
                else
                    Thread.Sleep(PollMilliseconds);
            }
            // Wakes a waiting reader so that it sees a closed port.
            streamDataEvent.DataArrivedEvent.Set();
        }

        /// <summary>
        /// Listens until the stream data event is met and returns the text it took. Data left
        /// after the event stays buffered for the next read.
        /// </summary>
        public string ReadUntilEvent(CancellationToken cancelToken)
        {
            StartListening();
            _streamDataEvent.Reset();
            while (!_streamDataEvent.ProcessData(_connectedSerialPort.IsOpen && _listening))
            {
                if (!_connectedSerialPort.IsOpen)
                    return null;
                cancelToken.ThrowIfCancellationRequested();
                _streamDataEvent.DataArrivedEvent.WaitOne(100);
            }
            return _streamDataEvent.StringRead.ToString();
        }
    }
}
