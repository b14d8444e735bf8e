/*
 * Reads text from a serial port as an action step. OnRun opens a connection built from the given
 * properties and context, reads until the trigger event is met, stores the text in the serial-port
 * contents variable and then passes the context on to the base run; the connection is closed once
 * opened, even when the read throws. OnValidate also requires a trigger event.
 */
using System;
using System.Xml.Serialization;
using Seagull.Integrations.Integrations;
using Seagull.Integrations.IO;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Reads from a serial port (its own or the inbound port of a serial-port trigger) until the
    /// trigger event, and stores the text in EventData.
    /// </summary>
    [Serializable]
    [XmlRoot("ReadSerialPortAction")]
    public class ReadSerialPortAction : ReadWriteSerialPortActionBase
    {
        public void InitializeProperties_ReadSerialPortAction()
        {
            TriggerEvent = new CharacterNumberStreamDataEvent(1);
            Name = Properties.Resources.DefaultValue_ReadSerialPortAction_Name;
            TypeName = MakeActionTypeName(Name);
        }

        /// <summary>
        /// The element name found in the script selects the event subclass on load, e.g.
        /// TriggerEvent.Idle gives an IdleStreamDataEvent.
        /// </summary>
        [XmlElement("TriggerEvent.CharacterNumber", typeof(CharacterNumberStreamDataEvent))]
        [XmlElement("TriggerEvent.CharacterSequence", typeof(CharacterSequenceStreamDataEvent))]
        [XmlElement("TriggerEvent.Idle", typeof(IdleStreamDataEvent))]
        [XmlElement("TriggerEvent.Disconnected", typeof(DisconnectedStreamDataEvent))]
        public StreamDataEvent TriggerEvent { get; set; }

        public ReadSerialPortAction()
        {
            InitializeProperties_ReadSerialPortAction();
        }

        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {
            var properties = actionProperties as ReadSerialPortAction;
            SerialPortConnection connection = null;
            try
            {
                // Checked first so a canceled run never opens the port.
                ThrowIfCanceled();
                connection = SerialPortConnection.CreateSerialPortConnection(properties, actionContext);
                string text = connection.ReadUntilEvent(CancelToken);
                // A null result becomes an ActionException naming the port, so no null is stored.
                if (text == null)
                    throw new ActionException(Properties.Resources.Msg_ReadSerialPort_InvalidValue, DisplayName, properties.Port.PortName);
                actionContext.Variables[VariableNames.SerialPortContents] = text;
            }
            finally
            {
                if (connection != null) connection.Close();
            }
            // Runs only after the text is stored and the port closed.
            return base.OnRun(actionContext, actionProperties);
        }

        protected override void OnValidate()
        {
            base.OnValidate();
            if (TriggerEvent == null)
                throw new InvalidIntegrationActionException(Properties.Resources.Msg_ReadSerialPort_InvalidValue, DisplayName, "TriggerEvent");
        }
    }
}
