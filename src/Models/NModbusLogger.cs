/*
 * Forwards only NModbus frame messages starting with "tx" or "rx", of any case, to the debug log.
 */
using NModbus;

namespace ModbusTool.Models
{
	public class NModbusLogger : IModbusLogger
	{
		public void Log(LoggingLevel level, string message)
		{
			if (message.ToLower().StartsWith("tx") || message.ToLower().StartsWith("rx"))
			{
				ModbusTool.Log.WriteDebug(message);
			}
		}

		public bool ShouldLog(LoggingLevel level)
		{
			return true;
		}
	}
}
