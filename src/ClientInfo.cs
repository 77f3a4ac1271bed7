/*
 * Frames, sends and receives the packets of one TCP connection, and encrypts them once a key
 * exchange is done. Outgoing packets are framed by Send or SendMessage and pass through SendFrame,
 * which encrypts them or, until the key is known, holds them; MakeEncoders then flushes the held
 * frames in order. Incoming bytes arrive through a chain of asynchronous receives: each read is
 * decrypted and appended to m_pending, and ReadPending cuts whole frames from it and raises
 * OnReadBytes or OnReadMessage. While a key is expected, ReadPending first passes the raw bytes to
 * ReadKeyExchange. Close runs once and stops the receive chain.
 */
using System.Security.Cryptography;

namespace FenteFen
{
	using System;
	using System.Collections.Generic;
	using System.Net.Sockets;
	using System.Threading;
	using System.Diagnostics;

	using Debug = SM_Core.Logger;

	/// <summary>
	/// The connection to one peer. Each packet goes out as a frame: its MessageType as one byte,
	/// its length as an Int32, for CodeAndLength the code (UInt32) and the ParameterType byte,
	/// then the payload. After the key exchange every byte on the wire is encrypted.
	/// </summary>
	public class ClientInfo
	{
		/// <summary>
		/// The type byte and the Int32 length; a message frame adds the UInt32 code and the
		/// ParameterType byte, 10 bytes in all.
		/// </summary>
		const int HeaderSize = 5;
		const int MessageHeaderSize = HeaderSize + 5;

		/// <summary> Ids start above 1, the server's fixed id. </summary>
		static int sm_lastId = 1;

		public event ConnectionReadBytes OnReadBytes;
		public event ConnectionReadMessage OnReadMessage;
		public event ConnectionClosed OnClose;

		internal Server m_server;
		internal byte[] m_encKey;
		internal RSAParameters m_encParams;

		Socket m_socket;
		/// <summary>
		/// Each receive reads up to this many bytes; m_pending collects them until frames are whole
		/// and grows as needed.
		/// </summary>
		byte[] m_readBuffer = new byte[8192];
		byte[] m_pending = new byte[8192];
		int m_pendingCount;
		/// <summary>
		/// Zero while open; set to 1 with Interlocked.Exchange so Close runs once.
		/// </summary>
		int m_closed;
		/// <summary>
		/// Guards the encoders, m_held and every write to the socket, so frames reach the wire in
		/// the order they were encrypted.
		/// </summary>
		readonly object m_sendLock = new object();
		SimpleEncryptor m_encryptor;
		SimpleDecryptor m_decryptor;
		/// <summary> Frames asked for before the encoders exist, in order. </summary>
		readonly List<byte[]> m_held = new List<byte[]>();

		/// <summary>
		/// With startNow false, the caller can set EncryptionType and subscribe to events before
		/// the first read, then call BeginReceive.
		/// </summary>
		public ClientInfo(Socket socket, bool startNow)
		{
			m_socket = socket;
			ID = Interlocked.Increment(ref sm_lastId);

			if (startNow)
			{
				BeginReceive();
			}
		}

		public int ID { get; set; }

		public Socket Socket { get { return m_socket; } }

		public EncryptionType EncryptionType { get; set; }

		/// <summary> A length, as an Int32, then the bytes. </summary>
		internal static byte[] GetLengthEncodedVector(byte[] vector)
		{
			// For example, a 3-byte vector gives 7 bytes: 3 as an Int32 in BitConverter's byte
			// order, then the vector.
			byte[] result = new byte[sizeof(int) + vector.Length];
			BitConverter.GetBytes(vector.Length).CopyTo(result, 0);
			vector.CopyTo(result, sizeof(int));
			return result;
		}

		internal void MakeEncoders()
		{
			// Under the lock no other frame can be sent between creating the encoders and flushing
			// the held frames, so held frames go out first, in the order they were asked for. A
			// thread that already holds the lock can take it again, as ReadKeyExchange does.
			lock (m_sendLock)
			{
				m_encryptor = new SimpleEncryptor(m_encKey);
				m_decryptor = new SimpleDecryptor(m_encKey);
				foreach (byte[] frame in m_held)
				{
					SendFrame(frame);
				}
				m_held.Clear();
			}
		}

