// Stand-in for SM_Core (the game's core library, which can't be had here).
using System;

namespace SM_Core
{
    /// <summary>
    /// Calls a delegate when it is set; an exception thrown by a handler is logged, not let out.
    /// </summary>
    public static class ActionExt
    {
        private const string LogLayer = "ActionExt";

        public static void SafeInvoke(Action action)
        {
            try
            {
                if (action != null)
                    action();
            }
            catch (Exception e)
            {
                Logger.LogError(LogLayer, "Handler failed: " + e);
            }
        }

        public static void SafeInvoke<T>(Action<T> action, T arg)
        {
            SafeInvoke(action == null ? null : (Action)(() => action(arg)));
        }

        public static void SafeInvoke<T1, T2>(Action<T1, T2> action, T1 arg1, T2 arg2)
        {
            SafeInvoke(action == null ? null : (Action)(() => action(arg1, arg2)));
        }
    }
}
