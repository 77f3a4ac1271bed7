/*
 * Exercises ClientInfo and Server over loopback sockets. Each test gets a fresh Server on a free
 * port that records every byte packet it reads, and Connect makes client-side ClientInfos that
 * record into their own lists. The tests cover framing of large and back-to-back packets,
 * broadcasts, encrypted joins through a recording relay, closing once, and SimpleDecryptor undoing
 * SimpleEncryptor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenteFen;
using Xunit;

namespace FenteFen.Tests
{
    public class ClientInfoTests : IDisposable
    {
        private readonly List<ClientInfo> m_accepted = new List<ClientInfo>();
        private readonly List<byte[]> m_serverRead = new List<byte[]>();
        private readonly Server m_server;
        private readonly int m_port = NetUtils.GetFreePort();

        public ClientInfoTests()
        {
            // The accept callback subscribes to the packets before returning true; adds are locked
            // because they come from receive callbacks on other threads.
            m_server = new Server(m_port, new DelayController(), (server, ci) =>
            {
                ci.OnReadBytes += (from, bytes, len) => { lock (m_serverRead) m_serverRead.Add(bytes); };
                lock (m_accepted) m_accepted.Add(ci);
                return true;
            });
        }

        public void Dispose()
        {
            m_server.Close();
        }

        private static ClientInfo Connect(int port, List<byte[]> read, EncryptionType encryption = EncryptionType.None)
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Connect(IPAddress.Loopback, port);
            // startNow is false, so EncryptionType and the handler are in place before
            // BeginReceive starts the first read.
            var client = new ClientInfo(socket, false) { EncryptionType = encryption };
            client.OnReadBytes += (from, bytes, len) => { lock (read) read.Add(bytes); };
            client.BeginReceive();
            return client;
        }

        private static byte[] RandomBytes(int length)
        {
            var bytes = new byte[length];
            // Seeded by the length, so the same length always gives the same bytes, which lets a
            // test rebuild what it sent.
            new Random(length).NextBytes(bytes);
            return bytes;
        }

        [Fact]
        public void PacketsSentBackToBackArriveOneByOneWhole()
        {
            var client = Connect(m_port, new List<byte[]>());
            // The 20000 bytes span several 8192-byte reads, and the empty packet is a frame of
            // length zero.
            var packets = new[] { RandomBytes(1), RandomBytes(20000), new byte[0], RandomBytes(7) };
            foreach (var packet in packets)
            {
                client.Send(packet);
            }
            // Only the first 100 of the 300 bytes go out.
            client.Send(RandomBytes(300), 100);

            TestGame.WaitFor(() => { lock (m_serverRead) return m_serverRead.Count == 5; });
            Assert.Equal(packets.Append(RandomBytes(300).Take(100).ToArray()), m_serverRead);
        }

        [Fact]
        public void BroadcastsReachEveryClient()
        {
            var reads = new[] { new List<byte[]>(), new List<byte[]>() };
            var messages = new List<string>();
            foreach (var read in reads)
            {
                var client = Connect(m_port, read);
                client.OnReadMessage += (from, code, bytes, len) => { lock (messages) messages.Add(code + ":" + Encoding.UTF8.GetString(bytes, 0, len)); };
            }
            TestGame.WaitFor(() => m_server.Clients.Count == 2);

            // Broadcast sends a Length frame and BroadcastMessage a CodeAndLength frame; each
            // client raises OnReadBytes for the first and OnReadMessage for the second.
            m_server.Broadcast(new byte[] { 1, 2, 3 });
            m_server.BroadcastMessage(42u, Encoding.UTF8.GetBytes("hello"), ParameterType.String);

            TestGame.WaitFor(() => { lock (messages) return messages.Count == 2; });
            Assert.Equal(new[] { "42:hello", "42:hello" }, messages);
            foreach (var read in reads)
            {
                Assert.Equal(new[] { new byte[] { 1, 2, 3 } }, read);
            }
        }

        [Theory]
        [InlineData(EncryptionType.ServerKey)]
        [InlineData(EncryptionType.ServerRSAClientKey)]
        public void EncryptedConnectionCarriesDataBothWays(EncryptionType encryption)
        {
            byte[] toClient = Encoding.ASCII.GetBytes("from the server, in plain text");
            byte[] toServer = Encoding.ASCII.GetBytes("from the client, in plain text");
            m_server.DefaultEncryptionType = encryption;
            // Sends one packet to each client reported ready, which must arrive exactly once.
            m_server.OnClientReady = (server, ci) => { ci.Send(toClient); return true; };

            // A game's state broadcast every millisecond while the client joins.
            bool joined = false;
            // These broadcasts can be asked for before the key is known or arrive in the same read
            // as the key, so they exercise held frames and the decrypting of bytes after the key.
            var broadcasting = Task.Run(() =>
            {
                for (int i = 0; !joined && i < 10000; ++i)
                {
                    m_server.Broadcast(BitConverter.GetBytes(i));
                    Thread.Sleep(1);
                }
            });

            var wire = new MemoryStream();
            var clientRead = new List<byte[]>();
            // The client connects through the relay, so every byte in both directions is also
            // written to wire.
            var client = Connect(StartRelay(wire), clientRead, encryption);
            bool closed = false;
            client.OnClose += ci => closed = true;
            // Sent before the key exchange, so it is held, and it must still reach the server
            // once.
            client.Send(toServer);
            TestGame.WaitFor(() => { lock (clientRead) return clientRead.Count > 20; });
            joined = true;
            TestGame.WaitFor(() => broadcasting.IsCompleted);
            TestGame.WaitFor(() => { lock (m_serverRead) return m_serverRead.Count == 1; });

            byte[][] states;
            lock (clientRead)
            {
                Assert.Single(clientRead, packet => packet.SequenceEqual(toClient));
                states = clientRead.Where(packet => !packet.SequenceEqual(toClient)).ToArray();
            }
            // Every other packet is a 4-byte state, and the states must be consecutive, so none
            // was lost, reordered or garbled.
            Assert.All(states, state => Assert.Equal(sizeof(int), state.Length));
            int first = BitConverter.ToInt32(states[0], 0);
            Assert.Equal(Enumerable.Range(first, states.Length), states.Select(state => BitConverter.ToInt32(state, 0)));
            Assert.False(closed);
            Assert.Equal(toServer, m_serverRead[0]);
            string seen;
            lock (wire) seen = Encoding.ASCII.GetString(wire.ToArray());
            // Neither plain text appears on the wire, so both directions were encrypted.
            Assert.DoesNotContain("plain text", seen);
        }

        /// <summary> Passes bytes between a client and the server, and keeps a copy of them. </summary>
        private int StartRelay(MemoryStream wire)
        {
            int relayPort = NetUtils.GetFreePort();
            var listener = new TcpListener(IPAddress.Loopback, relayPort);
            listener.Start();
            Task.Run(() =>
            {
                // Accepts one client only, then stops listening.
                var inbound = listener.AcceptSocket();
                listener.Stop();
                var outbound = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                outbound.Connect(IPAddress.Loopback, m_port);
                Task.Run(() => Pipe(inbound, outbound, wire));
                // Each direction has its own pipe, and both write into wire under its lock.
                Pipe(outbound, inbound, wire);
            });
            return relayPort;
        }

        private static void Pipe(Socket from, Socket to, MemoryStream wire)
        {
            var buffer = new byte[4096];
            int read;
            // Receive returns 0 once the sender shuts its side, which ends the pipe.
            while ((read = from.Receive(buffer)) > 0)
            {
                lock (wire) wire.Write(buffer, 0, read);
                to.Send(buffer, read, SocketFlags.None);
            }
        }

        [Fact]
        public void CloseRaisesOnCloseOnceOnBothSides()
        {
            var client = Connect(m_port, new List<byte[]>());
            int clientClosed = 0;
            client.OnClose += ci => clientClosed++;
            TestGame.WaitFor(() => m_server.Clients.Count == 1);
            var accepted = m_accepted[0];
            Assert.Equal(accepted.ID, m_server.GetClientId(accepted));
            int closed = 0;
            accepted.OnClose += ci => closed++;

            accepted.Close("Kicked by test", null);
            // The second call returns at once, so OnClose counts 1.
            accepted.Close("Kicked again", null);

            Assert.Equal(1, closed);
            Assert.False(m_server.ContainsClient(accepted));
            Assert.Equal(-1, m_server.GetClientId(accepted));
            // The client sees the socket close as a zero-byte read and closes itself.
            TestGame.WaitFor(() => clientClosed == 1);
        }

        [Fact]
        public void SimpleDecryptorUndoesSimpleEncryptor()
        {
            byte[] key = EncryptionUtils.GetRandomBytes(24, false);
            Assert.NotEqual(new byte[24], key);
            Assert.NotEqual(key, EncryptionUtils.GetRandomBytes(24, false));
            // With true a length byte comes first, so 4 bytes give 5.
            byte[] prefixed = EncryptionUtils.GetRandomBytes(4, true);
            Assert.Equal(5, prefixed.Length);
            Assert.Equal(4, prefixed[0]);

            byte[] plain = RandomBytes(1000);
            byte[] data = (byte[])plain.Clone();
            new SimpleEncryptor(key).DoBytes(data, 0, data.Length);
            Assert.NotEqual(plain, data);
            new SimpleDecryptor(key).DoBytes(data, 0, data.Length);
            Assert.Equal(plain, data);
        }
    }
}
