using System;
using System.Collections;
using System.Reflection;
using System.Threading;

namespace Pelrevan.Common.Logging
{
	/// <summary>
	/// Base class for Logging Methods to be used be LogManager.<br>
	/// </summary>
	/// 
	public abstract class LoggingMethod
	{
		#region static variables
		protected static string m_TimeFormat = "HH:mm:ss.fff";
		protected static string m_StandardDateFormat = "yyyy-MM-dd";
		protected static string m_DateTimeFormat = "yyyyMMdd-HHmmss";

		/// <summary>
		/// Indexed by logging level, 0 to 7; level 7 is the one AlwaysLog writes at.
		/// </summary>
		protected static string[] m_LogLevel = {"Trace", "Detail", "Instrument Message", "Info", "Warning", "Error", "Critical Error", "Always"};
		#endregion static variables

		protected LogWriter m_LogWriter;

		/// <summary>
		/// Set by the manager and consumed once by GetPropertyChanged, so the writer thread
		/// re-reads settings only after a change.
		/// </summary>
		protected bool IsManagerPropertyChanged = false;

		protected ArrayList m_Logs;

		protected abstract bool SharedLog { get; }

		public LoggingMethod()
		{
			m_Logs = new ArrayList(10);
		}

		//logging method are identified by their subclass name. this allows us to get laginfo from the config files without
		//ge having to specify a lot of extra stuff
		public string Name { get { return GetType().FullName; } }

		internal void ManagerPropertyChanged()
		{
			IsManagerPropertyChanged = true;
		}

		/// <summary>
		/// Returns the flag and clears it in one call; a second call returns false until the
		/// manager reports another change.
		/// </summary>
		protected bool GetPropertyChanged()
		{
			bool oldstate = IsManagerPropertyChanged;

			IsManagerPropertyChanged = false;

			return oldstate;
		}

    /// <summary>
    /// Create a new logging method.  this is normall called by LogManager and we dont
    /// want user code calling it
    /// </summary>
    /// <param name="methodName"></param>
    /// <returns></returns>
    internal static LoggingMethod GetLoggingMethodFromString(string methodName)
    {
			// The name must be resolvable by Type.GetType, so a type outside the calling assembly
			// or mscorlib needs its assembly-qualified name.
			Type classObject = Type.GetType(methodName);

			if (classObject == null)
			{
				throw new ArgumentException("Could not locate a class named " + methodName);
			}

			if (false == typeof(LoggingMethod).IsAssignableFrom(classObject))
			{
				throw new ArgumentException("Logging method Class " + methodName + " is not a legal subclass of LoggingMethod!");
			}

			// Looks up a public static parameterless GetInstance on the named class; the method,
			// not a constructor, builds the instance.
			MethodInfo loggingMethodGetInstanceMethod = classObject.GetMethod("GetInstance", new Type[0]);

			if (loggingMethodGetInstanceMethod == null)
			{
				throw new ArgumentException("Logging mechanism must have a public class called GetInstance that takes 0 arguments");
			}

			return (LoggingMethod) loggingMethodGetInstanceMethod.Invoke(classObject, new Object[0]);
		}

		internal virtual void LogString(Log log, string thread, string source, int loggingLevel, string logString)
		{
			lock (this)
			{
				// Only enqueues; the entry is formatted and written later on the writer thread,
				// stamped with the current time.
				m_LogWriter.LogString(log, DateTime.Now, thread, source, loggingLevel, logString);
			}
		}

		internal virtual void LogString(Log log, DateTime dateTime, string thread, string source, int loggingLevel, string logString)
		{
			lock (this)
			{
				m_LogWriter.LogString(log, dateTime, thread, source, loggingLevel, logString);
			}
		}

		internal virtual void LogLoggingLevelChange(Log log, int loggingLevel)
		{
			this.LogString(log, Thread.CurrentThread.Name, this.GetType().ToString(), Log.LOG_LEVEL_INFO, "Log " + log.Name + " is logging at level " + loggingLevel);
		}

		//Notification that the manager closed the log for us
		protected virtual void NotifyLogClosed(Log log)
		{
			// Written straight to the device on the calling thread, bypassing the queue.
			WriteLogEntry(new LogEntry(log, Thread.CurrentThread.Name, this.GetType().ToString(), Log.LOG_LEVEL_INFO, DateTime.Now, "Log " + log.Name + " closed"));
		}

		//notification that the log manager openeed a log for us
		protected virtual void NotifyLogOpened(Log log)
		{
			LogManager manager = LogManager.Instance;
			string applicationName = manager.GetBaseProperty(log, "applicationName");
			string applicationVersion = manager.GetBaseProperty(log, "applicationVersion");
			string instanceName = manager.GetBaseProperty(log, "instanceName");
			string instanceVersion = manager.GetBaseProperty(log, "instanceVersion");


			WriteLogEntry(new LogEntry(log, Thread.CurrentThread.Name, this.GetType().ToString(), Log.LOG_LEVEL_INFO,
				DateTime.Now, "Log " + log.Name + " opened for " + applicationName + " version " +
										 applicationVersion + ".  Instance name = " + instanceName + ", Instance version = " + instanceVersion));
			WriteLogEntry(new LogEntry(log, Thread.CurrentThread.Name, this.GetType().ToString(), Log.LOG_LEVEL_INFO,
				DateTime.Now, "Log " + log.Name + " is logging at level " + log.LoggingLevel));
		}

