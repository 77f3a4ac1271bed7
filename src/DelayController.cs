/*
 * Tracks, for each remote player, the time since a command last arrived (in) and since a ping was
 * last sent (out), and raises kick or ping events when those times pass limits from the network
 * adapter. OnCmdReceived and OnCmdSended only queue player ids. Tick applies the queued resets,
 * then adds deltaTime to every timer and checks the limits, so a reset takes effect one Tick
 * later. Removal is deferred the same way through RemovePlayerId. Init must come before any Tick
 * once players are added, because Tick reads the connection for each tracked player.
 */
using System;
using System.Collections.Generic;
using SM_Core;

namespace FenteFen
{
    public class DelayController
    {
        private class PlayerDelay
        {
            public int m_playerId;
            /// <summary>
            /// Seconds since the last counted incoming command, growing by deltaTime on each Tick.
            /// </summary>
            public float m_in;
            public float m_out;

            public PlayerDelay(int playerId)
            {
                m_playerId = playerId;
                m_in = 0;
                m_out = 0;
            }
        }

        /// <summary>
        /// Raised on every Tick while a player's in time stays above its limit, not just once,
        /// because firing it does not reset m_in.
        /// </summary>
        public Action<int> EventNeedPlayerKick;
        public Action<int> EventNeedPlayerPing;

        private NetworkConnection m_connection;
        private bool m_inited;
        private List<PlayerDelay> m_playersDelay = new List<PlayerDelay>();
        /// <summary>
        /// Ids queued by RemovePlayerId; they are processed at the start of the next Tick.
        /// </summary>
        private List<int> m_playersToRemove = new List<int>();
        /// <summary>
        /// Ids whose in timer should return to 0 on the next Tick. An id may appear here more than
        /// once.
        /// </summary>
        private List<int> m_updateIn = new List<int>();
        private List<int> m_updateOut = new List<int>();

        public void Init(NetworkConnection connection)
        {
            m_connection = connection;
            m_inited = true;
        }

        /// <summary>
        /// Only pings sent to a remote player count as outgoing activity; sends to the local id are
        /// ignored.
        /// </summary>
        public void OnCmdSended(CmdDesc desc, int to)
        {
            if (m_inited && m_connection.LocalId != to)
            {
                if (desc is CmdPingDesc)
                {
                    UpdatePlayerDelayOut(to);
                }
            }
        }

        public void OnCmdReceived(CmdDesc desc)
        {
            if (m_inited && m_connection.LocalId != desc.From)
            {
                UpdatePlayerDelayIn(desc.From);
            }
        }

