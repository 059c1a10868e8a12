using System;
using System.IO;

namespace CommonLib
{
	public enum LogLevel
	{
		DEBUG,
		DeveloperVerbose
	}

	/// <summary>
	/// Writes the program's log to application.log beside the program. Debug lines are written
	/// only once Initialize has set a level.
	/// </summary>
	public static class ApplicationLogger
	{
		static LogLevel? _level;

		public static FileLogger Logger { get; } = new FileLogger(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "application.log"));

		public static void Initialize(LogLevel level)
		{
			_level = level;
		}

		public static void Log(string message)
		{
			Logger.Log(message);
		}

		public static void Log(Exception ex)
		{
			Logger.Log(ex);
		}

		public static void Debug(string message)
		{
			if (_level != null)
				Logger.Log("DEBUG " + message);
		}
	}

	/// <summary>
	/// Appends time-stamped lines to one file. A line that cannot be written is dropped, so
	/// logging never fails its caller.
	/// </summary>
	public class FileLogger : ISimpleLogger
	{
		readonly object _lock = new object();

		public FileLogger(string filePath)
		{
			FilePath = filePath;
		}

		public string FilePath { get; }

		public void Log(string message)
		{
			lock (_lock)
			{
				try
				{
					File.AppendAllText(FilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}{2}", DateTime.Now, message, Environment.NewLine));
				}
				catch (Exception)
				{
				}
			}
		}

		public void Log(Exception ex)
		{
			Log(ex.ToString());
		}
	}
}
