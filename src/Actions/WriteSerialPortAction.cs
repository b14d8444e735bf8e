/*
 * Sends a message over a serial port as part of an integration run. The abstract base holds and
 * validates the port, the text encoding and the inbound-connection flag, and the derived writer
 * adds the message to send. At run time the encoding comes either from the root
 * SerialPortIntegration, when the inbound connection is reused, or from the action's own setting.
 * That choice decides whether the message goes out as raw bytes or as a string. The connection is
 * opened for each run and closed in a finally block.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Xml.Serialization;
using Seagull.Integrations.Integrations;
using Seagull.Integrations.IO;

namespace Seagull.Integrations.Actions
{
    [Serializable]
    [XmlRoot("ReadWriteSerialPortActionBase")]
    public abstract class ReadWriteSerialPortActionBase : IntegrationAction
    {
        public ReadWriteSerialPortActionBase() : base() 
        {
            InitializeProperties_ReadWriteSerialPortActionBase();
        }
        protected override void OnValidate()
        {
            string errorMessage = string.Empty;
            // Port settings only matter when the action opens its own connection; with the inbound
            // connection they are not checked.
            if(this.UseInboundCounnection == false)
            {
                if (Port == null || !Port.IsValid(out errorMessage))
                {
                    throw new InvalidIntegrationActionException
                        (Properties.Resources.Msg_WriteSerialPort_InvalidSerialPortSetting, DisplayName, errorMessage);
                }
            }

            try
            {
                // Called only for its exception. An unsupported code page makes GetEncoding throw,
                // and the error is rewrapped with the code page number.
                this.Encoding.ToSystemTextEncoding();
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException
                (Properties.Resources.Msg_WriteSerialPort_InvalidCodePage, DisplayName, this.Encoding.ToCodePage(), ex.Message);
            }
        }

        protected ActionTextEncoding GetRunTimeEncoding()
        {
            var returnValue = ActionTextEncoding.UnicodeUTF8;
            // If the root integration is not a SerialPortIntegration, the inbound flag yields
            // UTF-8 rather than the action's own Encoding.
            if (UseInboundCounnection == true)
            {
                var inboundConnection = this.GetRootIntegration() as SerialPortIntegration;
                if (inboundConnection != null)
                {
                    returnValue = inboundConnection.Encoding;
                }
            }
            else
            {
                returnValue = this.Encoding;
            }
            return returnValue;
        }
        public void InitializeProperties_ReadWriteSerialPortActionBase()
        {
            this.Port = new SerialInterfacePort();
            this.Encoding= ActionTextEncoding.UnicodeUTF8;
            this.UseInboundCounnection = false;
        }

        #region プロパティ

        [XmlElement()]
        public SerialInterfacePort Port { get; set; }
        [DefaultValue(ActionTextEncoding.UnicodeUTF8)]
        [XmlAttribute()]
        public ActionTextEncoding Encoding { get; set; }
        [XmlAttribute()]
        [DefaultValue(false)]
        public bool UseInboundCounnection{ get; set; }
         
        #endregion
    }
    
    [Serializable]
    [XmlRoot("WriteSerialPortAction")]
    public class WriteSerialPortAction : ReadWriteSerialPortActionBase
    {
        public void InitializeProperties_WriteSerialPortAction()
        {
            this.Message = new DataTarget();

            Name = Properties.Resources.DefaultValue_WriteSerialPortAction_Name;
            TypeName = MakeActionTypeName(Name);

        }
        #region プロパティ

        [XmlElement()]
        public DataTarget Message { get; set; }
        #endregion
        
        public WriteSerialPortAction()
        {
            InitializeProperties_WriteSerialPortAction();

        }
        protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
        {

            var properties = actionProperties as WriteSerialPortAction;
            // Declared outside the try so the finally block can close whatever was opened, even
            // when sending fails or cancellation is thrown.
            SerialPortConnection connection = null;

            try
            {
                ThrowIfCanceled();

                connection = SerialPortConnection.CreateSerialPortConnection(properties, actionContext);

                var encoding = GetRunTimeEncoding();
                // Binary encoding always sends bytes, whatever kind of data the message holds;
                // otherwise the message's own type decides.
                if (encoding == ActionTextEncoding.Binary)
                {
                    byte[] byteData = properties.Message.ToValueBytes(actionContext.Variables, CancelToken);
                    connection.SendBytes(CancelToken, byteData);
                }
                else if (properties.Message.IsText == true)
                {
                    string textData = properties.Message.ToStringValue(actionContext.Variables, CancelToken);
                    connection.SendString(CancelToken, textData);
                }
                else if (properties.Message.IsBinary == true)
                {
                    // Binary data under a text encoding is still sent as bytes, but a warning
                    // records that Binary encoding was not chosen. A message that is neither text
                    // nor binary sends nothing.
                    WriteMessage(actionContext, ActionMessageLevel.Warning, 
                        Properties.Resources.Msg_WriteSerialPortAction_IsNotOptedBinaryEncoding);
                    byte[] value = properties.Message.ToValueBytes(actionContext.Variables, CancelToken);
                    connection.SendBytes(CancelToken, value);
                    
                }

            }
            finally
            {
                if (connection != null) connection.Close();
                // Messages collected on the properties object are copied into this action's
                // collection, even when the send failed.
                properties.MessageCollection.ForEach ( actionMessage => this.MessageCollection.Add (actionMessage) );
            }
            return base.OnRun(actionContext, actionProperties);

        }

        protected override void OnValidate()
        {
            base.OnValidate();

            try
            {
                // A null message surfaces as ArgumentNullException and gets the empty-message
                // text. Any other failure is reported with its own message.
                DataTarget.Validate(this.Message);
            }
            catch (ArgumentNullException)
            {
                throw new InvalidIntegrationActionException
                    (Properties.Resources.Msg_WriteSerialPort_MessageIsEmpty, DisplayName);
            }
            catch (Exception ex)
            {
                throw new InvalidIntegrationActionException
                    (Properties.Resources.Msg_WriteSerialPort_InvalidMessageSetting, DisplayName, ex.Message);
            }
        }
    
        public void WriteMessage(ActionContext actionContext, ActionMessageLevel messageLevel, string message, params object[] args)
        {
            base.WriteMessage(actionContext, messageLevel, message, args);
        }
    }
}
