/*
 * Routes command logging through an optional Filter that can trap a message before it is written
 * to the MPLogger layer. Unless LOGGER_DEBUG_ENABLE is defined, the compiler removes calls to the
 * three Conditional methods, argument evaluation included. Even when they are kept, those methods
 * only consult the filter. Validate and Execute messages are written whenever the filter is absent
 * or does not trap them.
 */
namespace FenteFen
{
	using System;

	using SM_Core;

	using Debug = SM_Core.Logger;

	public static class MPLogger
	{
		public const string LogLayer = "MPLogger";

		public static IMPLogFilter Filter { get; set; }

		[System.Diagnostics.DebuggerStepThrough]
		[System.Diagnostics.Conditional("LOGGER_DEBUG_ENABLE")]
		public static void LogCmdReceived(CmdDesc desc)
		{
			if (Filter != null)
			{
				if (Filter.IsTrapCmdReceived(desc))
				{
					return;
				}
			}
		}

		[System.Diagnostics.DebuggerStepThrough]
		[System.Diagnostics.Conditional("LOGGER_DEBUG_ENABLE")]
		public static void LogCmdSended(CmdDesc desc, CmdSendMode mode)
		{
			if (Filter != null)
			{
				if (Filter.IsTrapCmdSended(desc, mode))
				{
					return;
				}
			}
		}

		[System.Diagnostics.DebuggerStepThrough]
		[System.Diagnostics.Conditional("LOGGER_DEBUG_ENABLE")]
		public static void LogCmdSended(CmdDesc desc, int playerId)
		{
			if (Filter != null)
			{
				if (Filter.IsTrapCmdSended(desc, playerId))
				{
					return;
				}
			}
		}

		[System.Diagnostics.DebuggerStepThrough]
		internal static void LogCmdValidate(CmdDesc desc, string msg, LogType logType = default(LogType))
		{
			if (Filter != null)
			{
				if (Filter.IsTrapCmdValidate(logType, desc, msg))
				{
					return;
				}
			}

			try
			{
				// The message holds the command's type name, the caller's text and the command's
				// own string form. An exception while building or writing it is logged as an error
				// and does not reach the caller.
				Debug.Log(LogLayer, string.Format("[{0}] Validate. {1}. Content:\n{2}"
																				 , desc.GetType().Name, msg, desc), logType);
			}
			catch (Exception ex)
			{
				Debug.LogError(LogLayer, "Exception while LogCmdValidate " + desc.GetType().Name + ":" + desc.AssembleType + " .Exception is " + ex);
			}
		}

		[System.Diagnostics.DebuggerStepThrough]
		internal static void LogCmdExecute(CmdDesc desc, string msg, LogType logType = default(LogType))
		{
			if (Filter != null)
			{
				if (Filter.IsTrapCmdExecute(logType, desc, msg))
				{
					return;
				}
			}

			try
			{
				Debug.Log(LogLayer, string.Format("[{0}] Execute. {1}. Content:\n{2}"
																				 , desc.GetType().Name, msg, desc), logType);
			}
			catch (Exception ex)
			{
				Debug.LogError(LogLayer, "Exception while LogCmdExecute " + desc.GetType().Name + ":" + desc.AssembleType + " .Exception is " + ex);
			}
		}
	}
}
