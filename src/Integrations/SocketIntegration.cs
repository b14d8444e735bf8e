using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Seagull.Framework.Serialization;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// TCP/IP socket trigger: listens on the port and serves up to MaxConnections connections at
    /// once. Each connection is read until the trigger event, then the actions run with the text in
    /// EventData, the client in SocketClientIPAddress and SocketPort and the accepted socket as the
    /// integration's connection, and the response message is sent back.
    /// </summary>
    [Serializable]
    [XmlRoot("SocketIntegration")]
    public class SocketIntegration : Integration
    {
        /// <summary>Connections being served now.</summary>
        private int _connectionCount;

        /// <summary>The actions of one event run at a time, whichever connection it came from.</summary>
        private readonly object _runActionsLock = new object();

        public void InitializeProperties_SocketIntegration()
        {
            Port = 1024;
            MaxConnections = 10;
            Encoding = ActionTextEncoding.UnicodeUTF8;
            TriggerEvent = new DisconnectedStreamDataEvent();
            ResponseMessage = (SerializableString)string.Empty;
            ReadTimeout = 0;
            SendTimeout = 0;
            Name = Resources.DefaultValue_SocketIntegration_Name;
            TypeName = MakeIntegrationTypeName(Name);
        }

        public SocketIntegration()
        {
            InitializeProperties_SocketIntegration();
        }

        [XmlAttribute]
        [DefaultValue(1024)]
        public int Port { get; set; }

        /// <summary>
        /// The largest number of connections served at once; a client past it is refused.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(10)]
        public int MaxConnections { get; set; }

        [DefaultValue(ActionTextEncoding.UnicodeUTF8)]
        [XmlAttribute]
        public ActionTextEncoding Encoding { get; set; }

        [XmlElement("TriggerEvent.CharacterNumber", typeof(CharacterNumberStreamDataEvent))]
        [XmlElement("TriggerEvent.CharacterSequence", typeof(CharacterSequenceStreamDataEvent))]
        [XmlElement("TriggerEvent.Idle", typeof(IdleStreamDataEvent))]
        [XmlElement("TriggerEvent.Disconnected", typeof(DisconnectedStreamDataEvent))]
        public StreamDataEvent TriggerEvent { get; set; }

        /// <summary>
        /// Text sent back on the connection after the actions of each event.
        /// </summary>
        [XmlElement]
        public SerializableString ResponseMessage { get; set; }

        public bool ShouldSerializeResponseMessage()
        {
            return !string.IsNullOrEmpty((string)ResponseMessage);
        }

        /// <summary>
        /// Milliseconds a connection may stay silent while the trigger reads; 0 waits without limit.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0)]
        public int ReadTimeout { get; set; }

        /// <summary>
        /// Milliseconds the response message may take to send; 0 waits without limit.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(0)]
        public int SendTimeout { get; set; }

        /// <summary>
        /// An accepted connection with its own copy of the trigger event, which keeps the data read
        /// past one event for the next.
        /// </summary>
        private class InboundConnection
        {
            public Socket Socket;
            public IPEndPoint Client;
            public string Name;
            public StreamDataEvent TriggerEvent;
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            ValidateSettings();
        }

        private void ValidateSettings()
        {
            if (Port < 1 || Port > IPEndPoint.MaxPort)
                throw new InvalidIntegrationActionException(Resources.Msg_SocketIntegration_InvalidPort, DisplayName, Port, 1, IPEndPoint.MaxPort);
            if (MaxConnections < 1)
                throw new InvalidIntegrationActionException(Resources.Msg_SocketIntegration_InvalidMaxConnections, DisplayName, MaxConnections);
            if (TriggerEvent == null)
                throw new InvalidIntegrationActionException(Resources.Msg_SocketIntegration_InvalidSetting, DisplayName, "TriggerEvent");
            var sequence = TriggerEvent as CharacterSequenceStreamDataEvent;
            if (sequence != null && string.IsNullOrEmpty(sequence.CharacterSequence))
                throw new InvalidIntegrationActionException(Resources.Msg_SocketIntegration_EmptySequenceOfCharacters, DisplayName);
            // Once the client has closed the connection, no response can go back.
            if (TriggerEvent is DisconnectedStreamDataEvent && !string.IsNullOrEmpty((string)ResponseMessage))
                throw new InvalidIntegrationActionException(Resources.Msg_SocketIntegration_InvalidDisconnectedStreamDataEvent, DisplayName);
            if (ReadTimeout < 0 || SendTimeout < 0)
                throw new InvalidIntegrationActionException(Resources.Msg_SocketIntegration_InvalidSetting, DisplayName, ReadTimeout < 0 ? "ReadTimeout" : "SendTimeout");
            try
            {
                Encoding.ToSystemTextEncoding();
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SocketIntegration_InvalidSetting, DisplayName, ex.Message);
            }
        }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            var properties = actionProperties as SocketIntegration;
            var listener = StartListening(actionContext, properties);
            try
            {
                while (KeepRunning)
                {
                    ThrowIfCanceled();
                    var connection = AcceptConnection(actionContext, properties, listener);
                    if (connection != null)
                        Task.Run(() => ServeConnection(actionContext, properties, connection));
                }
            }
            finally
            {
                listener.Stop();
            }
            return base.OnRun(actionContext, actionProperties);
        }

        private TcpListener StartListening(ActionContext actionContext, SocketIntegration properties)
        {
            var listener = new TcpListener(IPAddress.Any, properties.Port);
            try
            {
                listener.Start();
            }
            catch (SocketException ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SocketIntegration_SocketError, DisplayName, ex.Message);
            }
            WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_SocketIntegration_Started, DisplayName, properties.Port);
            return listener;
        }

        /// <summary>
        /// Waits a moment for a client. Null when none came, or when it is refused for being past
        /// the maximum number of connections.
        /// </summary>
        private InboundConnection AcceptConnection(ActionContext actionContext, SocketIntegration properties, TcpListener listener)
        {
            if (!listener.Server.Poll(50 * 1000, SelectMode.SelectRead))
                return null;
            var socket = listener.AcceptSocket();
            var client = (IPEndPoint)socket.RemoteEndPoint;
            string name = string.Format(Resources.Msg_SocketIntegration_ConnectionName, client.Address, client.Port);
            if (_connectionCount >= properties.MaxConnections)
            {
                WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_SocketIntegration_ExceedMaxConnections, DisplayName, properties.MaxConnections, name);
                socket.Close();
                return null;
            }
            Interlocked.Increment(ref _connectionCount);
            WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_SocketIntegration_AcceptedConnection, name);
            return new InboundConnection { Socket = socket, Client = client, Name = name, TriggerEvent = (StreamDataEvent)properties.TriggerEvent.Clone() };
        }

        /// <summary>
        /// Runs the connection's events until it ends, then closes it.
        /// </summary>
        private void ServeConnection(ActionContext actionContext, SocketIntegration properties, InboundConnection connection)
        {
            try
            {
                bool open = true;
                while (open && KeepRunning)
                    open = ProcessSocketEvent(actionContext, properties, connection);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                WriteMessage(actionContext, ActionMessageLevel.Error, Resources.Msg_SocketIntegration_SocketError, DisplayName, ex.Message);
            }
            finally
            {
                connection.Socket.Close();
                Interlocked.Decrement(ref _connectionCount);
            }
        }

        /// <summary>
        /// One event: reads until the trigger event and runs the actions on a copy of the context.
        /// The socket is not read while the actions run, so they may use it. False once the
        /// connection has ended.
        /// </summary>
        private bool ProcessSocketEvent(ActionContext actionContext, SocketIntegration properties, InboundConnection connection)
        {
            var encoding = properties.Encoding.ToSystemTextEncoding();
            byte[] bytes;
            try
            {
                connection.TriggerEvent.Reset();
                bytes = SocketActionUtility.ReceiveMessage(connection.Socket, connection.TriggerEvent, encoding, properties.ReadTimeout, true,
                    CancelToken, (level, message, args) => WriteMessage(actionContext, level, message, args), connection.Name);
            }
            catch (ActionException)
            {
                // The read ends early when the client has closed the connection, or when it has
                // sent nothing within the read timeout.
                if (connection.Socket.Poll(0, SelectMode.SelectRead))
                    WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_SocketIntegration_ConnectionClosed, connection.Name);
                else
                    WriteMessage(actionContext, ActionMessageLevel.Warning, Resources.Msg_SocketIntegration_TimedoutWhenReading, DisplayName, connection.Name);
                return false;
            }

            var eventContext = actionContext.Clone();
            var variables = (VariableDictionary)eventContext.Variables;
            SocketActionUtility.ParseReceivedData(properties.ContentData, bytes, eventContext, connection.Name, encoding, VariableNames.SocketContents);
            variables[VariableNames.SocketContentsBytes] = bytes;
            variables[VariableNames.SocketClientIPAddress] = connection.Client.Address.ToString();
            variables[VariableNames.SocketPort] = connection.Client.Port.ToString();
            eventContext.Connections["Integration Connection"] = connection.Socket;

            bool success = false;
            try
            {
                lock (_runActionsLock)
                {
                    RunActions(eventContext);
                    success = Actions.RunSuccessfully;
                }
                string response = variables.SubstituteTwice(properties.ResponseMessage);
                try
                {
                    SocketActionUtility.SendMessage(connection.Socket, response, encoding, properties.SendTimeout, int.MaxValue, CancelToken, connection.Name);
                }
                catch (ActionException ex)
                {
                    // A send times out while the client takes in nothing more.
                    if (connection.Socket.Poll(0, SelectMode.SelectWrite))
                        WriteMessage(eventContext, ActionMessageLevel.Warning, Resources.Msg_SocketIntegration_SendResponseMessageFailed, DisplayName, ex.Message);
                    else
                        WriteMessage(eventContext, ActionMessageLevel.Warning, Resources.Msg_SocketIntegration_TimedoutWhenSending, DisplayName, connection.Name);
                }
            }
            finally
            {
                IncreaseTriggerCount(success);
            }

            // After the disconnect event the connection has nothing more to give.
            if (!(connection.TriggerEvent is DisconnectedStreamDataEvent))
                return true;
            WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_SocketIntegration_ConnectionCompleted, connection.Name);
            return false;
        }
    }
}
