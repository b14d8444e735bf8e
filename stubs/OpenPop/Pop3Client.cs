// Stand-in for the OpenPop.NET POP3 client (OpenPop.Pop3), with the members the e-mail trigger calls:
// a small RFC 1939 client over TcpClient/SslStream (greeting, APOP or USER/PASS, STAT, RETR, DELE,
// QUIT). Message numbers are 1-based, as in POP3. CancelProcess aborts a blocked call from another
// thread by closing the connection.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using OpenPop.Mime;
using OpenPop.Pop3.Exceptions;

namespace OpenPop.Pop3.Exceptions
{
    /// <summary>
    /// Thrown when the server answers a command with -ERR.
    /// </summary>
    public class PopServerException : PopClientException
    {
        public PopServerException(string message) : base(message) { }
    }
}

namespace OpenPop.Pop3
{
    /// <summary>
    /// The commands <see cref="Pop3Client.SendCommand"/> accepts.
    /// </summary>
    public enum Pop3Command
    {
        /// <summary>STAT: keeps the session alive without changing it.</summary>
        State,
        /// <summary>QUIT: the server removes the messages marked with DELE and closes the session.</summary>
        QuitAndUpdate
    }

    public class Pop3Client : Disposable
    {
        private readonly object _commandLock = new object();
        private TcpClient _tcpClient;
        private Stream _stream;
        private string _apopTimestamp;

        public void Connect(string hostname, int port, bool useSsl, int timeout)
        {
            AssertDisposed();
            DisconnectStreams();
            lock (_commandLock)
            {
                var tcpClient = _tcpClient = new TcpClient { ReceiveTimeout = timeout, SendTimeout = timeout };
                try
                {
                    tcpClient.Connect(hostname, port);
                }
                catch (SocketException e)
                {
                    DisconnectStreams();
                    if (e.SocketErrorCode == SocketError.HostNotFound)
                        throw new PopServerNotFoundException("Server not found: " + hostname, e);
                    throw new PopServerNotAvailableException("Server not available: " + hostname + ":" + port, e);
                }

                Stream stream = tcpClient.GetStream();
                if (useSsl)
                {
                    var sslStream = new SslStream(stream, false);
                    sslStream.AuthenticateAsClient(hostname);
                    stream = sslStream;
                }
                _stream = new BufferedStream(stream);

                // A greeting with a <timestamp> offers APOP (RFC 1939, section 7).
                Match timestamp = Regex.Match(ReadResponse(), "<[^<>]*>");
                _apopTimestamp = timestamp.Success ? timestamp.Value : null;
            }
        }

        public void Authenticate(string username, string password)
        {
            try
            {
                if (_apopTimestamp != null)
                    Command("APOP " + username + " " + Apop.ComputeDigest(password, _apopTimestamp));
                else
                {
                    Command("USER " + username);
                    Command("PASS " + password);
                }
            }
            catch (PopServerException e) when (e.Message.Contains("[LOGIN-DELAY]"))
            {
                throw new LoginDelayException(e);
            }
        }

        public int GetMessageCount()
        {
            // "+OK count size"
            return int.Parse(Command("STAT").Split(' ')[1]);
        }

        public Message GetMessage(int messageNumber)
        {
            lock (_commandLock)
            {
                Command("RETR " + messageNumber);
                var message = new MemoryStream();
                byte[] line;
                while ((line = ReadLine()) != null && !(line.Length == 1 && line[0] == '.'))
                {
                    // Lines that start with a dot were dot-stuffed by the server.
                    int start = line.Length > 0 && line[0] == '.' ? 1 : 0;
                    message.Write(line, start, line.Length - start);
                    message.Write(new byte[] { 13, 10 }, 0, 2);
                }
                if (line == null)
                    throw new IOException("The server closed the connection.");
                return new Message(message.ToArray());
            }
        }

        public void DeleteMessage(int messageNumber)
        {
            Command("DELE " + messageNumber);
        }

        public void SendCommand(Pop3Command command)
        {
            if (command == Pop3Command.State)
                GetMessageCount();
            else
            {
                Command("QUIT");
                DisconnectStreams();
            }
        }

        /// <summary>
        /// Aborts the call in progress on another thread: it fails with an IOException.
        /// </summary>
        public void CancelProcess()
        {
            var tcpClient = _tcpClient;
            if (tcpClient != null)
                tcpClient.Close();
        }

        /// <summary>
        /// Closes the connection without QUIT, so the server keeps the messages marked with DELE.
        /// </summary>
        public void DisconnectStreams()
        {
            lock (_commandLock)
            {
                if (_stream != null)
                    try { _stream.Dispose(); } catch (IOException) { } catch (ObjectDisposedException) { }
                if (_tcpClient != null)
                    _tcpClient.Close();
                _stream = null;
                _tcpClient = null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                DisconnectStreams();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sends one command line and returns the server's +OK line.
        /// </summary>
        private string Command(string command)
        {
            lock (_commandLock)
            {
                if (_stream == null)
                    throw new InvalidUseException("The client is not connected.");
                byte[] bytes = Encoding.UTF8.GetBytes(command + "\r\n");
                _stream.Write(bytes, 0, bytes.Length);
                _stream.Flush();
                return ReadResponse();
            }
        }

        private string ReadResponse()
        {
            byte[] line = ReadLine();
            if (line == null)
                throw new IOException("The server closed the connection.");
            string response = Encoding.UTF8.GetString(line);
            if (!response.StartsWith("+OK", StringComparison.OrdinalIgnoreCase))
                throw new PopServerException("The server did not respond with a +OK response: " + response);
            return response;
        }

        /// <summary>
        /// One line without its line ending, or null at the end of the stream.
        /// </summary>
        private byte[] ReadLine()
        {
            Stream stream = _stream;
            if (stream == null)
                throw new InvalidUseException("The client is not connected.");
            var line = new MemoryStream();
            int b;
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b == -1)
                    return line.Length == 0 ? null : line.ToArray();
                line.WriteByte((byte)b);
            }
            byte[] bytes = line.ToArray();
            if (bytes.Length > 0 && bytes[bytes.Length - 1] == '\r')
                Array.Resize(ref bytes, bytes.Length - 1);
            return bytes;
        }
    }
}
