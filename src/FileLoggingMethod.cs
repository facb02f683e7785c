using System;
using System.IO;
using System.Threading;
using System.Text;

namespace Pelrevan.Common.Logging
{
	/// <summary>
	/// LoggingMethod subclass that serializes log information the a file.<br>
	/// </summary>
	/// 

	public abstract class FileLoggingMethod : LoggingMethod
	{
		#region static variables
		/// <summary>
		/// 864,000,000,000 ticks, where one tick is 100 ns; dividing Ticks by it gives a whole day
		/// number.
		/// </summary>
		protected const long TICKS_PER_DAY = 24L * 60L * 60L * 1000L * 10000L;

		//the name of the property corresponding to the log file path
		public const string LOG_FILE_PATH_PROPERTY = "logFilePath";

		//the name of the property corresponding to the log file extension
		public const string LOG_FILE_EXTENSION_PROPERTY = "logFileExtension";

		public const string DEFAULT_LOG_FILE_EXTENSION = "log";

		//the name of the property corresponding to strategy for rolling over the log file on startup
		public const string ROLLOVERONSTARTUP_PROPERTY = "rolloverOnStartUp";

		//the name of the property corresponding to strategy for rolling over the log file when it reaches a certain size
		public const string ROLLOVERONSIZE_PROPERTY = "rolloverOnSize";

		//the name of the property corresponding to strategy for rolling over the log file once a day
		public const string ROLLOVERONMIDNIGHT_PROPERTY = "rolloverOnMidnight";

		//the name of the property for purging old logs after they reach a certain age
		public const string ROLLOVERAGELIMIT_PROPERTY = "rolloverAgeLimit";

		//the name of the property for purging old logs when you exceed a certain number of log files
		public const string ROLLOVERFILECOUNTLIMIT_PROPERTY = "rolloverFileCountLimit";

		//the default file path
		public const string DEFAULT_LOG_FILE_PATH = "c:\\temp\\";

		//the default while we do, in fact roll logs over on startup
		public const string DEFAULT_ROLLOVERONSTARTUP = "true";

		//the constant that indicates that we dont roll the log over on size
		public const long NOROLLOVERONSIZE = 0;

		//the default strategy is to roll over when log hits 16000 KB
		public const long DEFAULT_ROLLOVERONSIZE = 16000;

		//the default is to roll over on midnight breaks, because it makes for more
		//handleable sized logs
		public const string DEFAULT_ROLLOVERONMIDNIGHT = "true";

		//by default we keep logs regardless of their age
		public const long DEFAULT_ROLLOVERAGELIMIT = 0;

		//by default we keep logs regardless of their number
		public const long DEFAULT_ROLLOVERFILECOUNTLIMIT = 0;
		#endregion static variables

		public FileLoggingMethod()
		{
			LogManager manager = LogManager.Instance;

			//make sure the config file has all the properties we're going to need for this method
			if (false == manager.HasBaseProperty(LOG_FILE_PATH_PROPERTY))
			{
				manager.SetBaseProperty(LOG_FILE_PATH_PROPERTY, DEFAULT_LOG_FILE_PATH);
			}
			if (false == manager.HasBaseProperty(LOG_FILE_EXTENSION_PROPERTY))
			{
				manager.SetBaseProperty(LOG_FILE_EXTENSION_PROPERTY, DEFAULT_LOG_FILE_EXTENSION);
			}

			if (false == manager.HasBaseProperty(ROLLOVERONSIZE_PROPERTY))
			{
				manager.SetBaseProperty(ROLLOVERONSIZE_PROPERTY, DEFAULT_ROLLOVERONSIZE.ToString());
			}
			if (false == manager.HasBaseProperty(ROLLOVERONMIDNIGHT_PROPERTY))
			{
				manager.SetBaseProperty(ROLLOVERONMIDNIGHT_PROPERTY, DEFAULT_ROLLOVERONMIDNIGHT);
			}
			if (false == manager.HasBaseProperty(ROLLOVERONSTARTUP_PROPERTY))
			{
				manager.SetBaseProperty(ROLLOVERONSTARTUP_PROPERTY, DEFAULT_ROLLOVERONSTARTUP);
			}
			if (false == manager.HasBaseProperty(ROLLOVERAGELIMIT_PROPERTY))
			{
				manager.SetBaseProperty(ROLLOVERAGELIMIT_PROPERTY, DEFAULT_ROLLOVERAGELIMIT.ToString());
			}
			if (false == manager.HasBaseProperty(ROLLOVERFILECOUNTLIMIT_PROPERTY))
			{
				manager.SetBaseProperty(ROLLOVERFILECOUNTLIMIT_PROPERTY, DEFAULT_ROLLOVERFILECOUNTLIMIT.ToString());
			}

		  _logDevice = new FileLogDevice(this.SharedLog);

			// Start the timer to fire everyday at beginning of the day.
			DateTime now = DateTime.Now;
			// Rounds up to the next tick-based day boundary. With DateTime.Now at 10:00 the first
			// purge runs 14 hours later, then every 24 hours.
			DateTime tomorrow = new DateTime((now.Ticks + TICKS_PER_DAY) / TICKS_PER_DAY * TICKS_PER_DAY);
			twentyFourHourTimer = new Timer(new TimerCallback(TwentyFourHourTimerCallback), null, tomorrow - now, new TimeSpan(1, 0, 0, 0, 0));
		}

