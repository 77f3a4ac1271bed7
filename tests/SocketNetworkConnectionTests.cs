/*
 * Drives SocketNetworkConnection end to end over loopback through TestGame helpers: starting
 * hosts, connecting clients, delivering commands, pings and kicks, disconnecting and counting
 * traffic. Each test registers event handlers, then waits for the conditions those handlers set.
 * Dispose calls TestGame.DisconnectAll after every test. Chats collects received commands in
 * arrival order, cast to ChatDesc.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FenteFen;
using FenteFen.Example;
using Xunit;

namespace FenteFen.Tests
{
    public class SocketNetworkConnectionTests : IDisposable
    {
        public void Dispose()
        {
            TestGame.DisconnectAll();
        }

        private static ConcurrentQueue<ChatDesc> Chats(NetworkConnection connection)
        {
            var chats = new ConcurrentQueue<ChatDesc>();
            // A ConcurrentQueue, because the test thread reads it while events add to it.
            connection.EventCmdReceived += cmd => chats.Enqueue((ChatDesc)cmd);
            return chats;
        }

        [Fact]
        public void HostIsInitializedOnceItListens()
        {
            var host = TestGame.NewConnection();
            int port = NetUtils.GetFreePort();
            Server listening = null;
            host.EventServerInitialized += () => listening = host.GetServerInfo();
            // With true, the initialized event has already run when StartHost returns, so
            // listening is set.
            host.StartHost(new HostInfo { Port = port }, true);
            Assert.Equal(port, listening.Port);

            var second = TestGame.NewConnection();
            bool initialized = false;
            second.EventServerInitialized += () => initialized = true;
            // The port is taken, so the second host throws, raises no event and stays in None.
            Assert.Throws<HostErrorExeption>(() => second.StartHost(new HostInfo { Port = port }, true));
            Assert.False(initialized);
            Assert.Equal(NetworkState.None, second.State);

            // The failed host connects as a client, and a client can't start a host.
            TestGame.Connect(host, port, true, second);
            // second is now a client, so starting a host even on a free port throws.
            Assert.Throws<HostErrorExeption>(() => second.StartHost(new HostInfo { Port = NetUtils.GetFreePort() }, true));
        }

        [Fact]
        public void ClientConnectsWithQueuedEventsAndFailsWhereNobodyListens()
        {
            int port;
            var host = TestGame.StartHost(out port, false);
            ClientInfo joined = null;
            host.EventPlayerConnected += ci => joined = ci;
            var client = TestGame.NewConnection();
            bool connected = false;
            client.EventConnectedToServer += () => connected = true;

            client.Connect("localhost", port, false);
            // With false the events are queued, so connected is still false right after Connect.
            Assert.False(connected);
            TestGame.WaitFor(() => connected && joined != null, host, client);
            Assert.Equal(NetworkState.ClientActive, client.State);
            // The server has the fixed id 1, and the client's local id is the id its ClientInfo
            // got.
            Assert.Equal(1, client.ServerId);
            Assert.Equal(client.GetClientInfo().ID, client.LocalId);
            Assert.Same(joined, TestGame.HostSideOf(host, client));

            // Each queued sent event sees its command as it was sent, not as the pool reused it.
            var sentTexts = new List<string>();
            client.EventCmdSended += (cmd, to) => { if (cmd is ChatDesc) sentTexts.Add(((ChatDesc)cmd).Text); };
            client.Send(TestGame.Chat("a"));
            client.Send(TestGame.Chat("b"));
            // Both sent events are raised on this tick.
            client.Tick(0f);
            Assert.Equal(new[] { "a", "b" }, sentTexts);

            // An IP with no reverse DNS entry is taken as it is.
            Assert.True(TestGame.Connect(host, port, false, null, "127.0.0.2").IsClient());

            var lonely = TestGame.NewConnection();
            bool failed = false;
            lonely.EventFailedToConnect += () => failed = true;
            // Nobody listens on a fresh free port, so the connect fails and the connection is not
            // valid.
            lonely.Connect("127.0.0.1", NetUtils.GetFreePort(), false);
            TestGame.WaitFor(() => failed, lonely);
            Assert.False(lonely.IsValid());

            // A listener that accepts nobody: once its queue is full, a connect waits for an answer.
            var busy = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            busy.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // A backlog of zero with three pending connects fills the queue, so the next connect
            // gets no answer.
            busy.Listen(0);
            for (int i = 0; i < 3; ++i)
            {
                new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp).ConnectAsync(busy.LocalEndPoint);
            }
            var waiting = TestGame.NewConnection();
            bool gaveUp = false;
            waiting.EventFailedToConnect += () => gaveUp = true;
            // Run on a task because Connect may block while it waits.
            var connecting = Task.Run(() => waiting.Connect("127.0.0.1", busy.LocalEndPoint.Port(), false));
            // Connect must have returned and the failure event must have fired; ticks then bring
            // the state back to None.
            TestGame.WaitFor(() => connecting.IsCompleted && gaveUp);
            TestGame.WaitFor(() => waiting.State == NetworkState.None, waiting);
            busy.Close();
        }

        [Fact]
        public void ClientCommandReachesHostAndOneWithoutHandlerIsKicked()
        {
            int port;
            var host = TestGame.StartHost(out port);
            var client = TestGame.Connect(host, port);
            int playerId = TestGame.HostSideOf(host, client).ID;
            var chats = Chats(host);
            var sent = new ConcurrentQueue<string>();
            client.EventCmdSended += (cmd, to) => sent.Enqueue(cmd.Name() + " to " + to);

            client.Send(TestGame.Chat("hello"));
            TestGame.WaitFor(() => chats.Count == 1);
            ChatDesc chat;
            chats.TryDequeue(out chat);
            Assert.Equal("hello", chat.Text);
            // From is the id the host gave this player.
            Assert.Equal(playerId, chat.From);
            Assert.Same(chat, Assert.IsType<ChatHandler>(chat.Handler).Desc);
            // A client's commands go to the server, id 1.
            Assert.Contains("ChatDesc to 1", sent);

            bool disconnected = false, dropped = false;
            client.EventDisconnectedFromServer += () => disconnected = true;
            host.EventPlayerDisconnected += id => dropped = id == playerId;
            // A desc without a handler gets its sender kicked: the client is told and the host
            // drops that player.
            client.Send(CmdDesc.Get<SilentDesc>());
            TestGame.WaitFor(() => disconnected && dropped);
            Assert.Equal(NetworkState.None, client.State);
        }

        [Fact]
        public void HostCommandsReachTheClientsTheyAreFor()
        {
            int port;
            var host = TestGame.StartHost(out port);
            var first = TestGame.Connect(host, port);
            var second = TestGame.Connect(host, port);
            var hostChats = Chats(host);
            var firstChats = Chats(first);
            var secondChats = Chats(second);
            int firstId = TestGame.HostSideOf(host, first).ID;

            host.Send(TestGame.Chat("to first"), firstId);
            // Sent by id, by ClientInfo, and by a list of ids that also holds the host's own id.
            host.Send(TestGame.Chat("to second"), TestGame.HostSideOf(host, second));
            host.Send(TestGame.Chat("to first and host"), new List<int> { firstId, host.LocalId });
            host.SendAllClients(TestGame.Chat("to all"));

            TestGame.WaitFor(() => firstChats.Count == 3 && secondChats.Count == 2);
            Assert.Equal(new[] { "to first", "to first and host", "to all" }, Array.ConvertAll(firstChats.ToArray(), c => c.Text));
            Assert.Equal(new[] { "to second", "to all" }, Array.ConvertAll(secondChats.ToArray(), c => c.Text));
            // Only the list holding host.LocalId reaches the host, delivered locally from itself;
            // SendAllClients does not.
            ChatDesc local = Assert.Single(hostChats);
            Assert.Equal("to first and host", local.Text);
            Assert.Equal(host.LocalId, local.From);
        }

        [Fact]
        public void WelcomeSentOnJoinComesFromTheServerAfterConnected()
        {
            int port;
            var host = TestGame.StartHost(out port);
            host.EventPlayerConnected += ci => host.Send(TestGame.Chat("welcome"), ci.ID);
            var welcomes = new ConcurrentQueue<string>();

            // Several joins, as a welcome can race the connected event in some joins only.
            for (int i = 0; i < 5; ++i)
            {
                var client = TestGame.NewConnection();
                bool connected = false;
                client.EventConnectedToServer += () => connected = true;
                // A welcome received before EventConnectedToServer is marked, so the assertion
                // below catches it.
                client.EventCmdReceived += cmd => welcomes.Enqueue(((ChatDesc)cmd).Text + " from " + cmd.From + (connected ? "" : " before connected"));
                TestGame.Connect(host, port, true, client);
            }

            TestGame.WaitFor(() => welcomes.Count == 5);
            // Every welcome came after connected and from the server id 1.
            Assert.All(welcomes, welcome => Assert.Equal("welcome from 1", welcome));
        }

        [Fact]
        public void PingMeasuresRoundTripAndSilentPlayerIsKicked()
        {
            var adapter = new TestAdapter { MaxDelay = 5f };
            int port;
            var host = TestGame.StartHost(out port, true, adapter);
            var connecting = Stopwatch.StartNew();
            var client = TestGame.Connect(host, port);
            int playerId = TestGame.HostSideOf(host, client).ID;
            // A ping is answered on connect, and the measured round trip lies between zero and the
            // time since connecting.
            TestGame.WaitFor(() => client.NetworkTraffic.GetTraffic(typeof(CmdPingAnswerDesc)).m_receivedCount == 1);
            int ping = client.Ping;
            Assert.InRange(ping, 0, connecting.ElapsedMilliseconds);

            adapter.TimeToPing = 1f;
            // A tick longer than TimeToPing makes the host send a ping, whose answer it counts.
            host.Tick(1.5f);
            TestGame.WaitFor(() => host.NetworkTraffic.GetTraffic(typeof(CmdPingAnswerDesc)).m_receivedCount == 1);
            adapter.TimeToPing = 0f;
            Assert.Equal(-1f, host.DelayController.GetPlayerDelayIn(host.ServerId));
            Assert.Equal(-1f, host.DelayController.GetPlayerDelayOut(host.ServerId));

            bool kicked = false;
            host.EventPlayerDisconnected += id => kicked = id == playerId;
            host.DelayController.NeedPlayerWaitLong(playerId, 10f);
            // In this test, after 8 of the 10 granted by NeedPlayerWaitLong the player is still
            // connected; a second 8 takes the total past 10 and the player is kicked.
            host.Tick(8f);
            Assert.Equal(-2f, host.DelayController.GetPlayerDelayIn(playerId));
            Assert.True(host.GetServerInfo().ContainsClient(playerId));
            host.Tick(8f);
            TestGame.WaitFor(() => kicked && connecting.ElapsedMilliseconds > ping + 20);
            // The client's ping is still the one measured on connect.
            Assert.Equal(ping, client.Ping);
        }

        [Fact]
        public void KickAndDisconnectTellBothSides()
        {
            int port;
            var host = TestGame.StartHost(out port);
            var kicked = TestGame.Connect(host, port);
            var leaving = TestGame.Connect(host, port);
            var staying = TestGame.Connect(host, port);
            var dropped = new ConcurrentQueue<int>();
            host.EventPlayerDisconnected += dropped.Enqueue;
            bool kickedTold = false, stayingTold = false, shutdown = false;
            kicked.EventDisconnectedFromServer += () => kickedTold = true;
            staying.EventDisconnectedFromServer += () => stayingTold = true;
            host.EventServerShutdown += () => shutdown = true;
            int kickedId = TestGame.HostSideOf(host, kicked).ID;
            int leavingId = TestGame.HostSideOf(host, leaving).ID;
            int stayingId = TestGame.HostSideOf(host, staying).ID;

            // The kicked player is dropped first, the leaving one next, and the staying one when
            // the host shuts down.
            host.Kick(kickedId);
            TestGame.WaitFor(() => kickedTold && dropped.Count == 1);
            leaving.Disconnect();
            TestGame.WaitFor(() => dropped.Count == 2);
            Assert.Equal(NetworkState.None, leaving.State);
            host.Disconnect();
            TestGame.WaitFor(() => stayingTold && shutdown);

            Assert.Equal(new[] { kickedId, leavingId, stayingId }, dropped);
            // After shutdown the server holds no clients and the kicked client is in None.
            Assert.Empty(host.GetServerInfo().Clients);
            Assert.Equal(NetworkState.None, kicked.State);
        }

        [Fact]
        public void TrafficCountsPacketsAndBytesPerDescType()
        {
            int port;
            var host = TestGame.StartHost(out port);
            var client = TestGame.Connect(host, port);
            var chats = Chats(host);

            client.Send(TestGame.Chat("a"));
            client.Send(TestGame.Chat("bb"));
            TestGame.WaitFor(() => chats.Count == 2);

            // A ping of 8 bytes on connect, then chats of 6 and 7.
            var sent = client.NetworkTraffic.GetTraffic(typeof(ChatDesc));
            var received = host.NetworkTraffic.GetTraffic(typeof(ChatDesc));
            // A chat is the 4-byte id, one length byte and the text: "a" gives 6 bytes and "bb"
            // gives 7, so 2 chats make 13.
            Assert.Equal(new[] { 2, 13, 2, 13 }, new[] { sent.m_sendedCount, sent.m_sendedBytes, received.m_receivedCount, received.m_receivedBytes });
            // The totals include the connect ping: 3 packets, 8 + 13 = 21 bytes.
            Assert.Equal("Sended: 3 packets (21 Bytes)", client.NetworkTraffic.GetSendedInfo());
            Assert.Equal("Received: 3 packets (21 Bytes)", host.NetworkTraffic.GetRecievedInfo());
        }
    }
}
