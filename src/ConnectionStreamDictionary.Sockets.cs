using System;
using System.IO.Ports;
using System.Net.Sockets;
using Seagull.Integrations.Actions;

namespace Seagull.Integrations
{
    /// <summary>
    /// The pooled sockets (by host, port and protocol) and serial ports (by port name) of the
    /// connections. Dispose closes them as it does every other IDisposable entry.
    /// </summary>
    public partial class ConnectionStreamDictionary
    {
        private static string SocketKey(string host, int port, SocketProtocol protocol)
        {
            return string.Format("Socket|{0}|{1}|{2}", protocol, host, port).ToLowerInvariant();
        }

        private static string SerialPortKey(string portName)
        {
            return "SerialPort|" + portName;
        }

        public Socket GetSocketConnection(string host, int port, SocketProtocol protocol)
        {
            return this[SocketKey(host, port, protocol)] as Socket;
        }

        /// <summary>
        /// Pools the socket; null removes the entry. A different socket pooled under the same key
        /// is closed.
        /// </summary>
        public void SetSocketConnection(string host, int port, SocketProtocol protocol, Socket socket)
        {
            string key = SocketKey(host, port, protocol);
            var old = this[key] as Socket;
            if (socket == null)
            {
                object removed;
                _connections.TryRemove(key, out removed);
            }
            else
                this[key] = socket;
            if (old != null && old != socket)
                old.Close();
        }

        /// <summary>
        /// The pooled port of that name when its settings match; a port with other settings is
        /// closed and dropped. The trace message tells which.
        /// </summary>
        public SerialPort GetSerialPortConnection(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits, out string traceMessage)
        {
            traceMessage = null;
            var port = this[SerialPortKey(portName)] as SerialPort;
            if (port == null)
                return null;
            if (port.BaudRate == baudRate && port.Parity == parity && port.DataBits == dataBits && port.StopBits == stopBits)
            {
                traceMessage = string.Format("The open serial port '{0}' is reused.", portName);
                return port;
            }
            object removed;
            _connections.TryRemove(SerialPortKey(portName), out removed);
            port.Close();
            traceMessage = string.Format("The open serial port '{0}' has other settings and is closed.", portName);
            return null;
        }

        public void SetSerialPortConnection(SerialPort serialPort)
        {
            var old = this[SerialPortKey(serialPort.PortName)] as SerialPort;
            this[SerialPortKey(serialPort.PortName)] = serialPort;
            if (old != null && old != serialPort)
                old.Close();
        }
    }
}