		~FileLoggingMethod()
		{
			//safety in case someone forgot to call shutdown():
			if ( ( null != _logDevice ) && ( false == _logDevice.Disposed ) )
			{
				_logDevice.CloseLog();
			}

			twentyFourHourTimer.Dispose();
		}

		public string FileName {
			get{ return _logDevice.FileName; }
		}

		protected override void WriteToDevice(Log log, string xmlLogEntry)
		{
			//this method is being called from the LogWriter thread, so we don't need to worry
			//about the threading issue here

			//sanity check above rolling - its possible that rolling the log file before the log file is opened
			//will fool the system into thinking no one has started the log yet
			if ( _logDevice.Disposed )
			{
				return;
			}

			// A closed device is opened lazily by the first entry written to it, on the writer
			// thread.
			if ( ( _logDevice.DeviceClosed ) && ( _logDevice.DeviceClosedSync ) )
			{
				try
				{
					StartupLogging(log);
				}
				catch (Exception whoKnows)
				{
					try
					{
						lock (Console.Error)
						{
							Console.Error.WriteLine(xmlLogEntry);
						}
					}
					catch (Exception)
					{
					}

					// Rethrown after the entry is echoed to stderr; the LogWriter catch reports
					// it, and the next entry tries to open the device again.
					throw whoKnows;
				}
			}

			//check if any of the trigger conditions have changed
			if ( GetPropertyChanged() )
			{
				RetrievePropertyValues(log);
			}

			// A midnight rollover takes precedence, and at most one rollover happens per entry.
			if ( ShouldRolloverOnMidnight() )
			{
				RollLogOver(log);
			}
			else if ( ShouldRolloverOnSize() )
			{
				RollLogOver(log);
			}

			try
			{
			_logDevice.WriteLog(xmlLogEntry);
			}
			catch (ObjectDisposedException)
			{
			}
		}

		protected virtual bool ShouldRolloverOnMidnight()
		{
			if ( _rolloverOnMidnight )
			{
				long now = DateTime.Now.Ticks / ( TICKS_PER_DAY );

                // Compares day numbers from the tick count, so the first entry written after
                // midnight triggers the roll.
                return (now > _logDevice.OpenDay);
			}

			return false;
		}

		protected virtual bool ShouldRolloverOnStartup(Log log, string filename)
		{
			bool rolloverOnStartupBool = Boolean.Parse(LogManager.Instance.GetBaseProperty(log, ROLLOVERONSTARTUP_PROPERTY));

			if ( false == rolloverOnStartupBool )
			{
				return false;
			}

			return File.Exists(filename);
		}

		protected virtual bool ShouldRolloverOnSize()
		{
			if ( _rolloverSize == NOROLLOVERONSIZE )
			{
				return false;
			}

			// FileLength is estimated by WriteLog, not read from disk, so the check fires slightly
			// before or after the true size.
			return ( _logDevice.FileLength > _rolloverSize );
		}

