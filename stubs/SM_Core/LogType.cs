// Stand-in for SM_Core (the game's core library, which can't be had here).
namespace SM_Core
{
    /// <summary>
    /// Log levels; the default value is the plain log.
    /// </summary>
    public enum LogType
    {
        Log,
        Warning,
        Error,
    }
}