		//notification that this method opened a logging device
		protected virtual void NotifyDeviceOpened(Log log)
		{
			LogManager manager = LogManager.Instance;
			string applicationName = manager.GetBaseProperty(log, "applicationName");
			string applicationVersion = manager.GetBaseProperty(log, "applicationVersion");
			string instanceName = manager.GetBaseProperty(log, "instanceName");
			string instanceVersion = manager.GetBaseProperty(log, "instanceVersion");

			WriteLogEntry(new LogEntry(log, Thread.CurrentThread.Name, this.GetType().ToString(), Log.LOG_LEVEL_INFO,
				  DateTime.Now, "Logging device for " + log.Name + " opened for " + applicationName + " version " +
										 applicationVersion + ".  Instance name = " + instanceName + ", Instance version = " + instanceVersion));
		}

		//make sure we have a log writer set up for this logging method - its the logging method's job
		//to clean up after itself
		internal virtual void OpenForLog(Log log)
		{
			lock (this)
			{
				// One writer thread is shared by every log opened on this method and is created
				// lazily on the first open.
				if (m_LogWriter == null)
				{
					m_LogWriter = new LogWriter(this);
					m_LogWriter.Priority = ThreadPriority.Lowest;
					m_LogWriter.Start();
				}

				//sanity check - make sure the log manager never opens the same log twice
				if (false == m_Logs.Contains(log))
				{
					m_Logs.Add(log);
					NotifyLogOpened(log);
				}
			}
		}

		internal virtual void CloseForLog(Log log)
		{
			lock (this)
			{
				if (m_Logs.Contains(log))
				{
					m_Logs.Remove(log);

					// Only the last close stops the writer: Cancel wakes it, Join waits for it,
					// and Purge then writes whatever it left queued, in that order, before the
					// stream is closed.
					if (m_Logs.Count <= 0)
					{
						//flush the queue
						m_LogWriter.Cancel();
						m_LogWriter.Join();
						m_LogWriter.Purge();
						m_LogWriter = null;

						// Must come before CloseLoggingStream, because the closing message still
						// needs an open device.
						NotifyLogClosed(log);

						CloseLoggingStream();
					}
					else
					{
						NotifyLogClosed(log);
					}
				}
			}
		}

		//the subclass has to close streams, etc for this method
		protected abstract void CloseLoggingStream();

		//subclass have to close all connections, clean-up, etc for this method
		internal virtual void Shutdown()
		{
			//clean-up this logging method
			m_Logs.Clear();
			// After Shutdown, m_Logs is null, so any later OpenForLog or CloseForLog throws
			// NullReferenceException.
			m_Logs = null;

			// The writer is already gone when every log was closed or none was opened; otherwise it
			// is stopped and its queue written before the stream is closed, as in CloseForLog.
			if (null != m_LogWriter)
			{
				m_LogWriter.Cancel();
				m_LogWriter.Join();
				m_LogWriter.Purge();
				m_LogWriter = null;
			}

			CloseLoggingStream();
		}

		public override string ToString()
		{
			return Name;
		}

		protected virtual void WriteLogEntry(LogEntry entry)
		{
		  string source = entry.Source;

			DateTime nowTime = entry.LogDate;
			// The entry text goes inside CDATA, but attribute values are inserted as they are, so
			// a quote in source, log name or thread name breaks the XML line.
			string xmlLogEntry = "<LogMessage " +
				"time=\"" + nowTime.ToString(m_StandardDateFormat) + " " + nowTime.ToString(m_TimeFormat) + "\" "	+
				"source=\"" + source + "\" "	+ 
				"logname=\"" + entry.Log.Name + "\" " + 
				"thread=\"" + entry.ThreadName + "\" " +
				"severity=\"" + m_LogLevel[entry.LogLevel] + "\">" +
				"<![CDATA[" + entry.LogString + "]]>" + 
				"</LogMessage>";

			WriteToDevice(entry.Log, xmlLogEntry);

		}

		//subclass must format info correctly for it's device
		protected abstract void WriteToDevice(Log log, string xmlLogEntry);
		#region inner class LogEntry
		protected class LogEntry
		{
			public LogEntry(Log log, string thread, string source, int logLevel, DateTime logDate, string logString)
			{
				m_Source = source;
				m_Log = log;
				m_Thread = thread;
				m_LogLevel = logLevel;
				m_LogDate = logDate;
				m_LogString = logString;
			}

			public string Source { get { return m_Source; } }

			public Log Log { get { return m_Log; } }

			public string ThreadName { get { return m_Thread; } }

