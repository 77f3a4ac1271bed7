/*
 * Extension helpers for socket endpoints and ClientInfo addresses, plus lookups for the default
 * gateway, a free local TCP port and the process platform.
 */
namespace FenteFen
{
	using System.Net;
	using System.Net.NetworkInformation;
	using System.Net.Sockets;
	using System.Linq;
	using System;

	public static class NetUtils
	{
		public static string IpAddress(this EndPoint endPoint)
		{
			// Casts to IPEndPoint, so any other EndPoint type throws InvalidCastException.
			return ((IPEndPoint)endPoint).Address.ToString();
		}

		public static int Port(this EndPoint endPoint)
		{
			return ((IPEndPoint)endPoint).Port;
		}

		public static string RemoteIpAddres(this ClientInfo clientInfo)
		{
			return clientInfo.Socket.RemoteEndPoint.IpAddress();
		}

		public static string LocalIpAddres(this ClientInfo clientInfo)
		{
			return clientInfo.Socket.LocalEndPoint.IpAddress();
		}

		public static int RemotePort(this ClientInfo clientInfo)
		{
			return clientInfo.Socket.RemoteEndPoint.Port();
		}

		public static string RemoteInfo(this ClientInfo clientInfo)
		{
			return "["+clientInfo.RemoteIpAddres()+":"+clientInfo.RemotePort()+"]";
		}

		public static IPAddress GetDefaultGateway()
		{
			// Uses only the first interface the system lists and that interface's first gateway.
			// It returns null when either is missing.
			var card = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault();
			if (card == null)
			{
				return null;
			}

			var address = card.GetIPProperties().GatewayAddresses.FirstOrDefault();
			if (address == null)
			{
				return null;
			}
			return address.Address;
		}

		public static int GetFreePort()
		{
			// Binding to port 0 lets the OS pick an unused port. The socket is closed before
			// returning, so the port is only known to be free at that moment.
			IPEndPoint ipe = new IPEndPoint(IPAddress.Loopback, 0);
			Socket sock = new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			sock.Bind(ipe);
			int port = ((IPEndPoint)sock.LocalEndPoint).Port;
			sock.Close();
			return port;
		}

		public static int GetFreePort(int startPort, int endPort)
		{
			IPAddress localAddr = IPAddress.Parse("127.0.0.1");
			// Tries ports in ascending order, endPort included, and a failed bind moves on to the
			// next one. -1 means none succeeded or startPort exceeds endPort.
			for (int i=startPort; i <= endPort; i++)
			{
				try
				{
					using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
					{
						sock.Bind(new IPEndPoint(localAddr, i));
						sock.Close();
						return i;
					}
				}
				catch
				{
				}
			}
			return -1;
		}

		public static bool Is64BitPlatform()
		{
			string val = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432");
			if (!string.IsNullOrEmpty(val))
			{
				if (val.Substring(0, 3) == "x86")
				{
					return false;
				}
				return true;
			}

			return false;
		}
	}
}
