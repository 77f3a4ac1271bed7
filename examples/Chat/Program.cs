/*
 * Runs a host and a client in one process over loopback and makes them chat. Descs and handlers
 * are registered first, then both connections are created, initialised and subscribed to events.
 * The host listens on a free port and the client connects to it. Nothing happens until the
 * connections are ticked, so Run drives each phase by ticking both until its condition holds. The
 * client sends two lines to the host, the host broadcasts one, then traffic is printed and both
 * sides shut down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace FenteFen.Example
{
    /// <summary>
    /// The game's side of the network layer: its adapter, one chat desc with its handler and
    /// container, a host and a client in one process, ticked like a game's frames.
    /// </summary>
    public class ChatAdapter : NetworkConnection.INetworkAdapter
    {
        /// <summary>
        /// Ids come from Interlocked.Increment, so the first is 101 and calls from several threads
        /// never get the same id.
        /// </summary>
        private int m_lastId = 100;

        public int GenNewId()
        {
            return Interlocked.Increment(ref m_lastId);
        }

        /// <summary>
        /// The same value for every player id.
        /// </summary>
        public float GetMaxDelayForPlayer(int playerId)
        {
            return 10f;
        }

        public float GetTimeToPing()
        {
            return 1f;
        }
    }

    public class ChatDesc : CmdDesc
    {
        public string Text { get; set; }

        /// <summary>
        /// The base writes the desc's id first, so calling it before the text keeps the id as the
        /// first field; ReadFrom must read in the same order.
        /// </summary>
        public override void WriteTo(BinaryWriter writer)
        {
            base.WriteTo(writer);
            writer.Write(this.Text);
        }

        public override void ReadFrom(BinaryReader reader)
        {
            base.ReadFrom(reader);
            this.Text = reader.ReadString();
        }
    }

    public class ChatHandler : CmdHandler<ChatDesc>
    {
        /// <summary>
        /// Static, so the host's and the client's handlers, both in this process, add to one count.
        /// </summary>
        public static int Received;

        public override void Execute()
        {
            Console.WriteLine("from " + Desc.From + ": " + Desc.Text);
            Received++;
        }
    }

    public class ChatDescContainer : DescContainer
    {
        public ChatDescContainer() : base(100)
        {
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // Registered before the connections exist, so a ChatDesc has its id and its
            // ChatHandler when the first chat is built.
            CmdDesc.LoadDescs(new ChatDescContainer());
            CmdDesc.LoadHandlers(typeof(Program).Assembly);

            var host = new SocketNetworkConnection(new ChatAdapter());
            var client = new SocketNetworkConnection(new ChatAdapter());
            host.Init();
            client.Init();
            host.EventCmdReceived += Execute;
            client.EventCmdReceived += Execute;
            host.EventPlayerConnected += ci => Console.WriteLine("host: player " + ci.ID + " connected");
            client.EventConnectedToServer += () => Console.WriteLine("client: connected as " + client.LocalId);

            int port = NetUtils.GetFreePort();
            host.StartHost(new HostInfo { HostName = "chat", Port = port }, false);
            client.Connect("127.0.0.1", port, false);
            Run(host, client, () => client.State == NetworkState.ClientActive);

            foreach (var text in new[] { "hello, host", "how are you?" })
            {
                client.Send(Say(text));
            }
            host.SendAllClients(Say("hello, everybody"));
            // Two chats reach the host and the broadcast reaches the one client, all counted in
            // the shared ChatHandler.Received, so 2 + 1 = 3 ends the wait.
            Run(host, client, () => ChatHandler.Received == 3);

            Console.WriteLine("client " + client.NetworkTraffic.GetSendedInfo() + ", " + client.NetworkTraffic.GetRecievedInfo());
            Console.WriteLine("host " + host.NetworkTraffic.GetSendedInfo() + ", " + host.NetworkTraffic.GetRecievedInfo());

            client.Disconnect();
            host.Disconnect();
            host.DeInit();
            client.DeInit();
        }

        private static ChatDesc Say(string text)
        {
            var desc = CmdDesc.Get<ChatDesc>();
            desc.Text = text;
            return desc;
        }

        /// <summary>
        /// The desc goes back to the pool only after its handler has run, so a handler must not
        /// keep the desc.
        /// </summary>
        private static void Execute(CmdDesc cmd)
        {
            cmd.Handler.Execute();
            cmd.ReturnToPool();
        }

        /// <summary>
        /// Ticks both sides at about 60 frames a second until done, for 10 seconds at most.
        /// </summary>
        private static void Run(NetworkConnection host, NetworkConnection client, Func<bool> done)
        {
            var frame = Stopwatch.StartNew();
            for (var total = Stopwatch.StartNew(); !done() && total.Elapsed.TotalSeconds < 10; Thread.Sleep(16))
            {
                // The time since the previous tick: the first tick gets almost zero, later ones
                // about 16 milliseconds plus the time the ticks take.
                float deltaTime = (float)frame.Elapsed.TotalSeconds;
                frame.Restart();
                host.Tick(deltaTime);
                client.Tick(deltaTime);
            }
            // Checked again because the loop also ends when the time runs out.
            if (!done())
            {
                throw new TimeoutException("The chat did not get through in 10 seconds.");
            }
        }
    }
}
