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
			writeLine(level.ToString(), message, source);
		}

		/// <summary>
		/// Logs an exception.
		/// </summary>
		/// <param name="ex">Exception.</param>
		/// <param name="source">Source, which names the log file.</param>
		public void Log(Exception ex, string source)
		{
			writeLine("EXCEPTION", ex.ToString(), source);
		}

		/// <summary>
		/// Appends one line to the source's log file.
		/// </summary>
		private void writeLine(string level, string text, string source)
		{
			lock(fileLock)
			{
				StreamWriter writer = File.AppendText(source + ".log");
				try
				{
					writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + level + "\t" + text);
				}
				finally
				{
					writer.Close();
				}
			}
		}
	}
}
