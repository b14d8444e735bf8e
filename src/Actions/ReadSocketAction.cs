/*
 * Reads one message from a socket as an integration action and stores the parsed result in the
 * action context. OnRun gets a socket in one of two ways: it borrows an already accepted inbound
 * connection from the context's connections, or it accepts a single new connection on the
 * configured host and port. It then sends the welcome message, receives bytes until the trigger
 * event fires, and parses them into content data and an output variable. It can also send a
 * response, either on the same socket or to a separate endpoint. OnValidate checks the stored
 * settings, and OnRun rechecks them after variable substitution, using the same helpers. Only
 * sockets this action opened are closed; borrowed ones just get their buffer sizes back.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Xml.Serialization;
using System.ComponentModel;
using Seagull.Framework;
using Seagull.Framework.Extensions;
using Seagull.Framework.Collections;
using Seagull.Framework.Minimatch;
using Seagull.Framework.Serialization;
using Seagull.BtSystem.Support;
using Seagull.Framework.Utility;
using Seagull.Integrations.Integrations;
using Seagull.Integrations.Properties;
using Seagull.Framework.Threading;

namespace Seagull.Integrations.Actions
{
	[Serializable]
	[XmlRoot(ElementName = "ReadSocketAction")]
	public class ReadSocketAction : IntegrationAction
	{
		#region Fields
		/// <summary>
		/// Starts unbounded and is lowered only for UDP runs, through Math.Min, so the cap persists
		/// across runs on this instance. Every SendMessage call here receives it as the mtu.
		/// </summary>
		internal int _maxTransmissionUnit = Int32.MaxValue;
		/// <summary>
		/// Created unsignalled and handed to AcceptOneIncomingConnection whenever this action opens
		/// its own listening connection.
		/// </summary>
		internal ManualResetEvent _startReading = new ManualResetEvent(false);
		#endregion

		/// <summary>
		/// Sets every property to its default; the constructor calls it. The values match the
		/// DefaultValue attributes, so XmlSerializer omits unchanged properties. The Disconnected
		/// trigger default is rejected by OnValidate once Protocol is switched to UDP.
		/// </summary>
		public void InitializeProperties_ReadSocketAction()
		{
			Name = Resources.DefaultValue_ReadSocketDataAction_Name;
			TypeName = MakeActionTypeName(Name);
			Protocol = SocketProtocol.Tcp;
			Port = 5170;
			TriggerEvent = new DisconnectedStreamDataEvent();
			ReadTimeout = 0;
			WriteTimeout = 0;
			WelcomeMessage = (SerializableString)String.Empty;
			ResponseMessage = (SerializableString)String.Empty;
			Encoding = ActionTextEncoding.UnicodeUTF8;
			ResponseAddress = String.Empty;
			ResponsePort = -1;
			HostIPAddress = String.Empty;
			ContentData = new ContentData();
			ReadFromInboundConnection = false;
			DataContentVariable = "EventData";
		}

		#region Properties
		[XmlAttribute]
		[DefaultValue(SocketProtocol.Tcp)]
		public SocketProtocol Protocol { get; set; }

		[XmlAttribute]
		[DefaultValue(5170)]
		public int Port { get; set; }

		[XmlElement("TriggerEvent.CharacterNumber", typeof(CharacterNumberStreamDataEvent))]
		[XmlElement("TriggerEvent.CharacterSequence", typeof(CharacterSequenceStreamDataEvent))]
		[XmlElement("TriggerEvent.Idle", typeof(IdleStreamDataEvent))]
		[XmlElement("TriggerEvent.Disconnected", typeof(DisconnectedStreamDataEvent))]
		public StreamDataEvent TriggerEvent { get; set; }

		[XmlAttribute]
		[DefaultValue(0)]
		public int ReadTimeout { get; set; }

		[XmlAttribute]
		[DefaultValue(0)]
		public int WriteTimeout { get; set; }

		/// <summary>
		/// The message of text that should be sent to a communication partner that has just connected to the action instance.
		/// </summary>
		[XmlElement]
		[DefaultValue("")]
		public SerializableString WelcomeMessage { get; set; }

		/// <summary>
		/// XmlSerializer consults this ShouldSerialize method, so a null or empty welcome message
		/// produces no element at all.
		/// </summary>
		public bool ShouldSerializeWelcomeMessage()
		{
			return !String.IsNullOrEmpty((string)WelcomeMessage);
		}

		/// <summary>
		/// The message of text that should be sent back to the communication partner afer the data content is read.
		/// </summary>
		[XmlElement]
		[DefaultValue("")]
		public SerializableString ResponseMessage { get; set; }

		/// <summary>
		/// Same pattern as the welcome message: an empty response message is left out of the XML.
		/// </summary>
		public bool ShouldSerializeResponseMessage()
		{
			return !String.IsNullOrEmpty((string)ResponseMessage);
		}

		/// <summary>
		/// Text encoding of message.
		/// </summary>
		/// <value>Default value is <see cref="ActionTextEncoding.UnicodeUTF8"/>.</value>
		[DefaultValue(ActionTextEncoding.UnicodeUTF8)]
		[XmlAttribute]
		public ActionTextEncoding Encoding { get; set; }

		/// <summary>
		/// The IP address of the destination to send the response message.
		/// </summary>
		/// <value>
		/// Default value is an empty string, indicating that the response is sent back to the communication partner.
		/// </value>
		[DefaultValue("")]
		[XmlAttribute]
		public string ResponseAddress { get; set; }

		/// <summary>
		/// The Port number of the destination to send the response message.
		/// </summary>
		/// <value>Default value is -1.</value>
		[XmlAttribute]
		[DefaultValue(-1)]
		public int ResponsePort { get; set; }

		/// <summary>
		/// IP address of the host on which the server will be running.
		/// </summary>
		/// <value>
		/// Default value is an empty string, indicating that the first usable IP of the machine will be used.
		/// </value>
		[XmlAttribute]
		[DefaultValue("")]
		public string HostIPAddress { get; set; }

		/// <summary>
		/// Has no DefaultValue and is always written; OnRun passes it to ParseReceivedData to
		/// interpret the received bytes.
		/// </summary>
		[XmlElement]
		public ContentData ContentData { get; set; }

		/// <summary>
		/// Flag to indicate that data should be read from an inbound connection. 
		/// </summary>
		[XmlAttribute]
		[DefaultValue(false)]
		public Boolean ReadFromInboundConnection { get; set; }

		[XmlAttribute]
		[DefaultValue("EventData")]
		public string DataContentVariable { get; set; }
		#endregion Properties

		public ReadSocketAction()
		{
			InitializeProperties_ReadSocketAction();
		}

		#region IntegrationAction Members
		[XmlIgnore]
		public override BtEdition MinimumRequiredEdition
		{
			get { return BtEdition.Enterprise; }
		}

		/// <summary>
		/// Runs connect, welcome, receive, parse and optional response in that order, with
		/// cancellation checked before and after the socket is obtained. Settings are read from
		/// actionProperties rather than from this instance; only the MTU cap and the reading event
		/// come from this object.
		/// </summary>
		protected override ActionContext OnRun(ActionContext actionContext, IntegrationAction actionProperties)
		{
			ThrowIfCanceled();
			var socketAction = actionProperties as ReadSocketAction;
			// 65507 is the largest UDP payload over IPv4 (65535 minus 8 header bytes and 20 IP
			// bytes).
			if (socketAction.Protocol == SocketProtocol.Udp)
			{
				// as actual MTU for UDP cannot be known, make MTU as largest possible on the safe side
				_maxTransmissionUnit = Math.Min(_maxTransmissionUnit, 65507);
			}

			Socket socket = null;
			int originalReceiveBufferSize = 0;
			int originalSendBufferSize = 0;

			// This check sits before the try block, so its exception is not rewrapped and the
			// finally cleanup never sees an unassigned socket.
			if (socketAction.ReadFromInboundConnection)
			{
				var variables = actionContext.Variables as VariableDictionary;
				if (!variables.Contains("SocketClientIPAddress"))
				{
					throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidUseInboundConnection);
				}
			}

			try
			{
				socket = GetConnectionSocket(actionContext, socketAction);

				// A null socket means either no usable inbound connection was stored or the server
				// could not accept one.
				if (socket == null)
				{
					if (socketAction.ReadFromInboundConnection)
					{
						throw new ActionException(string.Format(
							Resources.Msg_SocketAction_InvalidInboundSocket, 
							actionContext.Variables["SocketClientIPAddress"] as string));
					}
					else
					{
						throw new ActionException(string.Format("Failed to start a server at port {0}.", socketAction.Port));
					}
				}

				// The originals are kept so the finally block can restore them on a borrowed
				// inbound socket that other code keeps using.
				originalReceiveBufferSize = socket.ReceiveBufferSize;
				originalSendBufferSize = socket.SendBufferSize;

				// 1024 * 1024 * 1024 = 1073741824 bytes, i.e. 1 GiB requested for each direction.
				socket.ReceiveBufferSize = 1024 * 1024 * 1024;
				socket.SendBufferSize = 1024 * 1024 * 1024;

				ThrowIfCanceled();

				var encoding = socketAction.Encoding.ToSystemTextEncoding();
				// Messages are resolved against context variables first, so validation sees
				// runtime values. An unresolved welcome message only produces a warning.
				string welcomeMessage = actionContext.Variables.SubstituteTwice(socketAction.WelcomeMessage);
				ValidateWelcomeMessage(welcomeMessage, socketAction.DisplayName);

				string responseMessage = actionContext.Variables.SubstituteTwice(socketAction.ResponseMessage);
				ValidateResponseMessage(
					responseMessage,
					socketAction.Protocol,
					socketAction.TriggerEvent,
					socketAction.DisplayName);

				// Stays empty when there is no response message, which also routes any later reply
				// back over the receiving socket.
				string responseAddress = String.Empty;
				//if response address variable is substituted, it should be valid (exist in the network)
				if (!String.IsNullOrEmpty(responseMessage))
				{
					responseAddress = actionContext.Variables.SubstituteTwice(socketAction.ResponseAddress);
					ValidateResponseAddress(responseAddress, socketAction.DisplayName, CancelToken);
					if (!string.IsNullOrEmpty(responseAddress))
					{
						ValidatePortRange(
							socketAction.ResponsePort,
							Resources.Msg_SocketAction_InvalidResponsePortNumber,
							DisplayName);
					}
				}

				// Captured once and passed to every send and receive as the peer's endpoint label.
				string remoteEndPoint = socket.RemoteEndPoint.ToString();
				SocketActionUtility.SendMessage(socket,
					message: welcomeMessage,
					encoding: encoding,
					writeTimeout: socketAction.WriteTimeout,
					mtu: _maxTransmissionUnit,
					cancelToken: CancelToken,
					remoteEndPoint: remoteEndPoint);

				// The callback forwards the utility's messages to WriteMessage, tagged with this
				// run's context.
				var bytes = SocketActionUtility.ReceiveMessage(
					socket,
					socketAction.TriggerEvent,
					encoding,
					socketAction.ReadTimeout,
					socketAction.ReadFromInboundConnection,
					CancelToken,
					(a, b, c) => WriteMessage(actionContext, a, b, c),
					remoteEndPoint);

				SocketActionUtility.ParseReceivedData(
					socketAction.ContentData,
					bytes,
					actionContext,
					remoteEndPoint,
					encoding,
					socketAction.DataContentVariable);

				// Routing rule: with an empty address, the reply goes back on the same socket, for
				// UDP always and for TCP only while still connected; otherwise it is skipped
				// silently. With a non-empty address, a new socket is opened to that address and
				// ResponsePort.
				if (!String.IsNullOrEmpty(responseMessage))
				{
					if (String.IsNullOrEmpty(responseAddress))
					{
						if (socketAction.Protocol == SocketProtocol.Udp ||
							 socket.Connected)
						{
							// TCP: response is sent back accross the socket connection to the client
							// UDP: override pseudo connection
							SocketActionUtility.SendMessage(socket,
								message: responseMessage,
								encoding: encoding,
								writeTimeout: socketAction.WriteTimeout,
								mtu: _maxTransmissionUnit,
								cancelToken: CancelToken,
								remoteEndPoint: remoteEndPoint);
						}
					}
					else
					{
						// response is to be send to a separate connection
						string responseEndPoint = responseAddress + ":" + socketAction.ResponsePort;
						var responseSocket = SocketUtility.CreateConnectionSocket(
							ipAddress: responseAddress,
							port: socketAction.ResponsePort,
							protocol: socketAction.Protocol == SocketProtocol.Tcp ? ProtocolType.Tcp : ProtocolType.Udp,
							castAddress: null, // no multi-cast
							castPort: 0,
							cancelToken: CancelToken);
						if (responseSocket != null)
						{
							SocketActionUtility.SendMessage(responseSocket,
								message: responseMessage,
								encoding: encoding,
								writeTimeout: socketAction.WriteTimeout,
								mtu: _maxTransmissionUnit,
								cancelToken: CancelToken,
								remoteEndPoint: responseEndPoint);
							// The response socket is created per reply and closed right after the
							// single send.
							SocketUtility.CloseConnectionSocket(ref responseSocket);
						}
						else
						{
							throw new ActionException(String.Format(
								Resources.Msg_SocketAction_CannotConnectToEndPoint, responseEndPoint));
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Cancellation and ActionException propagate unchanged; any other failure is
				// wrapped with the display name and the flattened message chain.
				if (ex is OperationCanceledException)
				{
					throw;
				}
				if (ex is ActionException)
				{
					throw;
				}
				else
				{
					throw new ActionException(Resources.Msg_Action_GeneralFailure, DisplayName, ex.FlattenMessage());
				}
			}
			finally
			{
				// A borrowed inbound socket is not closed here. All exceptions are swallowed so
				// cleanup cannot replace the original error, including the null socket case when
				// the lookup found nothing.
				if (socketAction.ReadFromInboundConnection)
				{
					//CloseSocket from the client, do not actually do shut down
					try
					{
						socket.ReceiveBufferSize = originalReceiveBufferSize;
						socket.SendBufferSize = originalSendBufferSize;
					}
					catch { }
				}
				else
				{
					// We've created this socket exclusively for this action, so it's ours to close
					SocketUtility.CloseConnectionSocket(ref socket);
				}
			}

			// Reached only when every step succeeded, because every failure above throws.
			return base.OnRun(actionContext, actionProperties);
		}

		/// <summary>
		/// Checks the stored configuration before any substitution. Values that still contain
		/// unresolved variables are skipped here, since OnRun validates them after resolution.
		/// </summary>
		protected override void OnValidate()
		{
			base.OnValidate();

			//validate port number
			if (!ReadFromInboundConnection)
			{
				ValidatePortRange(Port, Resources.Msg_SocketAction_InvalidPortNumber, DisplayName);
			}

			//validate if trigger event is suitable for specified protocol
			//As per requirements, only tcp can use disconnect as a trigger event.
			//Another consideration is that most connection related settings are ignored for UDP.
			if (Protocol == SocketProtocol.Tcp)
			{
				if (TriggerEvent == null)
				{
					throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidTriggerEvent, DisplayName);
				}
			}
			else
			{
				// UDP has no connection to lose or borrow, so both the Disconnected trigger and
				// inbound reading are rejected.
				if (TriggerEvent is DisconnectedStreamDataEvent)
				{
					throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidDisconnectedStreamDataEvent, DisplayName);
				}
				//UDP connections are considered read/write by default
				if (ReadFromInboundConnection)
				{
					throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidReadFromInboundConnection, DisplayName);
				}
			}

			//validate read timeout value
			//0 or some positive value is expected
			if (ReadTimeout < 0)
			{
				throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidReadTimeout, DisplayName, ReadTimeout);
			}

			//validate send timeout value
			//it is not relevant for UDP
			if (Protocol == SocketProtocol.Tcp)
			{
				//0 or some positive value is expected
				if (WriteTimeout < 0)
				{
					throw new InvalidIntegrationActionException(Resources.Msg_SocketAction_InvalidSendTimeout, DisplayName, WriteTimeout);
				}
			}

			// Response checks mirror the ones in OnRun, but run only when the message and address
			// contain no variables.
			if (!string.IsNullOrEmpty((string)ResponseMessage) && 
				!DynamicConcurrentDictionary.HasUnresolvedVariables((string)ResponseMessage))
			{
				ValidateResponseMessage((string)ResponseMessage, Protocol, TriggerEvent, DisplayName);
				if (!DynamicConcurrentDictionary.HasUnresolvedVariables(ResponseAddress))
				{
					ValidateResponseAddress(ResponseAddress, DisplayName, CancelToken);
					if (!String.IsNullOrEmpty(ResponseAddress))
					{
						ValidatePortRange(ResponsePort, 
							Resources.Msg_SocketAction_InvalidResponsePortNumber, DisplayName);
					}
				}
			}
			if (!ReadFromInboundConnection && 
				!DynamicConcurrentDictionary.HasUnresolvedVariables(HostIPAddress))
			{
				ValidateHostIPAddress(HostIPAddress, DisplayName, CancelToken);
			}
			//validating code page if presented
			try
			{
				// Conversion is attempted purely to surface an unsupported code page as a
				// validation error.
				Encoding.ToSystemTextEncoding();
			}
			catch (Exception ex)
			{
				throw new InvalidIntegrationActionException(
					Resources.Msg_Action_InvalidCodePage,
					DisplayName, Encoding, ex.Message);
			}
		}
		#endregion

		#region Utilities
		/// <summary>
		/// In the inbound case, returns null if no "Integration Connection" entry exists or it is
		/// not a Socket. Otherwise it validates the resolved host address and blocks until one peer
		/// connects; the boolean selects TCP over UDP.
		/// </summary>
		private Socket GetConnectionSocket(ActionContext actionContext, ReadSocketAction socketAction)
		{
			if (socketAction.ReadFromInboundConnection)
			{
				object connection = null;
				actionContext.Connections.TryGetValue("Integration Connection", out connection);
				return connection as Socket;
			}
			else
			{
				string hostIPAddressString = actionContext.Variables.SubstituteTwice(socketAction.HostIPAddress);
				ValidateHostIPAddress(hostIPAddressString, socketAction.DisplayName, CancelToken);
				var socket = SocketActionUtility.AcceptOneIncomingConnection(
										hostIPAddressString,
										socketAction.Port,
										socketAction.Protocol == SocketProtocol.Tcp,
										CancelToken,
										_startReading);
				return socket;
			}
		}
		#endregion

		/// <summary>
		/// Adds DataContentVariable as a string output unless it is blank. The base list is always
		/// requested with false, whatever argument is given.
		/// </summary>
		public override List<VariableInfo> GetOutputVariableInfoList(bool unconditional)
		{
			var list = base.GetOutputVariableInfoList(false);

			if (!String.IsNullOrWhiteSpace(DataContentVariable))
			{
				list.Add(new VariableInfo(DataContentVariable, typeof(string)));
			}

			return list;
		}
		#region Validation
		/// <summary>
		/// Unresolved variables here are a warning, not an error, so the message is still sent as
		/// is.
		/// </summary>
		private void ValidateWelcomeMessage(string welcomeMessage, string displayName)
		{
			if (DynamicConcurrentDictionary.HasUnresolvedVariables(welcomeMessage))
			{
				WriteMessage(null, ActionMessageLevel.Warning,
						Resources.Msg_SocketAction_WelcomeMessage_HasUnresolvedVariables,
						displayName, welcomeMessage);
			}
		}

		/// <summary>
		/// Warns on unresolved variables. It then rejects any response for TCP with the
		/// Disconnected trigger, because the data ends only when the peer disconnects, leaving no
		/// connection to answer on.
		/// </summary>
		private void ValidateResponseMessage(string responseMessage, SocketProtocol protocol,
			StreamDataEvent triggerEvent, string displayName)
		{
			if (DynamicConcurrentDictionary.HasUnresolvedVariables(responseMessage))
			{
				WriteMessage(null, ActionMessageLevel.Warning,
						Resources.Msg_SocketAction_ResponseMessage_HasUnresolvedVariables,
						displayName, responseMessage);
			}
			if (protocol == SocketProtocol.Tcp && triggerEvent is DisconnectedStreamDataEvent)
			{
				if (!String.IsNullOrEmpty(responseMessage))
				{
					throw new InvalidIntegrationActionException(
						Resources.Msg_SocketAction_InvalidResponseMessage, displayName);
				}
			}
		}

		/// <summary>
		/// Accepts a blank address (first usable IP), loopback addresses, and any local address
		/// that DNS reports. It also accepts the address if the one-second lookup of the local host
		/// fails or returns nothing. It throws for unresolved variables, unparsable text, and
		/// addresses not owned by this machine.
		/// </summary>
		private static void ValidateHostIPAddress(string hostIPAddressString, string displayName,
			CancellationToken cancelToken)
		{
			//no validation necessary when variable is blank
			if (String.IsNullOrEmpty(hostIPAddressString))
			{
				return;
			}
			if (DynamicConcurrentDictionary.HasUnresolvedVariables(hostIPAddressString))
			{
				throw new InvalidIntegrationActionException(
					Resources.Msg_SocketAction_HostIPAddress_HasUnresolvedVariables,
					displayName, hostIPAddressString);
			}
			IPAddress hostIPAddress = null;
			if (!IPAddress.TryParse(hostIPAddressString, out hostIPAddress))
			{
				throw new InvalidIntegrationActionException(
					Resources.Msg_SocketAction_InvalidHostIPAddress,
					displayName, hostIPAddressString);
			}
			if (IPAddress.Loopback.Equals(hostIPAddress) ||
				 IPAddress.IPv6Loopback.Equals(hostIPAddress))
			{
				return;
			}
			IPAddress[] hostIPAddressFromDns = null;
			try
			{
				CancellableAction.Run(() =>
				{
					hostIPAddressFromDns = Dns.GetHostEntry(Dns.GetHostName()).AddressList;
				},
				timeout: 1000, cancelToken: cancelToken);
			}
			catch
			{
				return;
			}
			if (hostIPAddressFromDns == null)
			{
				return;
			}
			for (int i = 0; i < hostIPAddressFromDns.Length; i++)
			{
				if (hostIPAddressFromDns[i].Equals(hostIPAddress))
				{
					return;
				}
			}
			throw new InvalidIntegrationActionException(
				Resources.Msg_SocketAction_InvalidHostIPAddress,
				displayName, hostIPAddressString);
		}

		/// <summary>
		/// Blank addresses pass. Unresolved variables, and DNS failures surfacing as
		/// SocketException or ArgumentException, throw. Any other exception from the one-second
		/// lookup is swallowed and the address is accepted.
		/// </summary>
		private static void ValidateResponseAddress(string responseAddress, string displayName,
			CancellationToken cancelToken)
		{
			//no validation necessary when variable is blank
			if (String.IsNullOrEmpty(responseAddress))
			{
				return;
			}
			if (DynamicConcurrentDictionary.HasUnresolvedVariables(responseAddress))
			{
				throw new InvalidIntegrationActionException(
					Resources.Msg_SocketAction_ResponseAddress_HasUnresolvedVariables,
					displayName, responseAddress);
			}
			try
			{
				CancellableAction.Run(() =>
				{
					Dns.GetHostEntry(responseAddress);
                },
					timeout: 1000, cancelToken: cancelToken);
			}
			catch (SocketException)
			{
				throw new InvalidIntegrationActionException(
					Resources.Msg_SocketAction_InvalidResponseAddress,
					displayName, responseAddress);
			}
			catch (ArgumentException)
			{
				throw new InvalidIntegrationActionException(
					Resources.Msg_SocketAction_InvalidResponseAddress,
					displayName, responseAddress);
			}
			catch
			{
			}
		}

		/// <summary>
		/// IPEndPoint allows 0 to 65535, so the default ResponsePort of -1 fails as soon as a
		/// response address is set.
		/// </summary>
		private static void ValidatePortRange(int port, string exceptionMessage, string displayName)
		{
			if (port < IPEndPoint.MinPort || port > IPEndPoint.MaxPort)
			{
				throw new InvalidIntegrationActionException(exceptionMessage, displayName, port, IPEndPoint.MinPort, IPEndPoint.MaxPort);
			}
		}
		#endregion Validation
	}
}
