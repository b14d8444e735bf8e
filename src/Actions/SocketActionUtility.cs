using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Seagull.Integrations.Integrations;
using Seagull.Integrations.Properties;

namespace Seagull.Integrations.Actions
{
    /// <summary>
    /// Sending, receiving and accepting for the socket actions.
    /// </summary>
    internal static class SocketActionUtility
    {
        /// <summary>How long one wait for socket data lasts before cancellation is checked again.</summary>
        private const int PollMicroseconds = 50 * 1000;

        /// <summary>
        /// Sends the text in the encoding; an empty message sends nothing.
        /// </summary>
        public static void SendMessage(Socket socket, string message, Encoding encoding, int writeTimeout, int mtu, CancellationToken cancelToken, string remoteEndPoint)
        {
            if (string.IsNullOrEmpty(message))
                return;
            SendData(socket, encoding.GetBytes(message), writeTimeout, mtu, cancelToken, remoteEndPoint);
        }

        /// <summary>
        /// Sends the bytes in pieces of at most mtu bytes. A send timeout of 0 waits without limit.
        /// </summary>
        public static void SendData(Socket socket, byte[] data, int sendTimeout, int mtu, CancellationToken cancelToken, string remoteEndPoint)
        {
            try
            {
                socket.SendTimeout = sendTimeout;
                int offset = 0;
                while (offset < data.Length)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    offset += socket.Send(data, offset, Math.Min(mtu, data.Length - offset), SocketFlags.None);
                }
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                    throw new ActionException(Resources.Msg_SocketAction_SendTimeoutException, remoteEndPoint, ex.Message);
                throw new ActionException(Resources.Msg_SocketAction_SendDataSocketException, remoteEndPoint, ex.Message);
            }
        }

        /// <summary>
        /// Reads into the trigger event until it is met and returns the text it took, in the
        /// encoding. A read timeout above 0 limits the wait for each piece of data. An event is
        /// initialised on its first read only, so data read past one event stays for the next.
        /// </summary>
        public static byte[] ReceiveMessage(Socket socket, StreamDataEvent streamDataEvent, Encoding encoding, int readTimeout, bool readFromInbound,
            CancellationToken cancelToken, Action<ActionMessageLevel, string, object[]> write, string remoteEndPoint)
        {
            bool isTcp = socket.ProtocolType == ProtocolType.Tcp;
            bool connected = true;
            var buffer = new byte[isTcp ? 64 * 1024 : 65536];
            if (streamDataEvent.Decoder == null)
            {
                streamDataEvent.Decoder = encoding.GetDecoder();
                streamDataEvent.Initialize();
            }
            DateTime lastData = DateTime.UtcNow;

            while (!streamDataEvent.ProcessData(connected))
            {
                if (!connected)
                    throw new ActionException(Resources.Msg_SocketAction_ReceiveDataSocketEarlyFinished, remoteEndPoint);
                cancelToken.ThrowIfCancellationRequested();
                if (!socket.Poll(PollMicroseconds, SelectMode.SelectRead))
                {
                    if (readTimeout > 0 && (DateTime.UtcNow - lastData).TotalMilliseconds > readTimeout)
                        throw new ActionException(Resources.Msg_SocketAction_ExceedReadTimeout, remoteEndPoint, readTimeout);
                    continue;
                }

                int count;
                try
                {
                    count = socket.Receive(buffer);
                }
                catch (SocketException ex)
                {
                    throw new ActionException(Resources.Msg_SocketAction_ReceiveDataSocketEarlyFinished_WithDetails, remoteEndPoint, ex.Message);
                }
                // A TCP read of nothing means the peer has closed the connection.
                if (count == 0 && isTcp)
                {
                    connected = false;
                    continue;
                }
                int used;
                streamDataEvent.AppendBuffer(buffer, count, false, out used);
                lastData = DateTime.UtcNow;
                write(ActionMessageLevel.Trace, "Received {0} bytes from {1}.", new object[] { count, remoteEndPoint });
            }

            return encoding.GetBytes(streamDataEvent.StringRead.ToString());
        }

        /// <summary>
        /// Stores the received text in the variable, parsed as the content data says.
        /// </summary>
        public static void ParseReceivedData(ContentData contentData, byte[] bytes, ActionContext actionContext, string remoteEndPoint, Encoding encoding, string variableName)
        {
            try
            {
                contentData.SaveToVariables(encoding.GetString(bytes), (VariableDictionary)actionContext.Variables, variableName);
            }
            catch (Exception ex)
            {
                throw new ActionException(Resources.Msg_SocketAction_ContentDataBadFormat, remoteEndPoint, ex.Message);
            }
        }

        /// <summary>
        /// Listens on hostIP:port (all addresses when hostIP is empty) and returns the first TCP
        /// connection, or for UDP the socket connected to the first sender. Null when the port
        /// can't be bound. started is set once the socket listens.
        /// </summary>
        public static Socket AcceptOneIncomingConnection(string hostIP, int port, bool isTcp, CancellationToken cancelToken, ManualResetEvent started)
        {
            var address = string.IsNullOrEmpty(hostIP) ? IPAddress.Any : IPAddress.Parse(hostIP);
            var socket = isTcp ? new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                               : new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                try
                {
                    socket.Bind(new IPEndPoint(address, port));
                    if (isTcp)
                        socket.Listen(1);
                }
                catch (SocketException)
                {
                    socket.Close();
                    return null;
                }
                started.Set();

                while (!socket.Poll(PollMicroseconds, SelectMode.SelectRead))
                    cancelToken.ThrowIfCancellationRequested();

                if (isTcp)
                {
                    Socket accepted = socket.Accept();
                    socket.Close();
                    return accepted;
                }

                // The datagram stays queued for the read; only its sender is taken.
                EndPoint sender = new IPEndPoint(address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                socket.ReceiveFrom(new byte[1], SocketFlags.Peek, ref sender);
                socket.Connect(sender);
                return socket;
            }
            catch
            {
                socket.Close();
                throw;
            }
            finally
            {
                started.Reset();
            }
        }
    }
}
