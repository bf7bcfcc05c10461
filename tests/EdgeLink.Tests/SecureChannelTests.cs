using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace EdgeLink.Tests
{
    public class SecureChannelTests
    {
        // Connects a client and a server socket over loopback and runs both handshakes.
        internal static void Pair(string serverKey, string clientKey, out Task<SecureChannel> server, out Task<SecureChannel> client, out Socket clientSocket)
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var cs = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            cs.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
            Socket ss = l.AcceptSocket();
            l.Stop();
            server = Task.Run(() => SecureChannel.Handshake(ss, serverKey, false, 3000));
            client = Task.Run(() => SecureChannel.Handshake(cs, clientKey, true, 3000));
            clientSocket = cs;
        }

        [Fact]
        public void SameKeyExchangesMessagesBothWays()
        {
            Pair("ABCD-EFGH-JKMN-PQRS", "ABCD-EFGH-JKMN-PQRS", out var st, out var ct, out _);
            using (SecureChannel s = st.Result, c = ct.Result)
            {
                // Offset 1 with count 3 sends only 1, 2, 3. The leading 9 is not sent.
                c.Send(Msg.Hello, new byte[] { 9, 1, 2, 3 }, 1, 3);
                Assert.True(s.Receive(out byte type, out byte[] payload));
                Assert.Equal(Msg.Hello, type);
                Assert.Equal(new byte[] { 1, 2, 3 }, payload);
                s.Send(Msg.Ping);
                Assert.True(c.Receive(out type, out payload));
                Assert.Equal(Msg.Ping, type);
                // A message with no payload arrives as an empty array.
                Assert.Empty(payload);
                c.Dispose();
                // Once the other end is disposed, Receive returns false instead of throwing.
                Assert.False(s.Receive(out type, out payload));
            }
        }

        [Fact]
        public void WrongKeyIsRefusedOnBothEnds()
        {
            Pair("ABCD-EFGH-JKMN-PQRS", "ZZZZ-EFGH-JKMN-PQRS", out var st, out var ct, out _);
            // Both ends must fail, not just one.
            Assert.ThrowsAny<Exception>(() => st.Result);
            Assert.ThrowsAny<Exception>(() => ct.Result);
        }

        [Fact]
        public void SilentPeerFailsWithinTimeout()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            using (var cs = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                cs.Connect(IPAddress.Loopback, ((IPEndPoint)l.LocalEndpoint).Port);
                Socket ss = l.AcceptSocket();
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The client never speaks. A 500 ms timeout must end the handshake well inside 3
                // s.
                Assert.ThrowsAny<Exception>(() => SecureChannel.Handshake(ss, "ABCD-EFGH-JKMN-PQRS", false, 500));
                Assert.True(sw.ElapsedMilliseconds < 3000);
            }
            l.Stop();
        }

        [Fact]
        public void ChangedFrameEndsTheChannel()
        {
            Pair("ABCD-EFGH-JKMN-PQRS", "ABCD-EFGH-JKMN-PQRS", out var st, out var ct, out Socket raw);
            using (SecureChannel s = st.Result, c = ct.Result)
            {
                // A well-formed length with bytes that were never authenticated.
                byte[] forged = new byte[4 + 64];
                Wire.PutInt(forged, 0, 64);
                forged[30] = 0x5A;
                raw.Send(forged);
                Assert.Throws<CryptographicException>(() => s.Receive(out _, out _));
            }
        }
    }
}
