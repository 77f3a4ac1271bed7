// Stand-in for SM_Core (the game's core library, which can't be had here).
using System;
using System.Threading;

namespace SM_Core
{
    /// <summary>
    /// Takes an object's monitor for the life of a using block.
    /// </summary>
    public static class DdMonitor
    {
        private sealed class Lease : IDisposable
        {
            private object m_target;

            public Lease(object target)
            {
                m_target = target;
                Monitor.Enter(m_target);
            }

            public void Dispose()
            {
                if (m_target != null)
                {
                    Monitor.Exit(m_target);
                    m_target = null;
                }
            }
        }

        /// <summary>
        /// This stand-in does not use the flag.
        /// </summary>
        public static IDisposable Lock(object target, bool trace)
        {
            return new Lease(target);
        }
    }
}
