/*
 * Exercises the socket and serial integrations end to end against local peers. Send tests start a
 * loopback TCP listener or UDP client first, run the action, and then read what the peer got. Read
 * tests run the action first, then connect or write the data. Actions go through Run, which
 * swallows the AggregateException from Wait so the test can assert on Status and the messages.
 * Trigger tests call the integration's non-public loop steps by reflection, in order (listen,
 * accept, then one event step per message), so the client side can act between the steps.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Seagull.Integrations.Actions;
using Seagull.Integrations.Integrations;
using Xunit;

namespace Seagull.Integrations.Tests
{
    /// <summary>
    /// Socket jobs against peers on 127.0.0.1; serial jobs on the socat pty pair of
    /// .ci/setup-sockets.sh (SERIAL_TEST_PORT is the port, SERIAL_TEST_DEVICE the other end).
    /// Actions run with validate: false, the serial trigger through its loop's steps.
    /// </summary>
    public class SocketsTests
    {
        /// <summary>
        /// Binding port 0 lets the OS pick an unused loopback port. The listener is then stopped
        /// and only the number is returned, so nothing holds the port afterwards.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs without validation and waits. When the action faults, Wait throws
        /// AggregateException, which is swallowed so callers can check Status and LastErrorMessage.
        /// The context passed in comes back, so variables the action set can be read from it.
        /// </summary>
        private static ActionContext Run(IntegrationAction action, ActionContext ctx = null)
        {
            ctx = ctx ?? new ActionContext();
            action.Run(ctx, false);
            try { action.Wait(); } catch (AggregateException) { }
            return ctx;
        }

        private static string Messages(IntegrationAction action) => action.LastErrorMessage;

        /// <summary>
        /// Collects bytes until the peer closes its send side, when Receive returns 0. The 5 s
        /// receive timeout makes Receive throw SocketException if the peer never closes, so the
        /// test fails instead of hanging.
        /// </summary>
        private static byte[] ReadToEnd(Socket socket)
        {
            var data = new MemoryStream();
            var buffer = new byte[1024];
            socket.ReceiveTimeout = 5000;
            int n;
            while ((n = socket.Receive(buffer)) > 0)
                data.Write(buffer, 0, n);
            return data.ToArray();
        }

        /// <summary>
        /// KeepAlive is off, so each run opens and closes its own connection; that close is what
        /// lets ReadToEnd on the accepted socket return.
        /// </summary>
        private static SendSocketAction Send(int port, DataTarget source) =>
            new SendSocketAction { HostName = "127.0.0.1", Port = port, Source = source, KeepAlive = false };

        [Fact]
        public void SendSocket_Tcp_SendsTextInItsEncodingAndBytes()
        {
            // One listener serves all three sends. Each connection waits in the backlog until
            // AcceptSocket takes it, which is why Run can finish before the accept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var ctx = new ActionContext();
            ctx.Variables["Name"] = "wörld";

            // %Name% is replaced from the context variables. The ö is two bytes in UTF-8, so the
            // decoded text only matches if the action encoded it as UTF-8.
            var text = Send(port, new DataTarget { Value = "hello %Name%" });
            text.Encoding = ActionTextEncoding.UnicodeUTF8;
            Run(text, ctx);
            using (var peer = listener.AcceptSocket())
                Assert.Equal("hello wörld", Encoding.UTF8.GetString(ReadToEnd(peer)));

            // Binary encoding sends ValueBytes as given; the 255 byte on its own is not valid
            // UTF-8, so it only arrives intact when no text encoding is applied.
            var binary = Send(port, new DataTarget { ValueBytes = new byte[] { 0, 1, 255 } });
            binary.Encoding = ActionTextEncoding.Binary;
            Run(binary, ctx);
            using (var peer = listener.AcceptSocket())
                Assert.Equal(new byte[] { 0, 1, 255 }, ReadToEnd(peer));
            Assert.Equal(IntegrationActionStatus.RanToCompletion, binary.Status);

            // An empty value sends nothing. With messaging on and the minimum level at Warning,
            // the action records a warning naming host and port, which is checked after the
            // listener stops.
            var empty = Send(port, new DataTarget { Value = "" });
            empty.MessagingEnabled = true;
            empty.MinimumMessageLevel = ActionMessageLevel.Warning;
            Run(empty, ctx);
            listener.Stop();
            Assert.Contains(empty.MessageCollection.ToList(), m => m.Text == $"TCP: no data was sent to 127.0.0.1:{port}.");
        }

        [Fact]
        public void SendSocket_KeepAlive_SecondSendReusesThePooledSocket()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Both keep-alive sends go to the same endpoint in one group. The peer must see
            // "one;two" on a single accepted connection, in group order.
            var group = new ActionGroup();
            foreach (var text in new[] { "one;", "two" })
            {
                var send = Send(port, new DataTarget { Value = text });
                send.KeepAlive = true;
                group.Add(send);
            }
            Run(group);
            // ReadToEnd returns only once the pooled socket is closed, so this also expects the
            // group's run to have closed it.
            using (var peer = listener.AcceptSocket())
                Assert.Equal("one;two", Encoding.UTF8.GetString(ReadToEnd(peer)));
            // Pending is false when no second connection waits in the backlog, meaning the second
            // send did not dial again.
            Assert.False(listener.Pending());
            listener.Stop();
        }

        [Fact]
        public void SendSocket_Udp_SendsDatagram()
        {
            // The UDP peer binds before the send so the datagram has a destination; its port is
            // passed to the action.
            using (var peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                var action = Send(((IPEndPoint)peer.Client.LocalEndPoint).Port, new DataTarget { Value = "datagram" });
                action.Protocol = SocketProtocol.Udp;
                Run(action);
                // Keeps Receive from blocking forever if the datagram never arrives.
                peer.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                Assert.Equal("datagram", Encoding.UTF8.GetString(peer.Receive(ref from)));
            }
        }

        [Fact]
        public void SendSocket_RefusedConnection_IsReported()
        {
            int port = FreePort();
            var action = Send(port, new DataTarget { Value = "x" });
            Run(action);
            Assert.Equal(IntegrationActionStatus.Faulted, action.Status);
            Assert.Contains("127.0.0.1:" + port, Messages(action));
        }

        /// <summary>Runs the read action on a free port, connects a peer, reads the welcome and sends the data.</summary>
        private static (ReadSocketAction action, ActionContext ctx, string received) ReadSocket(StreamDataEvent trigger, string response, Action<Socket> send)
        {
            // ReadTimeout bounds the wait for data. The peer is expected to receive the welcome
            // first and then the response, concatenated.
            var action = new ReadSocketAction { HostIPAddress = "127.0.0.1", Port = FreePort(), TriggerEvent = trigger, ReadTimeout = 3000 };
            action.WelcomeMessage = "welcome";
            action.ResponseMessage = response;
            var ctx = new ActionContext();
            // Run returns without waiting, so the action can listen while this thread connects as
            // the client.
            action.Run(ctx, false);
            var peer = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            // The action may not be listening yet, so the connect is retried every 50 ms. The
            // filter stops catching when i reaches 100, so the 101st failure propagates after
            // about 5 s of sleeps.
            for (int i = 0; !peer.Connected; i++)
            {
                try { peer.Connect(IPAddress.Loopback, action.Port); }
                catch (SocketException) when (i < 100) { Thread.Sleep(50); }
            }
            using (peer)
            {
                send(peer);
                // ReadToEnd returns only when the action closes the connection, so received holds
                // everything the action sent.
                string received = Encoding.UTF8.GetString(ReadToEnd(peer));
                try { action.Wait(); } catch (AggregateException) { }
                return (action, ctx, received);
            }
        }

        /// <summary>
        /// The peer sends "ab", then the rest 100 ms later. Five characters stop at "abcde", and
        /// the \r\n sequence ends the read after "ab\r\n". The 300 ms idle gap only follows the
        /// second part, so all seven characters of "abcdefg" arrive.
        /// </summary>
        public static TheoryData<StreamDataEvent, string> TriggerEvents => new TheoryData<StreamDataEvent, string>
        {
            { new CharacterNumberStreamDataEvent(5), "abcde" },
            { new CharacterSequenceStreamDataEvent("\r\n"), "ab\r\n" },
            { new IdleStreamDataEvent(300), "abcdefg" },
        };

        [Theory]
        [MemberData(nameof(TriggerEvents))]
        public void ReadSocket_ReadsUntilTriggerEvent_StoresText_SendsWelcomeAndResponse(StreamDataEvent trigger, string expected)
        {
            // The two parts are 100 ms apart so the trigger must span separate receives. That gap
            // is shorter than the idle trigger's 300 ms, so idle does not end the read after "ab".
            var (action, ctx, received) = ReadSocket(trigger, "got it", peer =>
            {
                peer.Send(Encoding.UTF8.GetBytes("ab"));
                Thread.Sleep(100);
                peer.Send(Encoding.UTF8.GetBytes(expected.Substring(2)));
            });
            Assert.Equal(IntegrationActionStatus.RanToCompletion, action.Status);
            // EventData holds the text up to and including what fired the trigger.
            Assert.Equal(expected, (string)ctx.Variables["EventData"]);
            Assert.Equal("welcomegot it", received);
        }

        [Fact]
        public void ReadSocket_Disconnect_EndsTheRead()
        {
            // With the disconnect trigger the read lasts until the peer shuts down its send side.
            // The empty response leaves only the welcome in what the peer receives.
            var (action, ctx, received) = ReadSocket(new DisconnectedStreamDataEvent(), "", peer =>
            {
                peer.Send(Encoding.UTF8.GetBytes("all of it"));
                peer.Shutdown(SocketShutdown.Send);
            });
            Assert.Equal(IntegrationActionStatus.RanToCompletion, action.Status);
            Assert.Equal("all of it", (string)ctx.Variables["EventData"]);
            Assert.Equal("welcome", received);
        }

        [Fact]
        public void ReadSocket_NoDataWithinReadTimeout_IsReported()
        {
            // Only two of the five characters arrive and the peer never shuts down, so the 3000 ms
            // ReadTimeout passes and the action faults with a no-data message.
            var (action, ctx, received) = ReadSocket(new CharacterNumberStreamDataEvent(5), "", peer => peer.Send(Encoding.UTF8.GetBytes("ab")));
            Assert.Equal(IntegrationActionStatus.Faulted, action.Status);
            Assert.Contains("No data was received from 127.0.0.1:", Messages(action));
        }

        [Fact]
        public void ReadSocket_ConfiguredPort5170_SurvivesTheXmlCopy()
        {
            // Round-trips through ToXML and FromXML; the port set before serialising must be read
            // back.
            var copy = IntegrationAction.FromXML<ReadSocketAction>(new ReadSocketAction { Port = 5170 }.ToXML());
            Assert.Equal(5170, copy.Port);
        }

        /// <summary>
        /// Invokes a non-public instance method by name and rethrows the inner exception, so tests
        /// see the method's own exception type instead of TargetInvocationException.
        /// </summary>
        private static object Step(SocketIntegration trigger, string name, params object[] args)
        {
            try { return typeof(SocketIntegration).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(trigger, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>Reads until what was read ends with the text; returns all that was read.</summary>
        private static string ReadUntil(Socket socket, string end)
        {
            string text = "";
            var buffer = new byte[1024];
            socket.ReceiveTimeout = 5000;
            int n;
            // The ending is checked before each Receive, so the loop stops as soon as the marker
            // has arrived instead of waiting for more data.
            while (!text.EndsWith(end) && (n = socket.Receive(buffer)) > 0)
                text += Encoding.UTF8.GetString(buffer, 0, n);
            return text;
        }

        /// <summary>
        /// The steps of the socket trigger's loop past KeepRunning: listen, accept, then one step
        /// per event. Each answer waits for the client's next data, read by the actions.
        /// </summary>
        [Fact]
        public void SocketTrigger_TwoMessagesInOnePacket_EachRunsTheActions_WhichAnswerOnTheConnection()
        {
            // The ';' trigger splits the client's data into events. After each event's actions,
            // the response message is sent with %EventData% replaced.
            var trigger = new SocketIntegration { Port = FreePort(), TriggerEvent = new CharacterSequenceStreamDataEvent(";"), ResponseMessage = "done %EventData%|" };
            trigger.Actions.Add(new SendSocketAction { SendToInboundConnection = true, Source = new DataTarget { Value = "%EventData%%SocketClientIPAddress%:%SocketPort%|" } });
            // Reads the client's next message up to '.' into Next, so each event blocks until the
            // client sends it or 5 s pass.
            trigger.Actions.Add(new ReadSocketAction { ReadFromInboundConnection = true, TriggerEvent = new CharacterSequenceStreamDataEvent("."), ReadTimeout = 5000, DataContentVariable = "Next" });
            trigger.Actions.Add(new SendSocketAction { SendToInboundConnection = true, Source = new DataTarget { Value = "%Next%|" } });
            var ctx = new ActionContext();
            // StartListening returns the TcpListener, which the test stops itself at the end.
            var listener = (TcpListener)Step(trigger, "StartListening", ctx, trigger);
            using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                client.Connect(IPAddress.Loopback, trigger.Port);
                var connection = Step(trigger, "AcceptConnection", ctx, trigger, listener);
                // The three event steps run on a pool thread because each blocks on the client.
                // The first two take "one;" and "two;", and the third is expected to return false
                // once the client shuts down sending.
                var events = Task.Run(() => Enumerable.Range(0, 3).Select(i => (bool)Step(trigger, "ProcessSocketEvent", ctx, trigger, connection)).ToArray());
                string from = client.LocalEndPoint.ToString();
                // Both messages go in one send, so the second must stay buffered for the second
                // event.
                client.Send(Encoding.UTF8.GetBytes("one;two;"));
                Assert.Equal($"one;{from}|", ReadUntil(client, "|"));
                client.Send(Encoding.UTF8.GetBytes("a."));
                // Event one reads "a.", sends "a.|", then the response "done one;|". Event two
                // then starts with "two;" plus the client endpoint and "|".
                Assert.Equal($"a.|done one;|two;{from}|", ReadUntil(client, $"two;{from}|"));
                client.Send(Encoding.UTF8.GetBytes("b."));
                Assert.Equal("b.|done two;|", ReadUntil(client, "done two;|"));
                // Shutting down the send side gives the third event end of stream, so it returns
                // false.
                client.Shutdown(SocketShutdown.Send);
                Assert.True(events.Wait(5000));
                Assert.Equal(new[] { true, true, false }, events.Result);
            }
            listener.Stop();
            // Only the two events that ran the actions count as successes.
            Assert.Equal(2, trigger.SuccessTriggerCount);
        }

        [Fact]
        public void SocketTrigger_ClientPastTheMaximum_AndAnInvalidPort_AreReported()
        {
            var trigger = new SocketIntegration { Port = FreePort(), MaxConnections = 1, MessagingEnabled = true, MinimumMessageLevel = ActionMessageLevel.Warning };
            var listener = (TcpListener)Step(trigger, "StartListening", new ActionContext(), trigger);
            using (var first = new TcpClient("127.0.0.1", trigger.Port))
            using (var second = new TcpClient())
            {
                // The first client is within the limit of one, so AcceptConnection returns a
                // connection.
                Assert.NotNull(Step(trigger, "AcceptConnection", new ActionContext(), trigger, listener));
                second.Connect(IPAddress.Loopback, trigger.Port);
                // With the first still open, the second client exceeds MaxConnections. The step
                // returns null and closes it: the client reads 0 bytes. A warning is built from
                // the same resource string with display name, limit and the client's endpoint.
                Assert.Null(Step(trigger, "AcceptConnection", new ActionContext(), trigger, listener));
                Assert.Equal(0, second.GetStream().Read(new byte[1], 0, 1));
                string refused = string.Format(Properties.Resources.Msg_SocketIntegration_ExceedMaxConnections, trigger.DisplayName, 1, second.Client.LocalEndPoint);
                Assert.Contains(trigger.MessageCollection.ToList(), m => m.Text == refused);
            }
            listener.Stop();
            // 70000 is above 65535, so ValidateSettings throws with the 1 to 65535 range in its
            // message.
            trigger.Port = 70000;
            var ex = Assert.Throws<InvalidIntegrationActionException>(() => Step(trigger, "ValidateSettings"));
            Assert.Equal(string.Format(Properties.Resources.Msg_SocketIntegration_InvalidPort, trigger.DisplayName, 70000, 1, 65535), ex.Message);
        }

        /// <summary>
        /// Null when the variable is unset; each serial test then fails at its NotNull check.
        /// </summary>
        private static readonly string SerialPort = Environment.GetEnvironmentVariable("SERIAL_TEST_PORT");

        /// <summary>Opens the device end of the pty pair; reads time out after 5 s.</summary>
        private static FileStream Device() => new FileStream(Environment.GetEnvironmentVariable("SERIAL_TEST_DEVICE"), FileMode.Open, FileAccess.ReadWrite);

        /// <summary>
        /// Loops until exactly count bytes are read, since one read can return fewer. Callers pass
        /// expected.Length, which equals the byte count only for ASCII text like these tests use.
        /// </summary>
        private static string ReadDevice(FileStream device, int count)
        {
            var read = Task.Run(() =>
            {
                var buffer = new byte[count];
                for (int n = 0; n < count;)
                    n += device.Read(buffer, n, count - n);
                return Encoding.UTF8.GetString(buffer);
            });
            // The read runs on a task so a missing reply fails the test after 5 s instead of
            // blocking.
            Assert.True(read.Wait(5000), "no data at the device end");
            return read.Result;
        }

        private static void WriteDevice(FileStream device, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            device.Write(bytes, 0, bytes.Length);
            // Pushes the bytes out of the FileStream buffer so the port end sees them now.
            device.Flush();
        }

        /// <summary>
        /// Each action gets its own settings object with only the port name set.
        /// </summary>
        private static SerialInterfacePort PortSettings() => new SerialInterfacePort { PortName = SerialPort };

        [Fact]
        public void WriteSerialPort_TextAndBytesReachTheDevice()
        {
            Assert.NotNull(SerialPort);
            using (var device = Device())
            {
                var text = new WriteSerialPortAction { Port = PortSettings(), Message = new DataTarget { Value = "hi %Name%" } };
                var ctx = new ActionContext();
                ctx.Variables["Name"] = "there";
                Run(text, ctx);
                // "hi there" is 8 bytes, so exactly that many are read.
                Assert.Equal("hi there", ReadDevice(device, 8));

                var binary = new WriteSerialPortAction { Port = PortSettings(), Encoding = ActionTextEncoding.Binary, Message = new DataTarget { ValueBytes = Encoding.UTF8.GetBytes("AB") } };
                Run(binary);
                Assert.Equal("AB", ReadDevice(device, 2));
                Assert.Equal(IntegrationActionStatus.RanToCompletion, binary.Status);
            }
        }

        [Fact]
        public void ReadSerialPort_ReadsUntilTheTriggerEvent()
        {
            Assert.NotNull(SerialPort);
            using (var device = Device())
            {
                var action = new ReadSerialPortAction { Port = PortSettings(), TriggerEvent = new CharacterSequenceStreamDataEvent(";") };
                var ctx = new ActionContext();
                action.Run(ctx, false);
                // Gives the action time to open the port before the data is written.
                Thread.Sleep(300);
                WriteDevice(device, "12;34");
                action.Wait();
                // The read stops at the first ';', leaving "34" unread.
                Assert.Equal("12;", (string)ctx.Variables["EventData"]);
            }
        }

        [Fact]
        public void SerialPortTrigger_DataRunsTheActions_WhichAnswerOnTheInboundPort()
        {
            Assert.NotNull(SerialPort);
            var trigger = new SerialPortIntegration { Port = PortSettings(), TriggerEvent = new CharacterSequenceStreamDataEvent(";") };
            trigger.Actions.Add(new WriteSerialPortAction { UseInboundCounnection = true, Message = new DataTarget { Value = "ack %EventData%" } });
            // Methods are looked up among all non-public instance methods and picked by name with
            // First.
            var step = typeof(SerialPortIntegration).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance);
            // Opening the inbound connection directly lets the test own the port and close it in
            // finally.
            var connection = step.First(m => m.Name == "OpenInboundConnection").Invoke(trigger, new object[] { trigger });
            try
            {
                using (var device = Device())
                {
                    // Data that arrives with an event stays buffered for the next one.
                    WriteDevice(device, "xyz;uv;");
                    foreach (var expected in new[] { "ack xyz;", "ack uv;" })
                    {
                        // Each call handles one event; the action writes "ack " plus the event
                        // data back through the inbound connection.
                        step.First(m => m.Name == "ProcessSerialPortEvent").Invoke(trigger, new object[] { new ActionContext(), trigger, connection });
                        Assert.Equal(expected, ReadDevice(device, expected.Length));
                    }
                    Assert.Equal(2, trigger.SuccessTriggerCount);
                }
            }
            finally
            {
                ((Seagull.Integrations.IO.SerialPortConnection)connection).SerialPort.Close();
            }
        }
    }
}
