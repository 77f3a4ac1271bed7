/*
 * Socket extensions that connect with a single callback whether the connection completes at once
 * or later. They also send without waiting for completion and receive synchronously.
 */
namespace FenteFen
{
	using System;
	using System.Net.Sockets;
	using System.Net;

	using Debug = SM_Core.Logger;

	public static class NetworkExt
	{
		public static int SendSyncTimeout = 10500;
		public static int ReceiveTimeout = 10500;
		private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromSeconds(10);

		public static void ConnectAsync(this Socket socket, string address, int port, EventHandler<SocketAsyncEventArgs> callback)
		{
			ConnectAsync(socket, new IPEndPoint(IPAddress.Parse(address), port), callback);
		}

		public static void ConnectAsync(this Socket socket, IPEndPoint endpoint, EventHandler<SocketAsyncEventArgs> callback)
		{
			var socketAsyncEventArgs = new SocketAsyncEventArgs();
			socketAsyncEventArgs.Completed += callback;
			socketAsyncEventArgs.RemoteEndPoint = endpoint;
			// ConnectAsync returns false when it finished synchronously, and then Completed is not
			// raised. So the handler is detached and called directly.
			if (!socket.ConnectAsync(socketAsyncEventArgs))
			{
				socketAsyncEventArgs.Completed -= callback;
				callback(socket, socketAsyncEventArgs);
			}
		}

		public static void SendExt(this Socket socket, byte[] buffer)
		{
			SendExt(socket, buffer, buffer.Length);
		}

		public static void SendExt(this Socket socket, byte[] buffer, int size)
		{
			// Sends size bytes from offset 0 and returns at once. OnAsyncSended ends the send, and
			// failures there are only logged as warnings and never reported to the caller.
			socket.BeginSend(buffer, 0, size, SocketFlags.None, OnAsyncSended, socket);
		}

		static void OnAsyncSended(IAsyncResult ar)
		{
			try
			{
				Socket current = (Socket)ar.AsyncState;
				if (current != null && current.Connected)
				{
					current.EndSend(ar);
				}
				else
				{
					Debug.LogWarning("Cannot EndSend: socket already disconnected");
				}
			}
			catch (Exception exc)
			{
				Debug.LogWarning("Failed EndSend: " + exc);
			}
		}

		public static int ReceiveSync(this Socket socket, byte[] buffer)
		{
			return socket.Receive(buffer);
		}

		public static int ReceiveSync(this Socket socket, byte[] buffer, int size)
		{
			return socket.Receive(buffer, size, SocketFlags.None);
		}
	}
}
