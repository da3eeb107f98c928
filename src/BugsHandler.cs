using System;
using System.IO;

namespace BugsHandler
{
	/// <summary>
	/// Level of a log line.
	/// </summary>
	public enum LogInfoLevel
	{
		DEBUGGING,
		ERROR
	}

	/// <summary>
	/// Writes log lines to a file named after their source.
	/// </summary>
	public class BugsHandler
	{
		private static object fileLock = new object();

		/// <summary>
		/// Logs a message.
		/// </summary>
		/// <param name="level">Level.</param>
		/// <param name="message">Message.</param>
		/// <param name="source">Source, which names the log file.</param>
		public void Log(LogInfoLevel level, string message, string source)
		{
			lock(fileLock)
			{
				StreamWriter writer = File.AppendText(source + ".log");
				try
				{
					writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + level.ToString() + "\t" + message);
				}
				finally
				{
					writer.Close();
				}
			}
		}

		/// <summary>
		/// Logs an exception, with its stack trace, as an error.
		/// </summary>
		/// <param name="ex">Exception.</param>
		/// <param name="source">Source, which names the log file.</param>
		public void Log(Exception ex, string source)
		{
			Log(LogInfoLevel.ERROR, ex.ToString().Replace(Environment.NewLine, " "), source);
		}
	}
}