		protected void RollLogOver(Log log)
		{
			_logDevice.RollLogOver(log);
			PurgeOldLogs();
		}

		protected override void CloseLoggingStream()
		{
			_logDevice.CloseLog();
		}

		protected void RetrievePropertyValues(Log log)
		{
			LogManager manager = LogManager.Instance;

			_rolloverOnMidnight = Boolean.Parse(manager.GetBaseProperty(log, ROLLOVERONMIDNIGHT_PROPERTY));
			// The config value is in KB. 0 stays 0, which means no size rollover.
			_rolloverSize = Int64.Parse(manager.GetBaseProperty(log, ROLLOVERONSIZE_PROPERTY)) * 1024;
			_rolloverAgeLimit = Int64.Parse(manager.GetBaseProperty(log, ROLLOVERAGELIMIT_PROPERTY));
			_rolloverFileLimit = Int64.Parse(manager.GetBaseProperty(log, ROLLOVERFILECOUNTLIMIT_PROPERTY));
		}

		protected void StartupLogging(Log log)
		{
			LogManager manager = LogManager.Instance;

			//make sure the log file path exists
			System.String logFilePathString = manager.GetBaseProperty(log, LOG_FILE_PATH_PROPERTY);
			try
			{
				if (!Directory.Exists(logFilePathString))
				{
					Directory.CreateDirectory(logFilePathString);
				}
			}
			catch
			{
				try
				{
					lock (Console.Error)
					{
						Console.Error.WriteLine(DateTime.Now + ". Unable to create log directory: " + logFilePathString);
					}
				}
				catch (Exception )
				{
				}
			}

			//get up-to-date settings
			RetrievePropertyValues(log);

			//if we've asked for a startup rollover, then check now.
			string filename = _logDevice.LogFileName(log);

			// An existing file from an earlier run is renamed with a timestamp first, so each
			// start begins a fresh file.
			if ( this.ShouldRolloverOnStartup(log, filename) )
			{
				_logDevice.RenameLog(log, filename);
			}

			//now, we're ready to open the file
			_logDevice.OpenLog(log, filename);

			this.NotifyDeviceOpened(log);
			PurgeOldLogs();
		}

		public override string ToString()
		{
			return base.ToString() + " is logging to file " + _logDevice.FileName;
		}

		private void TwentyFourHourTimerCallback(object stateInfo)
		{
			PurgeOldLogs();
		}

