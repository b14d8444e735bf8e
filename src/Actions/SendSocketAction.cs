/*
 * Sends bytes produced from a configured data source over an already connected socket, as one kind
 * of socket action. UseInboundConnection reports the SendToInboundConnection setting.
 * OnRunSocketOperations turns Source into bytes and changes the socket's buffer sizes for the
 * send. It then sends the data through SocketActionUtility.SendData, restores the sizes and logs
 * trace and info messages. OnValidate rejects a missing or invalid Source and, for TCP, a send
 * buffer size that is not positive.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Seagull.Framework;
using System.Xml.Serialization;
using Seagull.Integrations.Actions;

using resources = Seagull.Integrations.Properties.Resources;
using System.ComponentModel;

namespace Seagull.Integrations.Actions
{
	[Serializable]
	[XmlRoot("SendSocketAction")]
	public class SendSocketAction : SocketAction
	{
		/// <summary>
		/// The constructor runs this. It sets an 8 KiB send buffer to match the DefaultValue
		/// attribute, and derives TypeName from the localized default Name.
		/// </summary>
		public void InitializeProperties_SendSocketAction()
		{
			Source = new DataTarget();
			SendToInboundConnection = false;
			SendBufferSize = 8 * 1024;
			Name = resources.DefaultValue_SendSocketDataAction_Name;
			TypeName = MakeActionTypeName(Name);
		}

		[XmlElement]
		public DataTarget Source { get; set; }

		/// <summary>
		/// Gets or sets whether sending data using inbound connection
		/// </summary>
		[DefaultValue(false)]
		[XmlAttribute]
		public bool SendToInboundConnection { get; set; }

		/// <summary>
		/// Gets or sets the send buffer size of the socket connection
		/// </summary>
		[XmlAttribute]
		[DefaultValue(8 * 1024)]
		public int SendBufferSize { get; set; }

		public SendSocketAction()
		{
			InitializeProperties_SendSocketAction();
		}

		protected override bool UseInboundConnection()
		{
			return SendToInboundConnection;
		}

		protected override void OnRunSocketOperations(Socket connectedSocket, string remoteEndPointString, ActionContext actionContext, SocketAction socketAction)
		{
			// Settings such as the source, protocol, buffer size and send timeout come from the
			// socketAction passed in. The cancel token and _maxTransmissionUnit come from this
			// instance.
			SendSocketAction sendActionSettings = socketAction as SendSocketAction;

			// Get output data bytes
			byte[] outputBytes = sendActionSettings.GetOutputBytes(actionContext.Variables, this.CancelToken);

			// Empty or null output is not an error. A warning naming the upper-cased protocol and
			// the endpoint is logged, and nothing is sent.
			if (outputBytes == null || outputBytes.Length == 0)
			{
				WriteMessage(actionContext, ActionMessageLevel.Warning, resources.Msg_SocketAction_NoDataSent,
					new object[] { sendActionSettings.Protocol.ToString().ToUpper(), remoteEndPointString });
				return;
			}

			// The original sizes are saved so they can be put back after sending, because the same
			// socket object is changed here.
			int oriSendBufferSize = connectedSocket.SendBufferSize;
            int oriReceiveBufferSize = connectedSocket.ReceiveBufferSize;
            
            // Modified Socket Buffer Size based on setting
			connectedSocket.SendBufferSize = sendActionSettings.SendBufferSize;
            // The receive buffer is set to 1024 * 1024 * 1024 bytes, that is 1 GiB, only while
            // this send runs.
            connectedSocket.ReceiveBufferSize = 1024 * 1024 * 1024;

			WriteTraceMessageForSentData(outputBytes, actionContext);

			// Send output bytes
			SocketActionUtility.SendData(connectedSocket, outputBytes, socketAction.SendTimeout, _maxTransmissionUnit, this.CancelToken, remoteEndPointString);
			
			// Recover to original Socket Buffer Size
			connectedSocket.SendBufferSize = oriSendBufferSize;
            connectedSocket.ReceiveBufferSize = oriReceiveBufferSize;

			WriteMessage(actionContext, ActionMessageLevel.Trace, "End sending {0} bytes of data to output socket.",
				new object[] { outputBytes.Length });
			WriteMessage(actionContext, ActionMessageLevel.Info, resources.Msg_SocketAction_BytesOfDataSentToSocket,
				new object[] { outputBytes.Length, remoteEndPointString });
		}

		/// <summary>
		/// An ArgumentNullException from DataTarget.Validate becomes the "source is empty" error.
		/// Any other exception becomes the "source is invalid" error with its message. The buffer
		/// size check applies only to TCP.
		/// </summary>
		protected override void OnValidate()
		{
			base.OnValidate();

			// Validate Source
			try
			{
				DataTarget.Validate(Source);
			}
			catch (ArgumentNullException)
			{
				throw new InvalidIntegrationActionException(resources.Msg_Action_SourceIsEmpty, new object[] { this.DisplayName });
			}
			catch (Exception ex)
			{
				throw new InvalidIntegrationActionException(resources.Msg_Action_SourceIsInvalid, new object[] { this.DisplayName, ex.Message });
			}

			// Validate socket send buffer size
			if (Protocol == SocketProtocol.Tcp && this.SendBufferSize <= 0)
			{
				throw new InvalidIntegrationActionException(resources.Msg_SocketAction_InvalidSendBufferSize, new object[] { this.DisplayName, this.SendBufferSize });
			}
		}

		private byte[] GetOutputBytes(VariableDictionary variables, System.Threading.CancellationToken cancelToken)
		{
			// Text conversion with the action's encoding is tried first. When it yields null, the
			// raw value bytes of Source are sent instead.
			System.Text.Encoding encoding = this.Encoding.ToSystemTextEncoding();

			// Get output as string value bytes
			byte[] bytes = Source.ToStringValueBytes(encoding, variables, 2, cancelToken);

			// Get output as raw value bytes
			return bytes ?? Source.ToValueBytes(variables, cancelToken);
		}

		private void WriteTraceMessageForSentData(byte[] outputBytes, ActionContext actionContext)
		{
			StringBuilder traceBytesText = new StringBuilder("Start sending:");
			// At most the first 15 bytes are shown, in hex without zero padding; bytes 10 and 255
			// give " 0xA 0xFF". " ..." is appended even when every byte was shown.
			for (int i = 0; i < Math.Min(15, outputBytes.Length); i++)
			{
				traceBytesText.AppendFormat(" 0x{0:X}", outputBytes[i]);
			}
			traceBytesText.Append(" ...");

			WriteMessage(actionContext, ActionMessageLevel.Trace, "Begin sending {0} bytes of data to output socket. {1}",
				new object[] { outputBytes.Length, traceBytesText });
		}
	}
}
