/*
 * Declares five log levels whose implicit values run from 0 (DEBUG) to 4 (FATAL).
 */
namespace ZalmeRia.Utilities
{
	public enum LogLevel
	{
		DEBUG,
		INFO,
		WARNING,
		ERROR,
		FATAL
	}
}