		public void BeginReceive()
		{
			try
			{
				m_socket.BeginReceive(m_readBuffer, 0, m_readBuffer.Length, SocketFlags.None, ReceiveCallback, null);
			}
			catch (Exception exc)
			{
				Close("BeginReceive failed", exc);
			}
		}

		public void Send(byte[] data)
		{
			Send(data, data.Length);
		}

		public void Send(byte[] data, int len)
		{
			// Only the first len bytes of data are framed.
			byte[] frame = new byte[HeaderSize + len];
			frame[0] = (byte)MessageType.Length;
			BitConverter.GetBytes(len).CopyTo(frame, 1);
			Array.Copy(data, 0, frame, HeaderSize, len);
			SendFrame(frame);
		}

		public void SendMessage(uint code, byte[] bytes, byte paramType)
		{
			byte[] frame = new byte[MessageHeaderSize + bytes.Length];
			frame[0] = (byte)MessageType.CodeAndLength;
			BitConverter.GetBytes(bytes.Length).CopyTo(frame, 1);
			BitConverter.GetBytes(code).CopyTo(frame, HeaderSize);
			frame[MessageHeaderSize - 1] = paramType;
			bytes.CopyTo(frame, MessageHeaderSize);
			SendFrame(frame);
		}

		/// <summary> Closes once: the socket, the server's record, then OnClose. </summary>
		public void Close(string reason, Exception e)
		{
			// Exchange returns the old value, so only the first caller, from any thread, goes on.
			if (Interlocked.Exchange(ref m_closed, 1) != 0)
			{
				return;
			}

			if (e != null)
			{
				LogWarning("Connection " + ID + " closed. " + reason + " " + e);
			}
			Log("Connection " + ID + " closed. " + reason);

			m_socket.Close();

			if (m_server != null)
			{
				m_server.ClientClosed(this);
			}

			var handler = OnClose;
			if (handler != null)
			{
				handler(this);
			}
		}

		void SendFrame(byte[] frame)
		{
			lock (m_sendLock)
			{
				if (m_encryptor != null)
				{
					// The frame is a fresh array built by Send or SendMessage, so encrypting it in
					// place leaves the caller's data unchanged.
					m_encryptor.DoBytes(frame, 0, frame.Length);
				}
				else if (EncryptionType != EncryptionType.None)
				{
					// Encryption is expected but the key has not arrived: holding the frame keeps
					// it off the wire in plain form until MakeEncoders sends it.
					m_held.Add(frame);
					return;
				}
				SendRaw(frame);
			}
		}

		void SendRaw(byte[] bytes)
		{
			try
			{
				m_socket.SendExt(bytes);
			}
			catch (Exception exc)
			{
				Close("Send failed", exc);
			}
		}

		void ReceiveCallback(IAsyncResult ar)
		{
			try
			{
				int read = m_socket.EndReceive(ar);
				// A read of zero bytes means the remote side has shut the connection.
				if (read <= 0)
				{
					Close("Connection closed by remote side", null);
					return;
				}

				if (m_decryptor != null)
				{
					// Only this read's bytes are decrypted, so m_pending holds plain bytes, apart
					// from those that arrived before the decryptor existed.
					m_decryptor.DoBytes(m_readBuffer, 0, read);
				}

				if (m_pendingCount + read > m_pending.Length)
				{
					// Example: 8000 pending bytes plus a read of 8192 need 16192, so the buffer
					// grows to max(16384, 16192) = 16384.
					Array.Resize(ref m_pending, Math.Max(m_pending.Length * 2, m_pendingCount + read));
				}
				Array.Copy(m_readBuffer, 0, m_pending, m_pendingCount, read);
				m_pendingCount += read;

				ReadPending();
			}
			catch (Exception exc)
			{
				Close("Receive failed", exc);
			}

			// The next receive starts only after this one is fully processed, so two callbacks
			// never touch m_pending at once.
			if (m_closed == 0)
			{
				BeginReceive();
			}
		}

