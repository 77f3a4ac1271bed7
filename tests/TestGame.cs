using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using FenteFen;
using FenteFen.Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenteFen.Tests
{
    /// <summary>
    /// The game's part, as the tests play it: the example's chat desc and handler, an adapter,
    /// and descs of the tests' own with their container.
    /// </summary>
    public class TestAdapter : NetworkConnection.INetworkAdapter
    {
        public float MaxDelay = 1000f;
        public float TimeToPing = 0f;

        public int GenNewId()
        {
            return 0;
        }

        public float GetMaxDelayForPlayer(int playerId)
        {
            return MaxDelay;
        }

        public float GetTimeToPing()
        {
            return TimeToPing;
        }
    }

    /// <summary> A desc that no handler takes. </summary>
    public class SilentDesc : CmdDesc
    {
    }

    [AssemblyIndexOrder(1)]
    public class IndexedDesc : CmdDesc
    {
    }

    [AssemblyIndexOrder(0), DescVersionOrder(1)]
    public class WithBothDesc : CmdDesc
    {
    }

    [DescVersionOrder(2)]
    public class NewerDesc : CmdDesc
    {
    }

    [DescVersionOrder(1)]
    public class OlderDesc : CmdDesc
    {
    }

    public class TestDescContainer : DescContainer
    {
        public const int FirstId = 1000;

        public TestDescContainer() : base(FirstId)
        {
        }
    }

    public static class TestGame
    {
        private static readonly List<SocketNetworkConnection> sm_created = new List<SocketNetworkConnection>();

        static TestGame()
        {
            CmdDesc.LoadDescs(new ChatDescContainer());
            CmdDesc.LoadHandlers(typeof(ChatHandler).Assembly);
            CmdDesc.LoadDescs(new TestDescContainer());
        }

        /// <summary> Registers the test descs and handlers once. </summary>
        public static void Load()
        {
        }

        public static ChatDesc Chat(string text)
        {
            Load();
            var desc = CmdDesc.Get<ChatDesc>();
            desc.Text = text;
            return desc;
        }

        public static SocketNetworkConnection NewConnection(TestAdapter adapter = null)
        {
            Load();
            var connection = new SocketNetworkConnection(adapter ?? new TestAdapter());
            connection.Init();
            sm_created.Add(connection);
            return connection;
        }

        public static void DisconnectAll()
        {
            foreach (var connection in sm_created)
            {
                connection.Disconnect();
            }
            sm_created.Clear();
        }

        /// <summary> The host's ClientInfo for a client connection. </summary>
        public static ClientInfo HostSideOf(SocketNetworkConnection host, SocketNetworkConnection client)
        {
            int port = client.GetClientInfo().Socket.LocalEndPoint.Port();
            return host.GetServerInfo().Clients.Find(ci => ci.RemotePort() == port);
        }

        /// <summary> A host on a free loopback port. </summary>
        public static SocketNetworkConnection StartHost(out int port, bool multithreaded = true, TestAdapter adapter = null)
        {
            var host = NewConnection(adapter);
            port = NetUtils.GetFreePort();
            host.StartHost(new HostInfo { Port = port }, multithreaded);
            return host;
        }

        /// <summary> A client (a new one, or the one given) connected to the host, both sides told. </summary>
        public static SocketNetworkConnection Connect(SocketNetworkConnection host, int port, bool multithreaded = true,
            SocketNetworkConnection client = null, string ip = "127.0.0.1")
        {
            client = client ?? NewConnection();
            int players = host.GetServerInfo().Clients.Count;
            bool connected = false;
            client.EventConnectedToServer += () => connected = true;
            client.Connect(ip, port, multithreaded);
            WaitFor(() => connected && host.GetServerInfo().Clients.Count > players, host, client);
            return client;
        }

        /// <summary>
        /// Ticks the connections, as a game's frames do, until the condition holds or ten
        /// seconds pass.
        /// </summary>
        public static void WaitFor(Func<bool> condition, params NetworkConnection[] connections)
        {
            var deadline = Stopwatch.StartNew();
            while (!condition() && deadline.Elapsed < TimeSpan.FromSeconds(10))
            {
                foreach (var connection in connections)
                {
                    connection.Tick(0f);
                }
                Thread.Sleep(5);
            }
            Assert.True(condition(), "Condition not met within ten seconds.");
        }
    }
}