			public int LogLevel { get { return m_LogLevel; } }

			public string LogString { get { return m_LogString; } }

			public DateTime LogDate { get { return m_LogDate; } }
			
			protected string m_Source;
			protected Log m_Log;
			protected string m_Thread;
			protected int m_LogLevel;
			protected string m_LogString;
      protected string m_LogMessageIdentifier;
			protected DateTime m_LogDate;
		}
		#endregion inner class LogEntry

		#region inner class LogWriter
		/// <summary>
		/// Queue of entries drained by one background thread; the queue's SyncRoot guards both the
		/// queue and the wait and pulse signalling.
		/// </summary>
		protected class LogWriter
		{
			public LogWriter(LoggingMethod enclosingInstance)
			{
				m_LoggingMethodInstance = enclosingInstance;
				m_Queue = new Queue();
				m_Thread = new Thread(new ThreadStart(this.Run));
				m_Thread.IsBackground = true;
			}

			~LogWriter()
			{
				m_Cancelled = true;
				m_IsLogDisposed = true;
			}

			public void LogString(Log log, DateTime dateTime, string thread, string source, int loggingLevel, string logString)
			{
				AddEntry(new LogEntry(log, thread, source, loggingLevel, dateTime, logString));
			}

			private void AddEntry(LogEntry entry)
			{
			 lock ( m_Queue.SyncRoot )
			 {
				 m_Queue.Enqueue(entry);
				 // Wakes the writer if it is blocked in Run waiting for an empty queue to fill.
				 Monitor.Pulse(m_Queue.SyncRoot);
			 }
			}

			public virtual void Start()
			{
				m_Thread.Start();
			}

			public void Run()
			{
				try
				{

					while ( false == m_Cancelled )
					{
            LogEntry entry;

						// Count is read outside the lock, so an entry added just after this check
						// may pulse before the writer waits; it is checked again under the lock.
						if ( 0 == m_Queue.Count )
						{
							try
							{
                lock (m_Queue.SyncRoot)
                {
                  // Checked again under the lock so a Cancel or an entry that arrived before this
                  // point does not leave the thread waiting forever.
                  if (false == m_Cancelled && 0 == m_Queue.Count)
                  {
														Monitor.Wait(m_Queue.SyncRoot);
                  }
                }
							}
							catch ( Exception )
							{
							}
						}

						if ( false == m_Cancelled )
						{
							while ( m_Queue.Count > 0 )
							{
								entry = null;
							
								try
								{
									lock ( m_Queue.SyncRoot )
									{
										entry = ( LogEntry ) m_Queue.Dequeue();
									}
									// Written outside the lock so producers are not blocked during
									// file I/O.
									m_LoggingMethodInstance.WriteLogEntry(entry);
								}
								catch ( Exception e )
								{
									// A failed entry is reported to stderr and dropped, and the
									// loop moves on to the next one.
									try
									{
										lock (Console.Error)
										{
											if ( null != entry )
											{
												Console.Error.WriteLine("Exception while processing log queue entry: " + entry.LogString + ". Exception: " + e.ToString());
											}
											else
											{
												Console.Error.WriteLine("Exception while processing log queue in " + this.GetType().FullName + ": " + e.ToString());
											}
										}
									}
									catch ( Exception)
									{
									}
								}
							}
						}
					}
				}
				catch ( ThreadAbortException )
				{
				}
				catch ( Exception whoKnows )
				{
					try
					{
						lock (Console.Error)
						{
							Console.Error.WriteLine("Exception occurred in LogWriter.  Thread aborting.  Exception: " + whoKnows);
						}
					}
					catch ( Exception )
					{
					}
				}
			}

			public void Cancel()
			{
				m_Cancelled = true;

				// After finalization the queue may already be gone, so it is not touched.
				if ( false == m_IsLogDisposed )
				{
					lock ( m_Queue.SyncRoot )
					{
						Monitor.Pulse(m_Queue.SyncRoot);
					}
				}
			}

			public System.Threading.ThreadPriority Priority
			{
				get { return m_Thread.Priority; }
				set { m_Thread.Priority = value; }
			}

			public void Join()
			{
				if ( ! m_IsLogDisposed )
				{
					if ( m_Thread.IsAlive )
					{
						m_Thread.Join();
					}
				}
			}

			public void Purge()
			{
				if ( ! m_IsLogDisposed )
				{
					lock ( m_Queue.SyncRoot )
					{
						// Drains synchronously on the caller's thread; CloseForLog calls this only
						// after Join, so it does not race the writer.
						while ( m_Queue.Count > 0 )
						{
							m_LoggingMethodInstance.WriteLogEntry((LogEntry) m_Queue.Dequeue());
						}
					}
				}
			}

			public int Count { get { return m_Queue.Count; } }

			protected Queue m_Queue;
			protected bool m_Cancelled = false;
			private Thread m_Thread;
			private bool m_IsLogDisposed = false;

			private LoggingMethod m_LoggingMethodInstance;
		}
		#endregion inner class LogWriter
	}
}