		private void PurgeOldLogs()
		{
			// The file age and count limits are configurable and applied independently.
			// A limit of 0 disables it; by default all log files are kept.
			try
			{
				// Get filter criteria for existing log files.
				String filename = _logDevice.FileName;
				// The directory is cut at the last backslash, or at the last forward slash when
				// there is no backslash.
				int lastDirectoryDelimiterIndex = filename.LastIndexOf('\\');
				if (lastDirectoryDelimiterIndex < 0)
				{
					lastDirectoryDelimiterIndex = filename.LastIndexOf('/');
				}
				String directoryString = filename.Substring(0, lastDirectoryDelimiterIndex);
				String fileNameString = filename.Substring(lastDirectoryDelimiterIndex + 1);
				// The name is split at its last dot, so an instance name may contain dots but the
				// extension may not.
				int lastDotIndex = fileNameString.LastIndexOf('.');
				String extensionString = fileNameString.Substring(lastDotIndex);
				fileNameString = fileNameString.Substring(0, lastDotIndex);

  				// Check if the directory exists, if it doesn' then just return, no purge is necessary.
				if (false == Directory.Exists(directoryString))
				{
					return;
				}

				String dateTimeString;
				String[] logFilesArray;

				// Age limit specified, delete all files older.
				if (_rolloverAgeLimit > 0)
				{
					try
					{
						// Matches rolled files named prefix + yyyyMMdd-HHmmss + extension, as
						// written by RenameLog.
						logFilesArray = Directory.GetFiles(directoryString, ( fileNameString + "????????-??????" + extensionString ));

						DateTime fileDate;
						TimeSpan fileAge;
						for (int index = 0; index < logFilesArray.Length; index++)
						{
							try
							{
								// The 15 characters just before the extension are the timestamp;
								// for example, 20240105-133000 is parsed into 2024-01-05 13:30:00.
								dateTimeString = logFilesArray[index].Substring(logFilesArray[index].Length - ( extensionString.Length + 15 ), 15);

								fileDate = new DateTime(Convert.ToInt32(dateTimeString.Substring(0, 4)), Convert.ToInt32(dateTimeString.Substring(4, 2)), Convert.ToInt32(dateTimeString.Substring(6, 2)), Convert.ToInt32(dateTimeString.Substring(9, 2)), Convert.ToInt32(dateTimeString.Substring(11, 2)), Convert.ToInt32(dateTimeString.Substring(13, 2)));

								fileAge = DateTime.Now - fileDate;

								// Delete the log file if it is older than the specified age limit.
								if (fileAge.Days >= _rolloverAgeLimit)
								{
									File.Delete(logFilesArray[index]);
								}
							}
							catch
							{
							}
						}
					}
					catch
					{
					}
				}

				// File count limit specified, delete all but the most recent files.
				if (_rolloverFileLimit > 0)
				{
					try
					{
						logFilesArray = Directory.GetFiles(directoryString, ( fileNameString + "????????-??????" + extensionString ));
						if (logFilesArray.Length > _rolloverFileLimit)
						{
							// The timestamp is fixed-width and ordered from year down, so an
							// ordinal sort puts the oldest files first; keeping the last N files
							// keeps the newest.
							Array.Sort(logFilesArray);
							for (int index = 0, endIndex = logFilesArray.Length - Convert.ToInt32(_rolloverFileLimit);
										 index < endIndex;
										 index++)
							{
								try
								{
									File.Delete(logFilesArray[index]);
								}
								catch
								{
								}
							}
						}
					}
					catch
					{
					}
				}
			}
			catch
			{
			}
		}

		protected bool _rolloverOnMidnight;

		//actually, it only controls it if its not 0
		protected long _rolloverSize;
		private long _rolloverAgeLimit;
		private long _rolloverFileLimit;

		protected FileLogDevice _logDevice;
		private Timer twentyFourHourTimer;

		#region inner class FileLogDevice
		protected class FileLogDevice
		{
			public FileLogDevice(bool isShared )
			{
				m_IsLogFileShared = isShared;
			}

			~FileLogDevice()
			{
				m_IsLogDisposed = true;
				CloseLog();
			}

			public bool DeviceClosed { get { return null == m_PrintStream; } }

			public bool DeviceClosedSync
			{
				get 
				{
					bool ret;

					lock (this)
					{
						ret = ( null == m_PrintStream );
					}

					return ret;
				}
			}

			public bool Disposed { get { return m_IsLogDisposed; } }

			public long FileLength { get { return m_LogFileLength; } } 

			public long OpenDay { get { return m_LogOpenedDay; } }

			public string FileName { get { return m_LogFileName; } }

			public string LogFileNamePrefix(Log log)
			{
				LogManager manager = LogManager.Instance;

				StringBuilder fileNameBuffer = new StringBuilder();

				//first the log file path
				fileNameBuffer.Append(manager.GetBaseProperty(log, LOG_FILE_PATH_PROPERTY));

				//now, the name of the log file
				string instanceName = null;
				if (m_IsLogFileShared)
				{
					// A shared file takes its name from the global instanceName, so all logs write
					// into one file.
					instanceName = manager.GetBaseProperty("instanceName");
				}
				else
				{
					// A per-log lookup with no fallback; when it is empty, the global instance
					// name or the application name is used and the log name is appended, so
					// per-log files stay distinct.
					instanceName = manager.GetBaseProperty(log, "instanceName", false);
				}
				
				if ((instanceName == null) || (instanceName == ""))
				{
					//no instance name is set
					if (!m_IsLogFileShared)
					{
						instanceName = manager.GetBaseProperty("instanceName");
					}

					if ((instanceName == null) || (instanceName == ""))
					{
						instanceName = manager.GetBaseProperty("applicationName");
					}

					fileNameBuffer.Append(instanceName);

					if (!m_IsLogFileShared)
					{
						fileNameBuffer.Append(log.Name);
					}
				}
				else
				{
					fileNameBuffer.Append(instanceName);
				}

				return fileNameBuffer.ToString();
			}

