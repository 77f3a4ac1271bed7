using SM_Core;

namespace FenteFen
{
    /// <summary>
    /// Lets code ask which role the application is currently running in.
    /// </summary>
    public interface INetworkChecker
    {
        /// <summary>
        /// Будет ли сейчас работать наше приложение как клиент
        /// </summary>
        bool IsClient();

        /// <summary>
        /// Будет ли сейчас работать наше приложение как сервер
        /// </summary>
        bool IsServer();
    }

    /// <summary>
    /// Filters which sent, received, validated or executed commands get trapped for logging.
    /// </summary>
    public interface IMPLogFilter
    {
        bool IsTrapCmdReceived(CmdDesc desc);
        bool IsTrapCmdSended(CmdDesc desc, CmdSendMode mode);
        bool IsTrapCmdSended(CmdDesc desc, int playerId);
        bool IsTrapCmdValidate(LogType logType, CmdDesc desc, string msg);
        bool IsTrapCmdExecute(LogType logType, CmdDesc desc, string msg);
    }
}
