using System;
using System.IO;
using Pelrevan.Common.Logging;

namespace LoggingExample
{
	/// <summary>
	/// Writes a few entries into two named logs in the folder given on the command line, then
	/// prints the path of the log file they share.
	/// </summary>
	public class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: LoggingExample <folder>");
				return 1;
			}

			LogManager manager = LogManager.Instance;
			// The default path is a Windows folder, so the caller names its own.
			manager.SetBaseProperty("logFilePath", Path.GetFullPath(args[0]) + Path.DirectorySeparatorChar);
			manager.SetBaseProperty("loggingLevel", Log.LOG_LEVEL_INFO.ToString());

			Log orders = manager.GetLog("Orders");
			Log billing = manager.GetLog("Billing");

			orders.Info("Main", "order 42 received");
			orders.Warning("Main", "order 42 has no delivery date");
			orders.Detail("Main", "below the log's level, so not written");
			billing.Error("Main", "card declined for order 42");
			billing.CriticalError("Main", "billing service unreachable");

			string fileName = ((FileLoggingMethod) orders.GetLoggingMechanism(LogManager.DEFAULT_LOGGING_MECHANISM)).FileName;
			manager.Shutdown();

			Console.WriteLine(fileName);
			return 0;
		}
	}
}
