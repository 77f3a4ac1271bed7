/*
 * Implements the base network connection over TCP sockets, running either as a host or as a
 * client. A host owns a Server with many ClientInfo peers; a client holds one ClientInfo to the
 * host. m_connectionType decides which, and most methods check it first. Outgoing commands are
 * packed, written to peers, reported to DelayController and traffic counters, then returned to
 * their pool. Incoming bytes are decoded in ProcessCommand, which answers pings itself and passes
 * other commands to EventCmdReceived. In single-threaded mode, callbacks and events wait in
 * m_actionsQueue until Tick runs them; in multithreaded mode they run at once on the calling
 * thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using SM_Core;

namespace FenteFen
{
    public class SocketNetworkConnection : NetworkConnection
    {
        public interface ISocketNetworkAdapter : NetworkConnection.INetworkAdapter
        {
            int GetPort();
        }

        /// <summary>
        /// Copies only the first len bytes of data into its own array, so later writes to the
        /// caller's buffer don't reach it; m_dataLen then equals m_data.Length.
        /// </summary>
        private class Packet
        {
            public ClientInfo m_client;
            public byte[] m_data;
            public int m_dataLen;

            public Packet(ClientInfo client, byte[] data, int len)
            {
                m_client = client;
                m_data = new byte[len];
                Array.Copy(data, m_data, len);
                m_dataLen = len;
            }
        }

        private enum ConnectionType
        {
            None = 0,
            Client,
            Server
        }

        /// <summary>
        /// The id given to the host on both ends: StartHost assigns it as the host's own id, and
        /// OnAsyncConnected assigns it as the client's ServerId.
        /// </summary>
        private const int m_defaultServerId = 1;
        /// <summary>
        /// Deferred work for single-threaded mode: events, received commands and pool returns. The
        /// queue is also the lock object guarding itself, and it is readonly and created in the
        /// constructor.
        /// </summary>
        private readonly Queue<Action> m_actionsQueue;

        /// <summary>
        /// Set to Server before the Server object is built in StartHost, but to Client only after
        /// OnAsyncConnected succeeds. IsClient is therefore false while a connect is still pending.
        /// </summary>
        private ConnectionType m_connectionType;
        private HostInfo m_hostInfo;

        private Server m_server;
        private ClientInfo m_client;
        /// <summary>
        /// Chosen by each StartHost or Connect call. True raises events directly on whatever thread
        /// triggers them; false defers them to Tick.
        /// </summary>
        private bool m_multithreaded;

        public SocketNetworkConnection(NetworkConnection.INetworkAdapter networkAdapter)
            : base(networkAdapter)
        {
            m_actionsQueue = new Queue<Action>();
        }

        private static readonly object sm_cmdLocker = new object();

        /// <summary>
        /// Because of Conditional, calls to Log and the evaluation of their arguments are removed
        /// at compile time unless SOCKET_NETWORK_DEBUG is defined.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        [System.Diagnostics.Conditional("SOCKET_NETWORK_DEBUG")]
        private void Log(string message)
        {

        }

        #region Override methods

        public override void Init()
        {
            base.Init();
        }

        /// <summary>
        /// Drains the deferred actions in FIFO order, so in single-threaded mode every queued event
        /// and received command runs on the thread that calls Tick.
        /// </summary>
        public override void Tick(float deltaTime)
        {
            base.Tick(deltaTime);

            if(m_actionsQueue == null)
            {
                Logger.LogError("m_actionsQueue is null");
            }

            lock(m_actionsQueue)
            {
                if(m_actionsQueue.Count > 0)
                {
                    // The count is read once. An action that enqueues more work, such as a handler
                    // sending a command, adds it for the next Tick instead of lengthening this
                    // loop. The Tick thread can re-enter the lock, while other threads that try to
                    // enqueue block until this batch ends.
                    int cnt = m_actionsQueue.Count;

                    for (int i = 0; i < cnt; ++i)
                    {
                        Action act = m_actionsQueue.Dequeue();
                        if (act == null)
                        {
                            Logger.LogError($"act in m_actionsQueue is null");
                            continue;
                        }
                        act();
                    }
                }
            }
        }

        /// <summary>
        /// Detaches this instance's handlers from the client and server and drops both references
        /// before the base teardown. Afterwards, events those objects raise no longer reach these
        /// handlers.
        /// </summary>
        public override void DeInit()
        {
            if (m_client != null)
            {
                // The same lock taken by Send and OnAsyncConnected, so unsubscribing can't
                // interleave with a send on another thread.
                lock (m_client)
                {
                    m_client.OnClose -= OnClientClose;
                    m_client.OnReadBytes -= OnClientReadData;
                    m_client = null;
                }
            }

            if (m_server != null)
            {
                m_server.OnClientConnect -= OnClientConnect;
                m_server.OnClientReady -= OnClientReady;
                m_server = null;
            }

            base.DeInit();
        }

        public override void StartHost(HostInfo host, bool multithreaded)
        {
            PingStarted = DateTime.Now;

            if (IsClient())
            {
                Logger.LogWarning("Connection already works in client mode!");
                throw new HostErrorExeption(HostError.NetworkConnectionError, "Connection already works in client mode!");
            }

            m_multithreaded = multithreaded;
            m_hostInfo = host;

            // The host takes id 1 for itself, so LocalId equals ServerId on the host. Send and
            // ProcessCommand rely on that equality to deliver commands addressed to the host
            // without a socket.
            ServerId = m_defaultServerId;
            LocalId = ServerId;

            // Mode and state are set before the Server is built. If construction throws
            // SocketException, the catch restores None and rethrows the message as
            // HostErrorExeption, so a failed bind leaves the connection invalid.
            m_connectionType = ConnectionType.Server;
            State = NetworkState.ServerActive;

            try
            {
                m_server = new Server(m_hostInfo.Port, DelayController);
                m_server.OnClientConnect += OnClientConnect;
                m_server.OnClientReady += OnClientReady;
            }
            catch (SocketException e)
            {
                m_connectionType = ConnectionType.None;
                State = NetworkState.None;
                throw new HostErrorExeption(HostError.NetworkConnectionError, e.Message);
            }

            // EventServerInitialized is raised directly on the caller's thread in both modes,
            // unlike most events here.
            ActionExt.SafeInvoke(EventServerInitialized);
        }

        /// <summary>
        /// Hosting connections refuse to connect, reporting through EventFailedToConnect instead of
        /// throwing. Otherwise the name is resolved with blocking DNS and only the first IPv4
        /// address is tried, blocking the caller for up to 5 seconds.
        /// </summary>
        public override void Connect(string ip, int port, bool multithreaded)
        {
            PingStarted = DateTime.Now;

            if (IsServer())
            {
                Logger.LogWarning("Connection already works in server mode!");
                ActionExt.SafeInvoke(EventFailedToConnect);
                return;
            }
            m_multithreaded = multithreaded;

            State = NetworkState.ClientConnectingToHost;

            IPAddress[] addresses = Dns.GetHostAddresses(ip);

            bool find = false;

            foreach(IPAddress curip in addresses)
            {
                if (curip.AddressFamily == AddressFamily.InterNetwork)
                {
                    find = true;

                    Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    socket.NoDelay = true;
                    // The socket travels as the async state so OnAsyncConnected can recover it;
                    // that callback may run on another thread.
                    IAsyncResult result = socket.BeginConnect(curip, port, OnAsyncConnected, socket);

                    // The wait result is ignored; IsCompleted decides success or timeout after at
                    // most 5000 ms.
                    result.AsyncWaitHandle.WaitOne(5 * 1000);
                    if (!result.IsCompleted)
                    {
                        // Closing the socket cancels the unfinished attempt, so it can't connect
                        // after the failure is reported through the event.
                        try
                        {
                            socket.Close();
                        }
                        catch (Exception)
                        { }
                        ActionExt.SafeInvoke(EventFailedToConnect);
                    }
                    // The loop stops after the first IPv4 address whether or not it connected, so
                    // later addresses are never tried.
                    break;
                }
            }

            if(!find)
            {
                // Reached only when DNS returned no IPv4 address, for example a name that resolves
                // to IPv6 alone.
                throw new ConnectionException(string.Format("Not found IPv4 address for {0}", ip));
            }

            return;
        }

        /// <summary>
        /// A client drops the host from DelayController and closes its ClientInfo under the client
        /// lock. A host raises EventServerShutdown, queued in single-threaded mode, before closing
        /// the Server, so multithreaded handlers run while the server is still open. The m_client
        /// and m_server references stay set; only DeInit clears them.
        /// </summary>
        public override void Disconnect()
        {
            if (m_client != null)
            {
                DelayController.RemovePlayerId(ServerId);

                lock (m_client)
                {
                    m_client.Close(null, null);
                }
            }

            if (m_server != null)
            {
                {
                    Action act = () => 
                    {
                        ActionExt.SafeInvoke(EventServerShutdown);
                    };

                    if (m_multithreaded)
                    {
                        act();
                    }
                    else
                    {
                        lock (m_actionsQueue)
                        {
                            m_actionsQueue.Enqueue(act);
                        }
                    }
                }
                
                m_server.Close();
            }

            m_connectionType = ConnectionType.None;
            State = NetworkState.None;

            return;
        }
        
        /// <summary>
        /// On a client, kicking any id disconnects from the host. On the host, its own id is
        /// refused with a warning; a known id has its ClientInfo closed with a reason text, and an
        /// unknown id is only logged.
        /// </summary>
        public override void Kick(int clientId)
        {     
            if (IsClient())
            {
                Disconnect();
                return;
            }

            if (clientId == ServerId)
            {
                Logger.LogWarning("Server tries kicking itself");
                return;
            }

            if (m_server.ContainsClient(clientId))
            {
                ClientInfo ci = m_server[clientId];
                ci.Close("Kicked by server.", null);
            }
            else
            {
                Logger.LogError($"ClientInfo for '{clientId}' not found");
            }
        }

        /// <summary>
        /// Client-mode send to the host. m_client stays set after Disconnect, so the mode check is
        /// what stops sends once the connection type is back to None.
        /// </summary>
        public override void Send(CmdDesc cmd)
        {
            if (m_client == null)
            {
                Logger.LogError($"Connection not in client mode. Can't send cmd {cmd.Name()}");
                return;
            }

            if (!IsClient())
            {
                Logger.LogError($"Connection not in client mode. Can't send cmd {cmd.Name()}. Connection type {m_connectionType}");
                return;
            }

            // Packing, writing and the sent notification all happen under the m_client lock; the
            // pool return follows after the lock is released.
            lock (m_client)
            {
                int sended = 0;
                var data = PackData(cmd, out sended);

                NetworkTraffic.PacketSended(cmd.GetType(), sended);
                m_client.Send(data, sended);
                DelayController.OnCmdSended(cmd, ServerId);

                {
                    Action act = () => 
                    { ActionExt.SafeInvoke(EventCmdSended, cmd, ServerId); };

                    if (m_multithreaded)
                    {
                        act();
                    }
                    else
                    {
                        lock (m_actionsQueue)
                        {
                            m_actionsQueue.Enqueue(act);
                        }
                    }
                }
            }

            ReturnToPoolAfterEvents(cmd);
        }

        /// <summary>
        /// Host-mode send to one peer. When clientId is LocalId, the packed bytes go straight to
        /// ProcessCommand with no ClientInfo, and are treated as coming from LocalId. That path
        /// counts no traffic, skips DelayController and EventCmdSended, and handles the command
        /// synchronously even in single-threaded mode.
        /// </summary>
        public override void Send(CmdDesc cmd, int clientId)
        {
            if (!IsServer())
            {
                Logger.LogError($"Connection not in server mode. Can't send cmd {cmd.Name()}");
                return;
            }
            int sended = 0;
            var data = PackData(cmd, out sended);

            if (clientId == LocalId)
            {
                ProcessCommand(null, data, sended);
            }
            else if (m_server.ContainsClient(clientId))
            {
                ClientInfo ci = m_server[clientId];

                NetworkTraffic.PacketSended(cmd.GetType(), sended);
                ci.Send(data, sended);
                DelayController.OnCmdSended(cmd, clientId);

                {
                    Action act = () =>
                    { ActionExt.SafeInvoke(EventCmdSended, cmd, clientId); };

                    if (m_multithreaded)
                    {
                        act();
                    }
                    else
                    {
                        lock (m_actionsQueue)
                        {
                            m_actionsQueue.Enqueue(act);
                        }
                    }
                }
            }
            else
            {
                Logger.LogError($"ClientInfo for '{clientId}' not found");
            }

            ReturnToPoolAfterEvents(cmd);
        }

        /// <summary>
        /// Takes the peer object directly, as the ping reply in ProcessCommand does. There is no
        /// local-delivery branch, and DelayController and EventCmdSended are called whether or not
        /// the server knows clientInfo.
        /// </summary>
        public override void Send(CmdDesc cmd, ClientInfo clientInfo)
        {
            if (!IsServer())
            {
                Logger.LogError($"Connection not in server mode. Can't send cmd {cmd.Name()}");
                return;
            }
            int sended = 0;
            var data = PackData(cmd, out sended);
            if(m_server.ContainsClient(clientInfo))
            {
                NetworkTraffic.PacketSended(cmd.GetType(), sended);
                clientInfo.Send(data, sended);
            }
            else
            {
                Logger.LogError($"ClientInfo for '{clientInfo.ID}' not found");
            }
            DelayController.OnCmdSended(cmd, clientInfo.ID);
            {
                Action act = () =>
                { ActionExt.SafeInvoke(EventCmdSended, cmd, clientInfo.ID); };

                if (m_multithreaded)
                {
                    act();
                }
                else
                {
                    lock (m_actionsQueue)
                    {
                        m_actionsQueue.Enqueue(act);
                    }
                }
            }

            ReturnToPoolAfterEvents(cmd);
        }

        /// <summary>
        /// Example with LocalId 1 and clients 5 and 7 connected, list [1, 5, 7]. Bytes are written
        /// to 5 and 7, and DelayController and EventCmdSended are each called three times. One
        /// traffic record is made, and the local copy is processed once after the loop. Unknown ids
        /// are logged but still reported to DelayController and EventCmdSended; duplicate ids send
        /// again.
        /// </summary>
        public override void Send(CmdDesc cmd, List<int> clientsId, CmdSendMode mode = CmdSendMode.Optional)
        {
            if (!IsServer())
            {
                Logger.LogError($"Connection not in server mode. Can't send cmd {cmd.Name()}");
                return;
            }

            bool sendedToOther = false;
            int sended = 0;
            var data = PackData(cmd, out sended);

            bool sendedToServer = false;

            foreach (int clientId in clientsId)
            {
                if(clientId == LocalId)
                {
                    sendedToServer = true;
                }
                else if(m_server.ContainsClient(clientId))
                {
                    ClientInfo ci = m_server[clientId];
                    ci.Send(data, sended);
                    sendedToOther = true;
                }
                else
                {
                    Logger.LogError($"ClientInfo for '{clientId}' not found");
                }
                
                DelayController.OnCmdSended(cmd, clientId);

                {
                    // Since C# 5 the foreach variable is fresh for each iteration, so every queued
                    // action keeps its own clientId.
                    Action act = () => 
                    { ActionExt.SafeInvoke(EventCmdSended, cmd, clientId); };

                    if (m_multithreaded)
                    {
                        act();
                    }
                    else
                    {
                        lock (m_actionsQueue)
                        {
                            m_actionsQueue.Enqueue(act);
                        }
                    }
                }
            }

            // Local delivery runs after all remote writes, and only once however many times
            // LocalId appears in the list.
            if(sendedToServer)
            {
                ProcessCommand(null, data, sended);
            }

            if(sendedToOther)
            {
                NetworkTraffic.PacketSended(cmd.GetType(), sended);
            }

            ReturnToPoolAfterEvents(cmd);
        }
        
        /// <summary>
        /// Writes to every ClientInfo in m_server.Clients. The host's own id is not among them, so
        /// the host does not process the command itself. Traffic is recorded once per broadcast
        /// when at least one client exists.
        /// </summary>
        public override void SendAllClients(CmdDesc cmd)
        {
            if (!IsServer())
            {
                Logger.LogError($"Connection not in server mode. Can't send cmd {cmd.Name()}");
                return;
            }
            int sended = 0;
            var data = PackData(cmd, out sended);
            bool sendedToClients = false;

            foreach (var client in m_server.Clients)
            {
                client.Send(data, sended);
                sendedToClients = true;
                DelayController.OnCmdSended(cmd, client.ID);
                {
                    Action act = () =>
                    { ActionExt.SafeInvoke(EventCmdSended, cmd, client.ID); };

                    if (m_multithreaded)
                    {
                        act();
                    }
                    else
                    {
                        lock (m_actionsQueue)
                        {
                            m_actionsQueue.Enqueue(act);
                        }
                    }
                }
            }

            if (sendedToClients)
            {
                NetworkTraffic.PacketSended(cmd.GetType(), sended);
            }

            ReturnToPoolAfterEvents(cmd);
        }

        public override bool IsClient()
        {
            return m_connectionType == ConnectionType.Client;
        }

        public override bool IsServer()
        {
            return m_connectionType == ConnectionType.Server;
        }

        public override bool IsValid()
        {
            return IsClient() || IsServer();
        }

        /// <summary>
        /// Reports true in every state, unlike IsValid.
        /// </summary>
        public override bool IsAvailable()
        {
            return true;
        }

        public HostInfo GetHostInfo()
        {
            return m_hostInfo;
        }

        public ClientInfo GetClientInfo()
        {
            return m_client;
        }

        public Server GetServerInfo()
        {
            return m_server;
        }

        #endregion

        /// <summary>
        /// Connected is checked before EndConnect, so a failed or cancelled attempt takes the else
        /// branch without calling EndConnect. On success, the ClientInfo's ID becomes LocalId and
        /// the host is registered in DelayController. The state becomes ClientActive, and only then
        /// is the mode set to Client.
        /// </summary>
        void OnAsyncConnected(IAsyncResult ar)
        {
            Socket s = (Socket)ar.AsyncState;

            if (s.Connected)
            {
                s.EndConnect(ar);

                ServerId = m_defaultServerId;
                m_client = new ClientInfo(s, false);
                lock (m_client)
                {
                    // Handlers are attached before BeginReceive further down, so no incoming data
                    // can arrive without them.
                    m_client.OnClose += OnClientClose;
                    m_client.OnReadBytes += OnClientReadData;

                    LocalId = m_client.ID;
                }

                DelayController.AddPlayerId(ServerId);
                State = NetworkState.ClientActive;

                m_connectionType = ConnectionType.Client;

                
                {
                    Action act = () => { ActionExt.SafeInvoke(EventConnectedToServer); };

                    if (m_multithreaded)
                    {
                        act();
                    }
                    else
                    {
                        lock (m_actionsQueue)
                        {
                            m_actionsQueue.Enqueue(act);
                        }
                    }
                    
                }

                // Receiving starts only now, so commands come from ServerId and after that event.
                m_client.BeginReceive();

                // Asks the base class to ping the host once receiving has started.
                OnNeedPlayerPing(ServerId);
            }
            else
            {
                Logger.LogError("Connection with remote node is failed. ");
                s.Close();

                {
                    Action act = () => { ActionExt.SafeInvoke(EventFailedToConnect); };

                    if (m_multithreaded)
                    {
                        act();
                    }
                    else
                    {
                        lock (m_actionsQueue)
                        {
                            m_actionsQueue.Enqueue(act);
                        }
                    }
                }

                // State is reset after the failure event; in multithreaded mode its handlers have
                // already run and still see ClientConnectingToHost.
                State = NetworkState.None;
                m_connectionType = ConnectionType.None;
            }
        }

        /// <summary>
        /// A sent command goes back to the pool at once, or in single-threaded mode after the
        /// EventCmdSended handlers queued before it have seen it.
        /// </summary>
        private void ReturnToPoolAfterEvents(CmdDesc cmd)
        {
            if (m_multithreaded)
            {
                cmd.ReturnToPool();
            }
            else
            {
                lock (m_actionsQueue)
                {
                    // Queued behind the EventCmdSended actions enqueued earlier in the same Send
                    // call, so FIFO order in Tick lets those handlers read the command before it
                    // is reused.
                    m_actionsQueue.Enqueue(cmd.ReturnToPool);
                }
            }
        }

        /// <summary>
        /// Ignores callbacks from any Server other than the current one by returning false.
        /// Otherwise it registers the new id in DelayController and subscribes to the client's
        /// close and data events, returning true.
        /// </summary>
        private bool OnClientConnect(Server server, ClientInfo client)
        {
            if (server != m_server)
            {
                return false;
            }

            DelayController.AddPlayerId(client.ID);
            client.OnClose += OnClientClose;
            client.OnReadBytes += OnClientReadData;

            return true;
        }

        /// <summary>
        /// EventPlayerConnected comes at this later ready step rather than on connect. The handler
        /// returns true in every case.
        /// </summary>
        private bool OnClientReady(Server server, ClientInfo client)
        {
            {
                Action act = () => 
                { ActionExt.SafeInvoke(EventPlayerConnected, client); };

                if (m_multithreaded)
                {
                    act();
                }
                else
                {
                    lock (m_actionsQueue)
                    {
                        m_actionsQueue.Enqueue(act);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The closure captures bytes and len, so in single-threaded mode decoding happens only
        /// when Tick runs.
        /// </summary>
        private void OnClientReadData(ClientInfo ci, byte[] bytes, int len)
        {
            if (m_multithreaded)
            {
                ProcessCommand(ci, bytes, len);
            }
            else
            {
                lock (m_actionsQueue)
                {
                    m_actionsQueue.Enqueue(() =>
                    {
                        ProcessCommand(ci, bytes, len);
                    });
                }
            }
        }

        private void ProcessCommand(ClientInfo from, byte[] data, int len)
        {
            int fromId;

            // On a client every message comes from the host. On the host, a null sender means
            // local delivery from a Send overload; otherwise the peer's ID is used.
            if (IsClient())
            {
                fromId = ServerId;
            }
            else
            {
                if (from == null)
                {
                    fromId = LocalId;
                }
                else
                {
                    fromId = from.ID;
                }
            }

            int readed = 0;
            // A null result means the bytes couldn't be decoded; readed reports how many bytes
            // were consumed.
            CmdDesc cmd = CmdDesc.Unpack(data, 0, len, out readed);
            if (cmd == null)
            {
                Logger.LogWarning($"Received data invalid. Try get Desc by AssemblyIndex");

                if (len < 4)
                {
                    Logger.LogError($"Invalid data received from '{NetUtils.RemoteIpAddres(from)}'");
                }
                else
                {
                    // The first four bytes are read as an int in machine byte order, only to name
                    // the expected command in the log; the sender is kicked either way.
                    int assIndex = BitConverter.ToInt32(data, 0);
                    CmdDesc findDesc = CmdDesc.GetDesc(assIndex);
                    if (findDesc != null)
                    {
                        Logger.LogWarning($"Wrong CmdDesc with AssemblyIndex {assIndex} recieved. This is {findDesc.Name()}. Length {len}, readed {readed}");
                    }
                    else
                    {
                        Logger.LogWarning($"Wrong CmdDesc with AssemblyIndex {assIndex} recieved. Not found desc with the same AssemblyIndex. Length {len}, readed {readed}");
                    }
                }

                // On a client this disconnects from the host. On the host, fromId equal to LocalId
                // only logs a warning.
                Kick(fromId);
                return;
            }

            // The whole buffer must be exactly one command. For example, len 40 with readed 32
            // leaves 8 trailing bytes, so the command is pooled and the sender kicked.
            if (readed < len)
            {
                Logger.LogError($"{cmd.Name()} recieved. Length {len} but readed {readed} bytes only.");
                cmd.ReturnToPool();

                Kick(fromId);
                return;
            }

            cmd.From = fromId;
            
            // Считаем трафик только от других игроков
            if (cmd.From != LocalId)
            {
                NetworkTraffic.PacketReceived(cmd.GetType(), readed);
            }

            // Pings are answered here with a CmdPingAnswerDesc carrying SomeData 1, sent back to
            // the host on a client or to that ClientInfo on the host. Neither ping type reaches
            // EventCmdReceived, and both are returned to the pool here.
            if (cmd is CmdPingDesc)
            {
                var desc = CmdDesc.Get<CmdPingAnswerDesc>();
                desc.SomeData = 1;

                if (IsClient())
                {
                    Send(desc);
                }
                else if (IsServer())
                {
                    Send(desc, from);
                }

                DelayController.OnCmdReceived(cmd);
                cmd.ReturnToPool();
            }
            else if (cmd is CmdPingAnswerDesc)
            {
                if (IsClient())
                {
                    // Only a client records PingEnded, pairing with PingStarted set in StartHost
                    // or Connect.
                    PingEnded = DateTime.Now;
                }
                DelayController.OnCmdReceived(cmd);
                cmd.ReturnToPool();
            }
            else
            {
                // A command with no handler counts as a protocol error: it is pooled and the
                // sender kicked. A handled command goes to EventCmdReceived and is not returned to
                // the pool in this method.
                if (cmd.Handler == null)
                {
                    Logger.LogError($"Handler for command '{cmd.GetType().Name}' not found.");
                    cmd.ReturnToPool();

                    Kick(fromId);
                    return;
                }

                // Если в обработчике команды возникает исключение то не закрываем сразу соединение с клиентом
                // т.к. возможно это функционал грейсфул шатдауна
                ActionExt.SafeInvoke(EventCmdReceived, cmd);
            }
        }
        
        /// <summary>
        /// In client mode this clears the mode, raises EventDisconnectedFromServer and removes the
        /// host from DelayController. In host mode it raises EventPlayerDisconnected with the
        /// closed client's ID and removes that id. With the mode at None, nothing happens.
        /// </summary>
        void OnClientClose(ClientInfo clientInfo)
        {
            if (IsClient())
            {
                m_connectionType = ConnectionType.None;
                State = NetworkState.None;

                {
                    Action act = () => { ActionExt.SafeInvoke(EventDisconnectedFromServer); };

                    if (m_multithreaded)
                    {
                        act();
                    }
                    else
                    {
                        lock (m_actionsQueue)
                        {
                            m_actionsQueue.Enqueue(act);
                        }
                    }
                }

                DelayController.RemovePlayerId(ServerId);
            }
            else if (IsServer())
            {
                {
                    Action act = () =>
                    { ActionExt.SafeInvoke(EventPlayerDisconnected, clientInfo.ID); };

                    if (m_multithreaded)
                    {
                        act();
                    }
                    else
                    {
                        lock (m_actionsQueue)
                        {
                            m_actionsQueue.Enqueue(act);
                        }
                    }
                }

                DelayController.RemovePlayerId(clientInfo.ID);
            }
        }
    }
}
