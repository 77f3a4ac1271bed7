/*
 * Implements IMPLogFilter by answering true to every check, whatever the command, send mode,
 * player id, log type or message, so each of the five hooks gives the same answer for any input.
 */
namespace FenteFen
{
    public class DefaultMPLogFilter : IMPLogFilter
    {
        public bool IsTrapCmdReceived(CmdDesc desc)
        {
            return true;
        }

        public bool IsTrapCmdSended(CmdDesc desc, CmdSendMode mode)
        {
            return true;
        }

        public bool IsTrapCmdSended(CmdDesc desc, int playerId)
        {
            return true;
        }

        public bool IsTrapCmdValidate(SM_Core.LogType logType, CmdDesc desc, string msg)
        {
            return true;
        }

        public bool IsTrapCmdExecute(SM_Core.LogType logType, CmdDesc desc, string msg)
        {
            return true;
        }
    }
}
