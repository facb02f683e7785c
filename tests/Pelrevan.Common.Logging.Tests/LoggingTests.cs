/*
 * Exercises the logging library through its singleton LogManager with xUnit. Each test class
 * derives from LogFolderTest, whose constructor resets the manager and points logFilePath at a new
 * temporary folder with the file properties pinned, and whose Dispose resets the manager again and
 * deletes the folder. Tests set properties, create logs and write entries, then call Shutdown
 * before reading files with the Lines, Has and RolledFiles helpers. Test parallelization is turned
 * off for the assembly because every class works on the one static manager.
 */
using System;
using System.IO;
using System.Linq;
using Pelrevan.Common.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pelrevan.Common.Logging.Tests
{
	/// <summary>
	/// Each test starts from a reset manager, a folder of its own as logFilePath and the file
	/// properties at known values, and reads the log files only after the logs are closed.
	/// </summary>
	public abstract class LogFolderTest : IDisposable
	{
		protected readonly LogManager m_Manager;
		protected readonly string m_Folder;

		protected LogFolderTest()
		{
			// Reset runs before Instance is read, so logs and properties from an earlier test do
			// not carry over into this one.
			LogManager.Reset();
			m_Manager = LogManager.Instance;
			// The "N" GUID format gives 32 hex digits with no dashes, so each test gets a folder
			// of its own. The trailing separator matters because file names are appended by plain
			// concatenation, both here and by the library, as the solo.log test shows.
			m_Folder = Path.Combine(Path.GetTempPath(), "logtest" + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;
			m_Manager.SetBaseProperty("logFilePath", m_Folder);
			// Later tests override one of these before they create a log. With the age and count
			// limits at 0, rolled files stay in place, which the start-up and size rollover tests
			// depend on.
			m_Manager.SetBaseProperty("logFileExtension", "log");
			m_Manager.SetBaseProperty("rolloverOnStartUp", "false");
			m_Manager.SetBaseProperty("rolloverOnSize", "16000");
			m_Manager.SetBaseProperty("rolloverOnMidnight", "false");
			m_Manager.SetBaseProperty("rolloverAgeLimit", "0");
			m_Manager.SetBaseProperty("rolloverFileCountLimit", "0");
		}

		public void Dispose()
		{
			LogManager.Reset();
			// The check skips the delete when the test never created the folder.
			if (Directory.Exists(m_Folder))
			{
				Directory.Delete(m_Folder, true);
			}
		}

		protected string[] Lines(string fileName)
		{
			// Throws if the file is missing. Callers shut the manager down first, so the logs are
			// closed before this read.
			return File.ReadAllLines(m_Folder + fileName);
		}

		protected static bool Has(string[] lines, string text)
		{
			// A case-sensitive substring match on any line.
			return lines.Any(line => line.Contains(text));
		}

		protected string[] RolledFiles()
		{
			// Each ? stands for exactly one character, so app.log itself never matches. Names in
			// this timestamp form sort oldest first, which lets tests compare the whole array.
			return Directory.GetFiles(m_Folder, "app????????-??????.log").Select(Path.GetFileName).OrderBy(name => name).ToArray();
		}
	}

	public class NamedLogTests : LogFolderTest
	{
		[Fact]
		public void LogsAreNamedFilteredAndShareOneFile()
		{
			Log orders = m_Manager.GetLog("Orders");
			// The same name returns the same object, and names are case sensitive.
			Assert.Same(orders, m_Manager.GetLog("Orders"));
			Assert.NotSame(orders, m_Manager.GetLog("orders"));
			Log billing = m_Manager.GetLog("Billing");

			orders.Warning("Shop", "order late");
			orders.Info("Shop", "below warning");
			billing.Error("Till", "card declined");
			m_Manager.Shutdown();

			string[] lines = Lines("app.log");
			// Each entry is a single line: a millisecond timestamp, source, log name, thread,
			// severity, and the text in CDATA.
			Assert.Matches("^<LogMessage time=\"\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d\\.\\d{3}\" source=\"Shop\" logname=\"Orders\" thread=\"[^\"]*\" severity=\"Warning\"><!\\[CDATA\\[order late\\]\\]></LogMessage>$",
				lines.Single(line => line.Contains("order late")));
			Assert.Contains(lines, line => line.Contains("source=\"Till\" logname=\"Billing\"") && line.EndsWith("severity=\"Error\"><![CDATA[card declined]]></LogMessage>"));
			// The log keeps its default level, which lets Warning and Error through and drops
			// Info.
			Assert.False(Has(lines, "below warning"));
		}

		[Fact]
		public void AlwaysLogPassesAnyActiveLevel()
		{
			Log log = m_Manager.GetLog("Always");
			log.LoggingLevel = Log.LOG_LEVEL_CRITICAL_ERROR;
			log.Error("Src", "an error");
			// AlwaysLog bypasses the level check that drops the Error entry above.
			log.AlwaysLog("Src", "always there");
			m_Manager.Shutdown();

			string[] lines = Lines("app.log");
			Assert.Contains(lines, line => line.Contains("severity=\"Always\"><![CDATA[always there]]>"));
			Assert.False(Has(lines, "an error"));
		}
	}

	public class PropertyTests : LogFolderTest
	{
		[Fact]
		public void PerLogValueWinsOverDefault()
		{
			m_Manager.SetBaseProperty("PropKey.loggingLevel", Log.LOG_LEVEL_ERROR.ToString());
			// A per-log value can be set as "Log.key" or as a separate log name and key. Either
			// one overrides the default.
			m_Manager.SetBaseProperty("PropName", "loggingLevel", Log.LOG_LEVEL_TRACE.ToString());
			Log byKey = m_Manager.GetLog("PropKey");
			Log byName = m_Manager.GetLog("PropName");
			Log plain = m_Manager.GetLog("PropPlain");
			Assert.Equal(Log.LOG_LEVEL_ERROR, byKey.LoggingLevel);
			Assert.Equal(Log.LOG_LEVEL_TRACE, byName.LoggingLevel);
			Assert.Equal(LogManager.DEFAULT_LOGGING_LEVEL, plain.LoggingLevel);
			// With false, the lookup returns null because PropPlain has no value of its own.
			Assert.Null(m_Manager.GetBaseProperty(plain, "loggingLevel", false));

			// Changing the default reaches a log that has no value of its own without fetching it
			// again. It does not reach PropName.
			m_Manager.SetBaseProperty("loggingLevel", Log.LOG_LEVEL_INFO.ToString());
			Assert.Equal(Log.LOG_LEVEL_INFO, plain.LoggingLevel);
			Assert.Equal(Log.LOG_LEVEL_TRACE, byName.LoggingLevel);
			m_Manager.SetBaseProperty(plain, "loggingLevel", Log.LOG_LEVEL_CRITICAL_ERROR.ToString());
			Assert.Equal(Log.LOG_LEVEL_CRITICAL_ERROR, plain.LoggingLevel);
			// A value set through the Log object is stored under "PropPlain.loggingLevel". The
			// critical error level reads back as "6".
			Assert.Equal("6", m_Manager.GetBaseProperty("PropPlain.loggingLevel"));
		}

		class OwnManager : LogManager
		{
		}

		[Fact]
		public void LevelChangeReadsTheLogsOwnManager()
		{
			LogManager own = new OwnManager();
			Log log = own.GetLog("Own");
			// The property is set after the log exists, and the log still takes it from its own
			// manager rather than from Instance.
			own.SetBaseProperty("loggingLevel", Log.LOG_LEVEL_ERROR.ToString());
			Assert.Equal(Log.LOG_LEVEL_ERROR, log.LoggingLevel);
			own.Shutdown();
		}
	}

	public class LevelChangeTests : LogFolderTest
	{
		[Fact]
		public void DeactivateClosesAndReactivateOpens()
		{
			m_Manager.GetLog("Other");
			Log log = m_Manager.GetLog("Switch");
			log.LoggingLevel = Log.LOG_LEVEL_INFO;
			// Deactivating closes the log.
			log.LoggingLevel = Log.LOG_LEVEL_DEACTIVATE;
			Assert.False(log.Open);
			log.CriticalError("Src", "dropped while closed");
			// Once deactivated, even CriticalError and AlwaysLog write nothing.
			log.AlwaysLog("Src", "always while closed");
			// Setting an active level opens the log again.
			log.LoggingLevel = Log.LOG_LEVEL_ERROR;
			log.Error("Src", "written again");
			// Levels outside the accepted range, such as 8 and -1, throw.
			Assert.Throws<ArgumentException>(() => log.LoggingLevel = 8);
			Assert.Throws<ArgumentException>(() => log.LoggingLevel = -1);
			m_Manager.Shutdown();

			string[] lines = Lines("app.log");
			// A level change writes an announcement line, and deactivation writes a close line.
			Assert.True(Has(lines, "Log Switch is logging at level 3"));
			Assert.True(Has(lines, "Log Switch closed"));
			Assert.False(Has(lines, "dropped while closed"));
			Assert.False(Has(lines, "always while closed"));
			Assert.True(Has(lines, "written again"));
		}
	}

	public class LoggingMethodTests : LogFolderTest
	{
		const string SHARED = "Pelrevan.Common.Logging.SharedFileLoggingMethod";
		const string SINGLE = "Pelrevan.Common.Logging.SingleFileLoggingMethod";

		[Fact]
		public void MechanismListGivesEachMethodOnce()
		{
			// Class names are separated by semicolons, and the spaces around them are dropped.
			m_Manager.SetBaseProperty("Both.loggingMechanism", SHARED + "; " + SINGLE);
			Log log = m_Manager.GetLog("Both");
			Assert.Equal(2, log.LoggingMethods.Count);
			Assert.IsType<SingleFileLoggingMethod>(log.GetLoggingMechanism(SINGLE));
			// The shared method is one instance for all logs.
			Assert.Same(SharedFileLoggingMethod.GetInstance(), log.GetLoggingMechanism(SHARED));
			Assert.Null(log.GetLoggingMechanism("No.Such.Method"));
			// Unknown class names, types that are not logging methods, and methods the log already
			// has all return null and add nothing.
			Assert.Null(log.AddLoggingMethod("No.Such.Method"));
			Assert.Null(log.AddLoggingMethod("System.String"));
			Assert.Null(log.AddLoggingMethod(SINGLE));
			Assert.Equal(2, log.LoggingMethods.Count);
		}

		[Fact]
		public void SingleFileMethodWritesItsFile()
		{
			m_Manager.SetBaseProperty("Single.loggingMechanism", SINGLE);
			// The single-file method names its file after instanceName.
			m_Manager.SetBaseProperty("instanceName", "solo");
			Log log = m_Manager.GetLog("Single");
			log.Error("Src", "single entry");
			string fileName = ((FileLoggingMethod) log.GetLoggingMechanism(SINGLE)).FileName;
			m_Manager.Shutdown();

			Assert.Equal(m_Folder + "solo.log", fileName);
			Assert.True(Has(Lines("solo.log"), "single entry"));
		}
	}

	public class LogFileTests : LogFolderTest
	{
		[Fact]
		public void FileNameIsPathApplicationNameAndExtension()
		{
			m_Manager.SetBaseProperty("applicationName", "shop");
			m_Manager.SetBaseProperty("logFileExtension", "txt");
			m_Manager.GetLog("Named").Error("Src", "named entry");
			m_Manager.Shutdown();

			Assert.True(Has(Lines("shop.txt"), "named entry"));
		}

		[Fact]
		public void StartUpRolloverRenamesTheOldFile()
		{
			Directory.CreateDirectory(m_Folder);
			// An existing app.log must be in the folder for the start-up rollover to have
			// something to rename.
			File.WriteAllText(m_Folder + "app.log", "old run" + Environment.NewLine);
			m_Manager.SetBaseProperty("rolloverOnStartUp", "true");
			m_Manager.GetLog("Start").Error("Src", "new run");
			m_Manager.Shutdown();

			string rolled = RolledFiles().Single();
			// The old file is renamed with its contents unchanged, and app.log starts fresh.
			Assert.Equal(new[] { "old run" }, Lines(rolled));
			Assert.False(Has(Lines("app.log"), "old run"));
			Assert.True(Has(Lines("app.log"), "new run"));
		}

		[Fact]
		public void SizeRolloverMovesTheFullFile()
		{
			// With a limit of "1", the file holding the first entry is rolled before the second
			// entry is written, so the two entries end up in different files.
			m_Manager.SetBaseProperty("rolloverOnSize", "1");
			Log log = m_Manager.GetLog("Size");
			log.Error("Src", "first " + new string('x', 600));
			log.Error("Src", "second " + new string('x', 600));
			m_Manager.Shutdown();

			string rolled = RolledFiles().Single();
			Assert.True(new FileInfo(m_Folder + rolled).Length > 1024);
			Assert.True(Has(Lines(rolled), "first "));
			Assert.True(Has(Lines("app.log"), "second "));
			Assert.False(Has(Lines("app.log"), "first "));
		}

		static string RolledName(DateTime stamp)
		{
			// Matches the timestamp form that RolledFiles searches for.
			return "app" + stamp.ToString("yyyyMMdd-HHmmss") + ".log";
		}

		void MakeRolledFiles(params DateTime[] stamps)
		{
			Directory.CreateDirectory(m_Folder);
			foreach (DateTime stamp in stamps)
			{
				File.WriteAllText(m_Folder + RolledName(stamp), "rolled");
			}
		}

		[Fact]
		public void FileCountLimitKeepsTheNewest()
		{
			DateTime now = DateTime.Now;
			MakeRolledFiles(now.AddDays(-3), now.AddDays(-2), now.AddDays(-1));
			// Three rolled files with a limit of 2. By the time of Shutdown the oldest one is
			// gone, and the two newest remain in order.
			m_Manager.SetBaseProperty("rolloverFileCountLimit", "2");
			m_Manager.GetLog("Count");
			m_Manager.Shutdown();

			Assert.Equal(new[] { RolledName(now.AddDays(-2)), RolledName(now.AddDays(-1)) }, RolledFiles());
		}

		[Fact]
		public void AgeLimitDeletesOlderFiles()
		{
			DateTime now = DateTime.Now;
			MakeRolledFiles(now.AddDays(-10), now.AddHours(-1));
			// With a limit of 2, the ten-day-old file is deleted and the one-hour-old file is
			// kept.
			m_Manager.SetBaseProperty("rolloverAgeLimit", "2");
			m_Manager.GetLog("Age");
			m_Manager.Shutdown();

			Assert.Equal(new[] { RolledName(now.AddHours(-1)) }, RolledFiles());
		}
	}

	public class LifecycleTests : LogFolderTest
	{
		[Fact]
		public void ResetAllLogsRereadsTheTable()
		{
			Log log = m_Manager.GetLog("Again");
			m_Manager.SetBaseProperty("Again.loggingMechanism", "Pelrevan.Common.Logging.SingleFileLoggingMethod");
			// ResetAllLogs makes the existing log object take the mechanism set after it was
			// created, in place of the default one.
			m_Manager.ResetAllLogs();

			Assert.IsType<SingleFileLoggingMethod>(log.LoggingMethods.Cast<LoggingMethod>().Single());
		}

		[Fact]
		public void ShutdownFlushesAndResetDropsOldLogs()
		{
			Log log = m_Manager.GetLog("Busy");
			for (int i = 0; i < 500; i++)
			{
				log.Error("Src", "busy " + i);
			}
			// Shutdown writes out all 500 entries, and the close line comes last.
			m_Manager.Shutdown();
			string[] lines = Lines("app.log");
			Assert.Equal(500, lines.Count(line => line.Contains("[busy ")));
			Assert.EndsWith("<![CDATA[Log Busy closed]]></LogMessage>", lines.Last());

			LogManager.Reset();
			// The log from before Reset writes nothing, and GetLog then returns a new object under
			// the same name.
			log.Error("Src", "after reset");
			Log fresh = m_Manager.GetLog("Busy");
			Assert.NotSame(log, fresh);
			fresh.Error("Src", "fresh entry");
			m_Manager.Shutdown();
			lines = Lines("app.log");
			Assert.False(Has(lines, "after reset"));
			Assert.True(Has(lines, "fresh entry"));
		}
	}
}
