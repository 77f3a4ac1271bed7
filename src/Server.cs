/*
 * Accepts TCP clients on a port, keeps them in a table keyed by client ID and sends bytes or
 * messages to all of them. The constructor binds on every local interface and starts the accept
 * loop. Each accept re-arms the next one and lets OnClientConnect reject the client. It then
 * registers the client, sets up encryption by DefaultEncryptionType and starts receiving.
 * OnClientReady can still reject a client once its key exchange completes. Changes to the table
 * are made under SyncRoot, which is the server itself.
 */
using System.Security.Cryptography;

namespace FenteFen
{
	using System;
	using System.Net;
	using System.Net.Sockets;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;
	using System.Xml.Serialization;

	using Debug = SM_Core.Logger;

	public class Server
	{
		public ClientEvent OnClientConnect;
		public ClientEvent OnClientReady;

		Socket m_socket;
		Dictionary<int, ClientInfo> m_clients = new Dictionary<int, ClientInfo>();
		DelayController m_delayController;

		public Server(int port, DelayController dc) : this(port, dc, null)
		{ }

		public Server(int port, DelayController dc, ClientEvent connDel)
		{
			OnClientConnect = connDel;
			m_delayController = dc;

			m_socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			m_socket.NoDelay = true;
			m_socket.Bind(new IPEndPoint(IPAddress.Any, port));
			m_socket.Listen(100);
			m_socket.BeginAccept(AcceptCallback, m_socket);
		}

		public List<ClientInfo> Clients { get { return m_clients.Values.ToList(); } }

		public ClientInfo this[int id]
		{
			get { return m_clients[id]; }
		}

		/// <summary>
		/// Moves a client to a new key only when curId exists and newId is free, and also updates
		/// its ID and the DelayController. Moving 5 to 12 fails and changes nothing if 12 is taken.
		/// </summary>
		public bool TrySetClientID(int curId, int newId)
		{
			lock (SyncRoot)
			{
				if (m_clients.ContainsKey(curId) && !m_clients.ContainsKey(newId))
				{
					ClientInfo ci = m_clients[curId];
					m_clients.Remove(curId);
					ci.ID = newId;
					m_clients.Add(newId, ci);
					m_delayController.RemovePlayerId(curId);
					m_delayController.AddPlayerId(newId);
					return true;
				}
			}
			return false;
		}

		public bool ContainsClient(ClientInfo clientInfo)
		{
			return m_clients.ContainsValue(clientInfo);
		}

		public bool ContainsClient(int id)
		{
			return m_clients.ContainsKey(id);
		}

		/// <summary>
		/// Scans the whole table and returns -1 when the client is not found.
		/// </summary>
		public int GetClientId(ClientInfo clientInfo)
		{
			int res = -1;
			lock (SyncRoot)
			{
				foreach (var pair in m_clients)
				{
					if (pair.Value == clientInfo)
					{
						res = pair.Key;
					}
				}
			}
			return res;
		}

		public object SyncRoot { get { return this; } }

		/// <summary> Тип шифрования по умолчанию. </summary>
		public EncryptionType DefaultEncryptionType { get; set; }

		public int Port { get { return ((IPEndPoint)m_socket.LocalEndPoint).Port; } }

		/// <summary> Отпускание соединения. (отключения от сервера клиента) </summary>
		internal void ClientClosed(ClientInfo ci)
		{
			lock (SyncRoot)
			{
				m_clients.Remove(ci.ID);
			}
		}

		/// <summary> Рассылка всем игрокам. </summary>
		public void Broadcast(byte[] bytes)
		{
			lock (SyncRoot)
			{
				// Clients is a copied list, so the loop does not iterate the dictionary itself.
				foreach (var ci in Clients)
				{
					ci.Send(bytes);
				}
			}
		}

		/// <summary> Рассылка всем игрокам. (без параметров) </summary>
		public void BroadcastMessage(uint code, byte[] bytes)
		{
			BroadcastMessage(code, bytes, ParameterType.Unparameterised);
		}

		/// <summary> Рассылка всем игрокам. </summary>
		public void BroadcastMessage(uint code, byte[] bytes, byte paramType)
		{
			lock (SyncRoot)
			{
				foreach (var ci in Clients)
				{
					ci.SendMessage(code, bytes, paramType);
				}
			}
		}

