/*
 * Runs a serial-port trigger: it opens the configured port, then handles one event at a time until
 * the integration stops or the port closes. Each event reads through the port connection until the
 * trigger event is met, and then stops the read loop. It runs the actions on a cloned context that
 * carries the text and the open port, sends the substituted response, and counts the trigger. The
 * port is closed in a finally block however the loop ends.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Xml.Serialization;
using Seagull.Framework.Serialization;
using Seagull.Integrations.IO;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Integrations
{
    /// <summary>
    /// Serial-port trigger: reads the port until the trigger event, then runs the actions with the
    /// text in EventData, the port name in SerialPortName and the open port as the integration's
    /// connection, and sends the response message back.
    /// </summary>
    [Serializable]
    [XmlRoot("SerialPortIntegration")]
    public class SerialPortIntegration : Integration
    {
        /// <summary>
        /// Defaults for a new trigger, with TypeName derived from the default name. The constructor
        /// applies these before XML deserialisation sets any stored values.
        /// </summary>
        public void InitializeProperties_SerialPortIntegration()
        {
            Port = new SerialInterfacePort();
            Encoding = ActionTextEncoding.UnicodeUTF8;
            TriggerEvent = new CharacterNumberStreamDataEvent(1);
            ResponseMessage = (SerializableString)string.Empty;
            Name = Resources.DefaultValue_SerialPortIntegration_Name;
            TypeName = MakeIntegrationTypeName(Name);
        }

        public SerialPortIntegration()
        {
            InitializeProperties_SerialPortIntegration();
        }

        [XmlElement]
        public SerialInterfacePort Port { get; set; }

        [DefaultValue(ActionTextEncoding.UnicodeUTF8)]
        [XmlAttribute]
        public ActionTextEncoding Encoding { get; set; }

        /// <summary>
        /// The element name in the XML chooses which StreamDataEvent subclass is created.
        /// </summary>
        [XmlElement("TriggerEvent.CharacterNumber", typeof(CharacterNumberStreamDataEvent))]
        [XmlElement("TriggerEvent.CharacterSequence", typeof(CharacterSequenceStreamDataEvent))]
        [XmlElement("TriggerEvent.Idle", typeof(IdleStreamDataEvent))]
        [XmlElement("TriggerEvent.Disconnected", typeof(DisconnectedStreamDataEvent))]
        public StreamDataEvent TriggerEvent { get; set; }

        /// <summary>
        /// Text sent back on the port after the actions of each event.
        /// </summary>
        [XmlElement]
        public SerializableString ResponseMessage { get; set; }

        /// <summary>
        /// Follows the XmlSerializer ShouldSerialize convention, so an empty response message is
        /// left out of the XML.
        /// </summary>
        public bool ShouldSerializeResponseMessage()
        {
            return !string.IsNullOrEmpty((string)ResponseMessage);
        }

        /// <summary>The inbound port, read by the trigger's own loop.</summary>
        private class InboundConnection : SerialPortConnection
        {
            public InboundConnection(SerialPort port, StreamDataEvent streamDataEvent)
            {
                _connectedSerialPort = port;
                _streamDataEvent = streamDataEvent;
            }

            /// <summary>
            /// OpenInboundConnection opens the port before this wrapper exists, so Open only
            /// reports whether the port is still open. Close on this class stops the read loop but
            /// leaves the port open.
            /// </summary>
            public override bool Open(ActionContext actionContext)
            {
                return _connectedSerialPort.IsOpen;
            }
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            string errorMessage = null;
            // When Port is null there is no error text to report, so an empty string goes in its
            // place.
            if (Port == null || !Port.IsValid(out errorMessage))
                throw new InvalidIntegrationActionException(Resources.Msg_SerialPortIntegration_InvalidSeiralPortSetting, DisplayName, Port == null ? "" : errorMessage);
            if (TriggerEvent == null)
                throw new InvalidIntegrationActionException(Resources.Msg_SerialPortIntegration_InvalidSetting, DisplayName, "TriggerEvent");
            try
            {
                // The result is thrown away: the call only turns an encoding that cannot be
                // converted into a validation error.
                Encoding.ToSystemTextEncoding();
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException(Resources.Msg_SerialPortIntegration_InvalidSetting, DisplayName, ex.Message);
            }
        }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            var properties = actionProperties as SerialPortIntegration;
            var connection = OpenInboundConnection(properties);
            WriteMessage(actionContext, ActionMessageLevel.Info, Resources.Msg_SerialPortIntegration_Started, DisplayName, properties.Port.PortName);
            try
            {
                // Each pass is one event. A closed port makes ProcessSerialPortEvent throw, which
                // leaves the loop.
                while (KeepRunning)
                {
                    ThrowIfCanceled();
                    ProcessSerialPortEvent(actionContext, properties, connection);
                }
            }
            finally
            {
                // The read loop is stopped and its thread joined before the port itself is closed.
                connection.Close();
                connection.SerialPort.Close();
            }
            return base.OnRun(actionContext, actionProperties);
        }

        private SerialPortConnection OpenInboundConnection(SerialPortIntegration properties)
        {
            try
            {
                var port = SerialInterfacePort.OpenConnection(properties.Port, properties.Encoding.ToSystemTextEncoding());
                return new InboundConnection(port, properties.TriggerEvent);
            }
            catch (Exception ex)
            {
                // Any failure to open the port is reported as a setting error that names the port.
                throw new InvalidIntegrationActionException(Resources.Msg_SerialPortIntegration_OpenConnectionError, DisplayName, properties.Port.PortName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// One event: reads until the trigger event and runs the actions on a copy of the context.
        /// The port is not read while the actions run, so they may use it.
        /// </summary>
        private void ProcessSerialPortEvent(ActionContext actionContext, SerialPortIntegration properties, SerialPortConnection connection)
        {
            string text = connection.ReadUntilEvent(CancelToken);
            // Joins the read thread so it is no longer reading while the actions run. The next
            // ReadUntilEvent starts it again, and data already handed to the trigger event stays
            // buffered for that read.
            connection.StopListening();
            if (text == null)
                throw new ActionException(Resources.Msg_SerialPortIntegration_SerialPortIsClosed, DisplayName);

            // The event's variables and connection are written to the clone, not to actionContext.
            var eventContext = actionContext.Clone();
            var variables = (VariableDictionary)eventContext.Variables;
            properties.ContentData.SaveToVariables(text, variables, VariableNames.SerialPortContents);
            variables[VariableNames.SerialPortName] = properties.Port.PortName;
            // Actions reach the open port under the key "Integration Connection".
            eventContext.Connections["Integration Connection"] = connection.SerialPort;

            // Stays false if RunActions throws, so the finally block still counts the event, as a
            // failure.
            bool success = false;
            try
            {
                RunActions(eventContext);
                success = Actions.RunSuccessfully;
                string response = variables.SubstituteTwice(properties.ResponseMessage);
                if (!string.IsNullOrEmpty(response))
                {
                    try
                    {
                        // A failed send, other than cancellation, becomes a warning and does not
                        // end the trigger. Cancellation still propagates.
                        connection.SendString(CancelToken, response);
                    }
                    catch (Exception ex) when (!(ex is OperationCanceledException))
                    {
                        WriteMessage(eventContext, ActionMessageLevel.Warning, Resources.Msg_SerialPortIntegration_SendResponseMessageWarning, DisplayName, ex.Message);
                    }
                }
            }
            finally
            {
                IncreaseTriggerCount(success);
            }
        }
    }
}