		/// <summary> Hands on each whole frame in m_pending, and keeps the rest for the next read. </summary>
		void ReadPending()
		{
			int pos = 0;
			while (m_closed == 0)
			{
				// Key material is read before any frame, and bytes that arrived before the
				// decryptor existed are still raw.
				if (EncryptionType != EncryptionType.None && m_decryptor == null)
				{
					if (!ReadKeyExchange(ref pos))
					{
						break;
					}
					// What came after the key in the same read is encrypted too.
					m_decryptor.DoBytes(m_pending, pos, m_pendingCount - pos);
					// Starts over on the now plain bytes at pos.
					continue;
				}

				// A partial header stays in m_pending for the next read.
				if (m_pendingCount - pos < HeaderSize)
				{
					break;
				}

				var type = (MessageType)m_pending[pos];
				int len = BitConverter.ToInt32(m_pending, pos + 1);
				if ((type != MessageType.Length && type != MessageType.CodeAndLength) || len < 0)
				{
					Close("Invalid frame " + type + " of length " + len, null);
					return;
				}

				// Example: 12 pending bytes that start with a Length frame of length 3 need 5 + 3
				// = 8, so one frame is handed on, pos becomes 8 and 4 bytes wait for the next
				// read.
				int headerSize = type == MessageType.Length ? HeaderSize : MessageHeaderSize;
				if (m_pendingCount - pos < headerSize + len)
				{
					break;
				}

				// Copied out, so handlers can keep the payload after m_pending is shifted or
				// reused.
				byte[] payload = new byte[len];
				Array.Copy(m_pending, pos + headerSize, payload, 0, len);
				uint code = type == MessageType.Length ? 0 : BitConverter.ToUInt32(m_pending, pos + HeaderSize);
				pos += headerSize + len;

				if (type == MessageType.Length)
				{
					var handler = OnReadBytes;
					if (handler != null)
					{
						handler(this, payload, len);
					}
				}
				else
				{
					var handler = OnReadMessage;
					if (handler != null)
					{
						handler(this, code, payload, len);
					}
				}
			}

			// Moves the unread tail to the start of m_pending.
			m_pendingCount -= pos;
			Array.Copy(m_pending, pos, m_pending, 0, m_pendingCount);
		}

		/// <summary>
		/// The client reads the server's key (ServerKey), or its RSA modulus and exponent and
		/// answers with a key of its own (ServerRSAClientKey); the server reads that answer.
		/// </summary>
		bool ReadKeyExchange(ref int pos)
		{
			// Kept so the modulus can be read again once its exponent has arrived.
			int start = pos;
			byte[] vector;
			if (!TryReadVector(ref pos, out vector))
			{
				return false;
			}

			if (m_server != null)
			{
				// Server side: the vector is the client's RSA-encrypted key, decrypted with the
				// parameters in m_encParams.
				using (var rsa = RSA.Create())
				{
					rsa.ImportParameters(m_encParams);
					m_encKey = rsa.Decrypt(vector, RSAEncryptionPadding.Pkcs1);
				}
				MakeEncoders();
				m_server.KeyExchangeComplete(this);
				return true;
			}

			if (EncryptionType == EncryptionType.ServerKey)
			{
				// With ServerKey the vector is the key itself.
				m_encKey = vector;
				MakeEncoders();
				return true;
			}

			byte[] exponent;
			if (!TryReadVector(ref pos, out exponent))
			{
				pos = start;
				return false;
			}

			// The client makes its own 24-byte key and sends it encrypted with the server's
			// modulus and exponent.
			byte[] key = EncryptionUtils.GetRandomBytes(24, false);
			byte[] encryptedKey;
			using (var rsa = RSA.Create())
			{
				rsa.ImportParameters(new RSAParameters { Modulus = vector, Exponent = exponent });
				encryptedKey = rsa.Encrypt(key, RSAEncryptionPadding.Pkcs1);
			}

			// The encrypted key goes out raw, and only then are the encoders made, all under one
			// lock, so no held or new frame can overtake the key or leave unencrypted.
			lock (m_sendLock)
			{
				SendRaw(GetLengthEncodedVector(encryptedKey));
				m_encKey = key;
				MakeEncoders();
			}
			return true;
		}

		bool TryReadVector(ref int pos, out byte[] vector)
		{
			vector = null;
			// pos moves only when the whole vector is present, so a partial vector is read again
			// after more bytes arrive.
			if (m_pendingCount - pos < sizeof(int))
			{
				return false;
			}

			int len = BitConverter.ToInt32(m_pending, pos);
			if (m_pendingCount - pos - sizeof(int) < len)
			{
				return false;
			}

			vector = new byte[len];
			Array.Copy(m_pending, pos + sizeof(int), vector, 0, len);
			pos += sizeof(int) + len;
			return true;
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
	}
}