		void AcceptCallback(IAsyncResult ar)
		{
			string address = "";
			ClientInfo ci = null;
			try
			{
				Socket listener = (Socket)ar.AsyncState;
				Socket handler;
				try
				{
					// If EndAccept throws, handler is never set. The catch blocks then log an
					// empty address and have no client to close.
					handler = listener.EndAccept(ar);
				}
				finally
				{
					// listen for more, even when this accept failed
					listener.BeginAccept(AcceptCallback, listener);
				}

				address = handler.RemoteEndPoint.ToString();
				ci = new ClientInfo(handler, false);
				ci.m_server = this;

				// A false return from OnClientConnect closes the socket before the client is
				// registered or receives anything.
				if (OnClientConnect != null && !OnClientConnect(this, ci))
				{
					handler.Close();
					return;
				}

				lock (SyncRoot)
				{
					m_clients[ci.ID] = ci;
				}

				ci.EncryptionType = DefaultEncryptionType;
				switch (DefaultEncryptionType)
				{
				case EncryptionType.None:
					KeyExchangeComplete(ci);
					break;
				// ServerKey sends a 24-byte random key prefixed with its length, builds the
				// encoders and marks the client ready right away.
				case EncryptionType.ServerKey:
					ci.m_encKey = GetSymmetricKey();
					var buffer = ClientInfo.GetLengthEncodedVector(ci.m_encKey);
					handler.SendExt(buffer);
					ci.MakeEncoders();
					KeyExchangeComplete(ci);
					break;
				// ServerRSAClientKey sends a new RSA modulus, then its exponent, and keeps the
				// full private parameters on the client. OnClientReady is not raised on this path
				// in this method.
				case EncryptionType.ServerRSAClientKey:
					var rsa = new RSACryptoServiceProvider();
					var param = rsa.ExportParameters(true);
					handler.SendExt(ClientInfo.GetLengthEncodedVector(param.Modulus));
					handler.SendExt(ClientInfo.GetLengthEncodedVector(param.Exponent));
					ci.m_encParams = param;
					break;
				default:
					// The throw lands in the general catch below, which logs an error and closes
					// the client that is already registered.
					throw new ArgumentException("Unknown or unsupported encryption type " + DefaultEncryptionType);
				}

				ci.BeginReceive();
			}
			catch (ObjectDisposedException exc)
			{
				// Disposed-object and socket errors are logged as warnings, and anything else as
				// an error. In every case a created client is closed.
				LogWarning("AcceptCallback for " + address + " exception " + exc);
				if (ci != null)
				{
					ci.Close("AcceptCallback failed", null);
				}
			}
			catch (SocketException exc)
			{
				LogWarning("AcceptCallback for " + address + " exception " + exc);
				if (ci != null)
				{
					ci.Close("AcceptCallback failed", null);
				}
			}
			catch (Exception exc)
			{
				LogError("AcceptCallback for " + address + " exception " + exc);
				if (ci != null)
				{
					ci.Close("AcceptCallback failed", null);
				}
			}
		}

		/// <summary>
		/// Subclasses can override this to supply the ServerKey key. The default is 24 random
		/// bytes.
		/// </summary>
		protected virtual byte[] GetSymmetricKey()
		{
			return EncryptionUtils.GetRandomBytes(24, false);
		}

		/// <summary>
		/// Without an OnClientReady handler every client is accepted, and a false return closes the
		/// client.
		/// </summary>
		internal void KeyExchangeComplete(ClientInfo ci)
		{
			if (OnClientReady != null)
			{
				if (!OnClientReady(this, ci))
					ci.Close("ClientReady callback rejected connection", null);
			}
		}

		/// <summary> Закрытие сервера. </summary>
		public void Close()
		{
			// Clients are closed from a snapshot, then the listening socket. Setting m_socket to
			// null makes a repeated Close skip the socket.
			List<ClientInfo> list = new List<ClientInfo>();
			foreach (var item in Clients)
			{
				list.Add(item);
			}

			foreach (ClientInfo item in list)
			{
				item.Close("Server shutdown", null);
			}

			if (m_socket != null)
			{
				m_socket.Close();
				m_socket = null;
			}
		}

		[DebuggerStepThrough]
		[Conditional("LOGGER_DEBUG_ENABLE")] 
		static void Log(string message)
		{
		}

		[DebuggerStepThrough]
		static void LogWarning(string message)
		{
			Debug.LogWarning("CI", message);
		}

		[DebuggerStepThrough]
		static void LogError(string message)
		{
			Debug.LogError("CI", message);
		}
	}
}