			public string LogFileNameSuffix(Log log)
			{
				StringBuilder fileNameBuffer = new StringBuilder();

			    //and the filename extension
				fileNameBuffer.Append(".");
				fileNameBuffer.Append(LogManager.Instance.GetBaseProperty(log, LOG_FILE_EXTENSION_PROPERTY));

				return fileNameBuffer.ToString();
			}

			public string LogFileName(Log log)
			{
				return LogFileNamePrefix(log) + LogFileNameSuffix(log);
			}

			public void WriteLog(string xmlLogEntry)
			{
				lock (this)
				{
					m_PrintStream.WriteLine(xmlLogEntry);
					m_PrintStream.Flush();
					// Counts characters plus two for CRLF. This matches bytes only for single-byte
					// text, so the size used for rollover is approximate.
					m_LogFileLength += xmlLogEntry.Length + 2;
				}
			}

			public void RollLogOver(Log log)
			{
				lock (this)
				{
					// Close, rename and reopen run under one lock, so WriteLog never sees a
					// half-rolled device.
					CloseLog();
					RenameLog(log, m_LogFileName);
					OpenLog(log, LogFileName(log));
				}
			}

			protected internal void OpenLog(Log log, string filename)
			{
				lock (this)
				{
					try
					{
						m_LogFileName = filename;
						// Append mode keeps any content left when the startup rollover is off or
						// the rename failed.
						m_FileStream = new FileStream(filename, FileMode.Append);
						m_PrintStream = new StreamWriter(m_FileStream);
						m_LogFileLength = m_FileStream.Length;
						m_LogOpenedDay = DateTime.Now.Ticks / TICKS_PER_DAY;
					}
					catch (IOException ex)
					{
						DateTime dtTime = DateTime.Now;

						try
						{
							lock ( Console.Error )
							{
								Console.Error.WriteLine( dtTime + ": Caught IOException: " + ex.Message + " trying to open file named " + filename );
							}
						}
						catch ( Exception )
						{
						}

						//revert to console output as a last resort
						m_PrintStream = Console.Error;

						throw ex;
					}
				}
			}

			public void CloseLog()
			{
				lock (this)
				{
					try
					{
						if (null != m_FileStream)
						{
							m_FileStream.Close();
							m_FileStream = null;
						}

						m_PrintStream = null;
					}
					catch (Exception ex)
					{
						DateTime dtTime = DateTime.Now;
						
						try
						{
							lock ( Console.Error )
							{
								Console.Error.WriteLine( dtTime + ": Caught Exception: " + ex.Message + " trying to close log file");
							}
						}
						catch ( Exception )
						{
						}
					}
				}
			}

			protected internal void RenameLog(Log log, string filename)
			{
				lock (this)
				{
					// The timestamp has one-second resolution, so two rolls within the same second
					// collide and that rename fails and is only reported.
					string newname = LogFileNamePrefix(log) + DateTime.Now.ToString(m_DateTimeFormat) + LogFileNameSuffix(log);
					FileInfo oldLogFile = new FileInfo(filename);
					FileInfo newLogFile = new FileInfo(newname);

					try
					{
						oldLogFile.MoveTo(newLogFile.FullName);
					}
					catch (Exception e)
					{
						DateTime dtTime = DateTime.Now;
						try
						{
							lock ( Console.Error )
							{
								Console.Error.WriteLine( dtTime + ": Failed to rename file " + filename + " to " + newname + ": " + e.Message );
							}
						}
						catch ( Exception )
						{
						}
					}
				}
			}

			protected System.IO.FileStream m_FileStream;
			protected System.IO.TextWriter m_PrintStream;
			protected string m_LogFileName = "";
			protected long m_LogOpenedDay = 0;
			protected long m_LogFileLength;
			protected bool m_IsLogFileShared;
			protected bool m_IsLogDisposed = false;
		}
		#endregion inner class FileLogDevice
	}
}
