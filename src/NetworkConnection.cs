/*
 * Base for a player or server connection. Subclasses supply hosting, connecting, kicking and
 * sending. This class keeps the local and server ids, the state, the traffic counters, a
 * DelayController and an adapter. Init subscribes the controller's kick and ping requests to Kick
 * and OnNeedPlayerPing, and DeInit removes them again. Tick passes elapsed time to the delay
 * controller and to the traffic counters. Pings are timed from the shared PingStarted value, and
 * command packing goes through CmdDesc.
 */
namespace FenteFen
{
	using System;
	using SM_Core;
	using System.Collections.Generic;
	using System.Diagnostics;


	/// <summary> Реализация соединения с игроками/сервером. </summary>
	public abstract class NetworkConnection : INetworkChecker
	{
		public interface INetworkAdapter
		{
			/// <summary> Создает новый ид игрока. </summary>
			int GenNewId();
			/// <summary> Время задержки для игрока. </summary>
			float GetMaxDelayForPlayer(int playerId);
			/// <summary> Задержка перед следующим пингом для всех игроков. </summary>
			float GetTimeToPing();
		}

		public Action<CmdDesc, int> EventCmdSended;
		public Action<CmdDesc> EventCmdReceived;

		public Action EventConnectedToServer;
		public Action EventFailedToConnect;
		public Action EventDisconnectedFromServer;

		public Action EventServerInitialized;
		public Action EventServerShutdown;
		public Action<int> EventPlayerDisconnected;
		public Action<ClientInfo> EventPlayerConnected;

		DateTime m_pingStarted;

		#region INetworkChecker implementation

		/// <summary>
		/// While PingEnded is still DateTime.MinValue the ping is outstanding, and the result is
		/// the time elapsed so far. Otherwise it is the finished round, so an end recorded 120 ms
		/// after the start gives 120.
		/// </summary>
		public int Ping
		{
			get
			{
				if (PingEnded == DateTime.MinValue)
				{
					var ts = DateTime.Now - m_pingStarted;
					return (int)ts.TotalMilliseconds;
				}
				return (int)(PingEnded - m_pingStarted).TotalMilliseconds;
			}
		}

		public int LocalId { get; protected set; }
		public int ServerId { get; protected set; }
		public NetworkState State { get; protected set; }
		public NetworkTraffic NetworkTraffic { get; protected set; }
		public DelayController DelayController { get; protected set; }
		public INetworkAdapter NetworkAdapter { get; protected set; }

		#endregion

		/// <summary>
		/// Setting a start time clears PingEnded, so Ping counts live from the new start until
		/// PingEnded is set again.
		/// </summary>
		protected DateTime PingStarted
		{
			get { return m_pingStarted; }
			set
			{
				m_pingStarted = value;
				PingEnded = DateTime.MinValue;
			}
		}

		protected DateTime PingEnded { get; set; }

		#region Virtuals

		public abstract void StartHost(HostInfo host, bool multithreaded);
		public abstract void Connect(string ip, int port, bool multithreaded);
		public abstract void Disconnect();

		public abstract void Kick(int playerId);

		public abstract void Send(CmdDesc cmd);
		public abstract void Send(CmdDesc cmd, int playerId);
		public abstract void Send(CmdDesc cmd, ClientInfo clientInfo);
		public abstract void Send( CmdDesc cmd,List<int> playersId, CmdSendMode mode = CmdSendMode.Optional);
		public abstract void SendAllClients(CmdDesc cmd);

		public abstract bool IsClient();
		public abstract bool IsServer();
		public abstract bool IsValid();
		public abstract bool IsAvailable();

		#endregion

		//======================
		//=====Constructor======
		//======================
		protected NetworkConnection(INetworkAdapter networkAdapter)
		{
			NetworkAdapter = networkAdapter;
			NetworkTraffic = new NetworkTraffic();
			DelayController = new DelayController();

			// Ids start at two different negative values before any id is assigned. State stays
			// None until GameBegin or a subclass changes it.
			LocalId = -1;
			ServerId = -2;
			State = NetworkState.None;
		}

		public virtual void Init()
		{
			DelayController.Init(this);
			DelayController.EventNeedPlayerKick += Kick;
			DelayController.EventNeedPlayerPing += OnNeedPlayerPing;
		}

		public virtual void Tick(float deltaTime)
		{
			DelayController.Tick(deltaTime);
			NetworkTraffic.Tick(deltaTime);
		}

		public virtual void DeInit()
		{
			DelayController.EventNeedPlayerPing -= OnNeedPlayerPing;
			DelayController.EventNeedPlayerKick -= Kick;
			DelayController.DeInit();
		}

		//======================
		//====Useful methods=====
		//======================

		/// <summary>
		/// Игровой слой оповещает нас, что началась игра.
		/// </summary>
		public void GameBegin()
		{
			State = NetworkState.Game;
		}

		/// <summary>
		/// Runs when the DelayController asks for a ping, and an invalid connection only logs a
		/// warning. There is one start time for all players, so each ping restarts the measurement
		/// that Ping reads.
		/// </summary>
		protected void OnNeedPlayerPing( int playerId)
		{
			if (IsValid() == false)
			{
				LogWarning("Connection not valid. Can't ping player " + playerId);
				return;
			}
			PingStarted = DateTime.Now;

			CmdPingDesc iPing = CmdDesc.Get<CmdPingDesc>();

			// A ping for ServerId goes through Send without a target. Any other id goes through
			// the per-player overload.
			if (ServerId == playerId)
			{
				Send(iPing);
			}
			else
			{
				Send(iPing, playerId);
			}
		}

		/// <summary>
		/// Пакует команду
		/// </summary>
		/// <returns>Запакованные данные</returns>
		/// <param name="desc">Команда</param>
		/// <param name="len">Размер запакованных данных</param>
		protected byte[] PackData(CmdDesc desc, out int len)
		{
			return CmdDesc.Pack(desc, out len);
		}

		/// <summary>
		/// Распаковывает команду
		/// </summary>
		/// <returns>Extracted command</returns>
		/// <param name="data">Data</param>
		protected CmdDesc UnpackData(byte[] data)
		{
			return CmdDesc.Unpack(data);
		}

		[DebuggerStepThrough]
		[Conditional("LOGGER_DEBUG_ENABLE")]
		void Log(string message)
		{
		}

		[DebuggerStepThrough]
		void LogError(string message)
		{
			Logger.LogError("CI", message);
		}

		[DebuggerStepThrough]
		void LogWarning(string message)
		{
			Logger.LogWarning("CI", message);
		}
	}
}