        /// <summary>
        /// Locks are taken in this order: removal queue, then the update queues, then the player
        /// list, which GetPlayerDelay also takes. New code that holds several of them should keep
        /// this order.
        /// </summary>
        public void Tick( float deltaTime )
        {
            using (DdMonitor.Lock(m_playersToRemove, false))
            {
                while(m_playersToRemove.Count > 0)
                {
                    // A removed player's queued resets are discarded here, before the reset passes
                    // below run.
                    var removePlayer = GetPlayerDelay(m_playersToRemove[ 0 ]);
                    m_playersToRemove.Remove(m_playersToRemove[ 0 ]);
                    if (removePlayer != null)
                    {
                        using (DdMonitor.Lock(m_updateIn, false))
                            m_updateIn.Remove(removePlayer.m_playerId);
                        using (DdMonitor.Lock(m_updateOut, false))
                            m_updateOut.Remove(removePlayer.m_playerId);
                        using (DdMonitor.Lock(m_playersDelay, false))
                            m_playersDelay.Remove(removePlayer);
                    }
                }
            }

            using (DdMonitor.Lock(m_updateIn, false))
            {
                while( m_updateIn.Count > 0 )
                {
                    var player = GetPlayerDelay( m_updateIn[ 0 ] );
                    // A negative timer marks a NeedPlayerWaitLong window; the >= 0 test keeps
                    // activity from ending that window early.
                    if(player != null && player.m_in >= 0)
                    {
                        player.m_in = 0;
                    }
                    m_updateIn.Remove( m_updateIn[ 0 ] );
                }
            }

            using (DdMonitor.Lock(m_updateOut, false))
            {
                while( m_updateOut.Count > 0 )
                {
                    var player = GetPlayerDelay( m_updateOut[ 0 ] );
                    if (player != null && player.m_out >= 0)
                    {
                        player.m_out = 0;
                    }
                    m_updateOut.Remove( m_updateOut[ 0 ] );
                }
            }
            

            // The events are raised while the player list is locked. A handler that calls
            // RemovePlayerId only queues the id, so the record is removed on the next Tick.
            using (DdMonitor.Lock(m_playersDelay, false))
            {
                for (int i = 0; i < m_playersDelay.Count; ++i )
                {
                    var player = m_playersDelay[ i ];

                    player.m_in += deltaTime;
                    player.m_out += deltaTime;

                    if (player.m_in > m_connection.NetworkAdapter.GetMaxDelayForPlayer(player.m_playerId)
                        && EventNeedPlayerKick != null)
                    {
                        EventNeedPlayerKick(player.m_playerId);
                    }

                    // A ping interval of 0 or less turns automatic pings off. For example, with an
                    // interval of 3 and Tick steps of 1, m_out passes 3 on the fourth Tick after a
                    // reset; it is then set to 0 and the ping event fires.
                    if (m_connection.NetworkAdapter.GetTimeToPing() > 0 
                        && player.m_out > m_connection.NetworkAdapter.GetTimeToPing())
                    {
                        player.m_out = 0;
                        if (EventNeedPlayerPing != null)
                        {
                            EventNeedPlayerPing(player.m_playerId);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears all tracking and stops intake of new events. The connection reference is kept, so
        /// Tick still runs but has no players to touch.
        /// </summary>
        public void DeInit()
        {
            m_inited = false;
            using (DdMonitor.Lock(m_playersDelay, false))
                m_playersDelay.Clear();
            using (DdMonitor.Lock(m_playersToRemove, false))
                m_playersToRemove.Clear();
            using (DdMonitor.Lock(m_updateIn, false))
                m_updateIn.Clear();
            using (DdMonitor.Lock(m_updateOut, false))
                m_updateOut.Clear();
        }

        /// <summary>
        /// -1 for a player with no record.
        /// </summary>
        public float GetPlayerDelayIn(int playerId)
        {
            PlayerDelay player = GetPlayerDelay( playerId );
            if (player == null)
            {
                return -1;
            }
            return player.m_in;
        }

        /// <summary>
        /// Uses the same -1 result as GetPlayerDelayIn for an unknown player. A tracked player
        /// inside a NeedPlayerWaitLong window can also report a negative value, so -1 alone doesn't
        /// prove the player is unknown.
        /// </summary>
        public float GetPlayerDelayOut(int playerId)
        {
            PlayerDelay player = GetPlayerDelay(playerId);
            if (player == null)
            {
                return -1;
            }
            return player.m_out;
        }

        /// <summary>
        /// Both timers start at -howLong and reach 0 only after howLong seconds of Ticks, which
        /// extends the kick limit by that amount. For example, howLong 5 with a limit of 10 allows
        /// 15 s of silence before a kick.
        /// </summary>
        public void NeedPlayerWaitLong( int playerId, float howLong )
        {
            PlayerDelay player = GetPlayerDelay( playerId );
            if (player == null)
            {
                return;
            }
            player.m_out = -howLong;
            player.m_in = -howLong;
        }

        /// <summary>
        /// Ends a wait window at once, restarting both timers from 0.
        /// </summary>
        public void ResetPlayerWaitLong(int playerId)
        {
            PlayerDelay player = GetPlayerDelay(playerId);
            if (player == null)
            {
                return;
            }
            player.m_out = 0f;
            player.m_in = 0f;
        }

        /// <summary>
        /// The player must already be tracked through AddPlayerId; otherwise GetPlayerDelay logs a
        /// warning and nothing is queued.
        /// </summary>
        private void UpdatePlayerDelayIn( int playerId )
        {
            using (DdMonitor.Lock(m_updateIn, false))
            {
                var player = GetPlayerDelay( playerId );
                //НА *сервере отслеживаем только сообщения от клиентов
                if (player != null)
                {
                    if ( m_connection.IsClient() || m_connection.LocalId != playerId )
                    {
                        m_updateIn.Add( playerId );
                    }
                }
            }
        }

        private void UpdatePlayerDelayOut( int playerId )
        {
            using (DdMonitor.Lock(m_updateOut, false))
            {
                var player = GetPlayerDelay( playerId );
                if( player != null )
                {
                    m_updateOut.Add( playerId );
                }
            }
        }

        /// <summary>
        /// A duplicate id is logged and ignored. If the id was queued for removal and not yet
        /// processed, this call sees the old record and returns, and the next Tick removes it,
        /// leaving the player untracked.
        /// </summary>
        public void AddPlayerId( int playerId )
        {
            using (DdMonitor.Lock(m_playersDelay, false))
            {
                if (m_playersDelay.Find(c => c.m_playerId == playerId) != null)
                {
                    Logger.LogWarning("PlayerDelay with ID " + playerId + " already exist!");
                    return;
                }
                var p = new PlayerDelay(playerId);
                m_playersDelay.Add(p);
            }
        }

        public void RemovePlayerId( int playerId )
        {
            using (DdMonitor.Lock(m_playersToRemove, false))
            {
                m_playersToRemove.Add(playerId);
            }
        }

        /// <summary>
        /// Unknown ids return null after a warning, so every caller must handle null.
        /// </summary>
        private PlayerDelay GetPlayerDelay(int playerId)
        {
            using (DdMonitor.Lock(m_playersDelay, false))
            {
                PlayerDelay result = m_playersDelay.Find(c => c.m_playerId == playerId);
                if (result == null)
                {
                    Logger.LogWarning("PlayerDelay with ID " + playerId + " isn't found. Already disconnected?");
                }
                return result;
            }
        }
    }
}
