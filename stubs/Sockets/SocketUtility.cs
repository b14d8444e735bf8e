// Stand-in for the maker's SocketUtility (Seagull.BtSystem.Support): creates connected TCP or UDP
// sockets, closes and checks them, and looks up host names, over System.Net.Sockets.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Seagull.BtSystem.Support
{
    public static class SocketUtility
    {
        /// <summary>
        /// Connects a TCP socket (or sets the default peer of a UDP socket) to ipAddress:port,
        /// bound first to castAddress:castPort when castAddress is given. Null when it fails.
        /// </summary>
        public static Socket CreateConnectionSocket(string ipAddress, int port, ProtocolType protocol, IPAddress castAddress, int castPort, CancellationToken cancelToken)
        {
            Socket socket = null;
            try
            {
                IPAddress address;
                if (!IPAddress.TryParse(ipAddress, out address))
                    address = GetDnsHostEntry(ipAddress, cancelToken).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork || a.AddressFamily == AddressFamily.InterNetworkV6);
                socket = new Socket(address.AddressFamily, protocol == ProtocolType.Udp ? SocketType.Dgram : SocketType.Stream, protocol);
                if (castAddress != null)
                    socket.Bind(new IPEndPoint(castAddress, castPort));
                using (cancelToken.Register(() => socket.Close()))
                    socket.Connect(new IPEndPoint(address, port));
                cancelToken.ThrowIfCancellationRequested();
                return socket;
            }
            catch (OperationCanceledException)
            {
                CloseConnectionSocket(ref socket);
                throw;
            }
            catch (Exception)
            {
                CloseConnectionSocket(ref socket);
                return null;
            }
        }

        public static void CloseConnectionSocket(ref Socket socket)
        {
            if (socket == null)
                return;
            try
            {
                if (socket.Connected)
                    socket.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            socket.Close();
            socket = null;
        }

        /// <summary>
        /// True for an open socket whose TCP peer has not closed the connection.
        /// </summary>
        public static bool IsValid(Socket socket)
        {
            if (socket == null)
                return false;
            try
            {
                if (socket.ProtocolType == ProtocolType.Udp)
                    return true;
                return socket.Connected && !(socket.Poll(0, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static IPHostEntry GetDnsHostEntry(string hostName, CancellationToken cancelToken)
        {
            var lookup = Dns.GetHostEntryAsync(hostName);
            lookup.Wait(cancelToken);
            return lookup.Result;
        }
    }
}
