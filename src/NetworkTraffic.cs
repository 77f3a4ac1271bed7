/*
 * Counts sent and received packets and bytes, in total and per command type, and estimates
 * bandwidth over a sliding window of m_bandwidthTime seconds. Each packet is queued with the
 * current m_time, which only Tick advances. Tick then drops entries older than the window. The
 * bandwidth strings divide the window's byte sum by the window length and format the result with
 * ConvertBytes. The two timelines and the per-type table each take their own DdMonitor lock.
 */
namespace FenteFen
{
	using System;
	using System.Collections.Generic;
	using System.Linq;

	using SM_Core;

	public class NetworkTraffic
	{
		public class CmdTraffic
		{
			public int m_receivedCount;
			public int m_receivedBytes;
			public int m_sendedCount;
			public int m_sendedBytes;

			public DateTime m_updateTime;
		}

		float m_bandwidthTime = 5.0f;
		int m_bytesSended;
		int m_bytesRecieved;
		int m_packetsSended;
		int m_packetsRecieved;
		Dictionary<Type, CmdTraffic> m_descTraffic;
		float m_time;
		Queue<KeyValuePair<float, int>> m_bandwidthInTimeline;
		Queue<KeyValuePair<float, int>> m_bandwidthOutTimeline;

		public NetworkTraffic()
		{
			m_descTraffic = new Dictionary<Type, CmdTraffic>();
			m_bandwidthInTimeline = new Queue<KeyValuePair<float, int>>();
			m_bandwidthOutTimeline = new Queue<KeyValuePair<float, int>>();
		}

		public void Tick(float deltaTime)
		{
			m_time += deltaTime;
			ClearBandwidth(m_bandwidthInTimeline);
			ClearBandwidth(m_bandwidthOutTimeline);
		}

		public void PacketSended(Type cmdType, int byteCount)
		{
			using (DdMonitor.Lock(m_bandwidthOutTimeline, false))
			{
				m_bandwidthOutTimeline.Enqueue(new KeyValuePair<float, int>(m_time, byteCount));
			}

			using (DdMonitor.Lock(m_descTraffic, false))
			{
				CmdTraffic ct;
				// Finds or creates the record for this command type. The per-type and overall
				// totals are updated under the same lock.
				if (m_descTraffic.ContainsKey(cmdType))
				{
					ct = m_descTraffic[cmdType];
				}
				else
				{
					ct = new CmdTraffic();
					m_descTraffic.Add(cmdType, ct);
				}
				ct.m_sendedCount++;
				ct.m_sendedBytes += byteCount;
				ct.m_updateTime = DateTime.Now;

				m_packetsSended++;
				m_bytesSended += byteCount;
			}
		}

		public void PacketReceived(Type cmdType, int byteCount)
		{
			using (DdMonitor.Lock(m_bandwidthInTimeline, false))
			{
				m_bandwidthInTimeline.Enqueue(new KeyValuePair<float, int>(m_time, byteCount));
			}

			using (DdMonitor.Lock(m_descTraffic, false))
			{
				CmdTraffic ct;
				if (m_descTraffic.ContainsKey(cmdType))
				{
					ct = m_descTraffic[cmdType];
				}
				else
				{
					ct = new CmdTraffic();
					m_descTraffic.Add(cmdType, ct);
				}
				ct.m_receivedCount++;
				ct.m_receivedBytes += byteCount;
				ct.m_updateTime = DateTime.Now;

				m_packetsRecieved++;
				m_bytesRecieved += byteCount;
			}
		}

		public string GetSendedInfo()
		{
			return "Sended: " + m_packetsSended + " packets (" + ConvertBytes(m_bytesSended) + ")";
		}

		public string GetRecievedInfo()
		{
			return "Received: " + m_packetsRecieved + " packets (" + ConvertBytes(m_bytesRecieved) + ")";
		}

		public string GetBandwidthInInfo()
		{
			int bwVal = 0;
			using (DdMonitor.Lock(m_bandwidthInTimeline, false))
			{
				// For example, 10240 bytes in a 5-second window gives 2048, shown as "2 KBytes /
				// sec".
				bwVal = (int)(m_bandwidthInTimeline.Sum((arg) => arg.Value) / m_bandwidthTime);
			}
			return ConvertBytes(bwVal) + " / sec";
		}

		public string GetBandwidthOutInfo()
		{
			int bwVal = 0;
			using (DdMonitor.Lock(m_bandwidthOutTimeline, false))
			{
				bwVal = (int)(m_bandwidthOutTimeline.Sum((arg) => arg.Value) / m_bandwidthTime);
			}
			return ConvertBytes(bwVal) + " / sec";
		}

		/// <summary>
		/// An unseen type gets an empty record that is also stored, so the result is never null.
		/// The result is the live record, which later packets keep updating.
		/// </summary>
		public CmdTraffic GetTraffic(Type cmdType)
		{
			CmdTraffic cmdTraffic;
			using (DdMonitor.Lock(m_descTraffic, false))
			{
				if (m_descTraffic.ContainsKey(cmdType))
				{
					cmdTraffic = m_descTraffic[cmdType];
				}
				else
				{
					cmdTraffic = new CmdTraffic();
					m_descTraffic.Add(cmdType, cmdTraffic);
				}
			}
			return cmdTraffic;
		}

		void ClearBandwidth(Queue<KeyValuePair<float, int>> bandwidthTimeline)
		{
			using (DdMonitor.Lock(bandwidthTimeline, false))
			{
				while (bandwidthTimeline.Count > 0)
				{
					// Entries are queued in m_time order, so only the front needs checking. With
					// m_time at 12, an entry from 6.5 is 5.5 seconds old and is removed.
					if (m_time - bandwidthTimeline.First().Key > m_bandwidthTime)
					{
						bandwidthTimeline.Dequeue();
					}
					else
					{
						break;
					}
				}
			}
		}

		string ConvertBytes(int bytes)
		{
			// Values below 1024 show whole bytes, values below 1024*1024 show kilobytes, and
			// larger values show megabytes. Kilobytes and megabytes are rounded to two places, so
			// 1536 becomes "1.5 KBytes".
			if (bytes < 1024)
			{
				return bytes + " Bytes";
			}

			int k = 1024;
			int m = k * k;
			if (bytes < m)
			{
				float kb = (float)bytes / k;
				return Math.Round(kb, 2) + " KBytes";
			}

			float mb = (float)bytes / m;
			return Math.Round(mb, 2) + " MBytes";
		}
	}
}
