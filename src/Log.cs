// @(#)Log.cs    2.0
/// <summary>
/// <p>
/// The log class provides a high level interface for logging messages of
/// various verbosity levels.  Instances of the class are named, so it is
/// possible to have different logs for different tasks.  Each log instance is
/// configured with some number of logging method instances (instances of the
/// LoggingMethod class).  Other methods can be provided to provide various 
/// type of logging methods.  Each logging method is configured independently
/// from within the log class.  When each logging method is added, the log reads
/// various properties to configure the logging method so that it knows various
/// things, like whether it should prepend log entry lines with a time, and how
/// long flat file logs should remain open.
/// </p>
/// @version	2.0
/// @since	2.0
/// </summary>
/// <see cref="LoggingMethod">
/// <seealso cref="LoggingMethod">
using System;
using System.Threading;
using System.Collections;

namespace Pelrevan.Common.Logging {
	/// <summary>
	/// A level filter plus a list of output methods; messages at or above the current level go to
	/// every method in the list.
	/// </summary>
	public class Log 
	{
		protected string m_LogName;
		protected int m_CurrentLoggingLevel;	
		protected ArrayList m_LoggingMethods;
		protected DateTime m_DateOpened;
		private bool m_IsLogClosed = false;
		// logging levels defs
		public const int LOG_LEVEL_DEACTIVATE = 7;
		public const int LOG_LEVEL_CRITICAL_ERROR = 6;
		public const int LOG_LEVEL_ERROR = 5;
		public const int LOG_LEVEL_WARNING = 4;
		public const int LOG_LEVEL_INFO = 3;
		public const int LOG_LEVEL_EQUIPMENT_MESSAGE = 2;
		public const int LOG_LEVEL_DETAIL = 1;
		public const int LOG_LEVEL_TRACE = 0;
		


		/// <summary> Constructs a log with a given name
		/// </summary>
		internal Log( string name ) 
		{
			m_LoggingMethods = new ArrayList(1);

			m_DateOpened = System.DateTime.Now;

			m_LogName = name;

			ResetProperties(LogManager.Instance);
		}

		/// <summary> Constructs a log with a given name and log properties</summary>
		internal Log( string name, LogManager manager ) 
		{
			m_LoggingMethods = new ArrayList(1);

			m_DateOpened = System.DateTime.Now;

			m_LogName = name;

			ResetProperties(manager);
		}


		/// <summary> 
		/// Signal to the log when a property managed changed.
		/// </summary>
		/// <remarks>
		/// We are getting the property values that we need from the log manager.
		/// </remarks>
		internal void NotifyPropertyChanged(LogManager manager) 
		{
			string s = manager.GetBaseProperty(this, LogManager.PROPERTY_LOGGING_LEVEL);
			// A missing or non-numeric level falls back to the default, as in ResetProperties.
			int level;
			LoggingLevel = Int32.TryParse(s, out level) ? level : LogManager.DEFAULT_LOGGING_LEVEL;

			for (int i = 0; i < m_LoggingMethods.Count; i ++) 
			{
				((LoggingMethod)m_LoggingMethods[i]).ManagerPropertyChanged();
			}
		}
		

		//------------------
		// property access
		public System.DateTime DateOpened { get { return m_DateOpened; } }

		/// <summary> The logging methods associated with this log.</summary>
		public System.Collections.ArrayList LoggingMethods { get { return m_LoggingMethods; } }

		/// <summary> The log's name</summary>
		public string Name { get { return m_LogName; } }

		/// <summary> Determine if the log is open or not.</summary>
		public bool Open { get { return m_CurrentLoggingLevel != LOG_LEVEL_DEACTIVATE; } }
		

		/// <value> Gets or sets the current logging level.
		/// <p>
		/// This controls which log items get logged.  All log entries of 
		/// <B>loggingLevel</B> or higher will be written to the logging methods.
		/// </p>
		/// </value>
		/// <exception cref="ArgumentException">Thrown if the log level is not LOG_LEVEL_DEACTIVATE, 
		/// LOG_LEVEL_CRITICAL_ERROR, LOG_LEVEL_ERROR, LOG_LEVEL_WARNING, LOG_LEVEL_INFO,
		/// LOG_LEVEL_EQUIPMENT_MESSAGE, LOG_LEVEL_DETAIL, or LOG_LEVEL_TRACE.</exception>
		///
		public int LoggingLevel
		{
			get
			{
				return m_CurrentLoggingLevel;
			}
			set
			{	
				lock(this)
				{
					if( value != m_CurrentLoggingLevel )
					{
	
						// Range is checked only when the value differs, so setting the current
						// level again never throws even if it were out of range.
						if (value > LOG_LEVEL_DEACTIVATE || value < LOG_LEVEL_TRACE) 
						{
							throw new System.ArgumentException("Logging level must be from " + LOG_LEVEL_TRACE + 
								" to " + LOG_LEVEL_DEACTIVATE);
						}

						LoggingMethod method = null;
						// we are changing from open to closed (or visa versa).
						if (value == LOG_LEVEL_DEACTIVATE) 
						{
							if (m_CurrentLoggingLevel != LOG_LEVEL_DEACTIVATE) 
							{
								for(IEnumerator it = m_LoggingMethods.GetEnumerator(); it.MoveNext();)
								{
									method = (LoggingMethod)it.Current;
									method.CloseForLog(this) ;
	
								}
							
							}
						
						} 

						else if (m_CurrentLoggingLevel == LOG_LEVEL_DEACTIVATE) 
						{
						
							for(IEnumerator it = m_LoggingMethods.GetEnumerator(); it.MoveNext();)
							{
								method = (LoggingMethod)it.Current;
								method.OpenForLog(this) ;
							}
							
							// change date opened to now
							m_DateOpened = System.DateTime.Now;
						}

						// Inform each logging method that the logging level has changed.
						if (value != LOG_LEVEL_DEACTIVATE && m_CurrentLoggingLevel != LOG_LEVEL_DEACTIVATE) 
						{
							for(IEnumerator it = m_LoggingMethods.GetEnumerator(); it.MoveNext();)
							{
								method = (LoggingMethod)it.Current;
								method.LogLoggingLevelChange(this, value);
							}
						}
						
						// Assigned last so the checks above compare against the previous level.
						m_CurrentLoggingLevel = value;
					}
				}
			}
		}


		/// <summary>
		/// Reset all properties for this log.
		/// </summary>
		internal void ResetProperties(LogManager manager) 
		{
			// for simplicity, we will remove all logging methods and then
			// reload them from the properites.  If logging speed from the 
			// logs is a concern, we should reevaluate this kind of behavior.
			
			string loggingLevelString = 
				manager.GetBaseProperty(this, LogManager.PROPERTY_LOGGING_LEVEL);
			try 
			{
				// Writes the field directly, bypassing the setter, so methods are not opened or
				// closed here; RemoveAllLoggingMethods and AddLoggingMethod below do that.
				m_CurrentLoggingLevel = Int32.Parse(loggingLevelString);
			} 

			catch( Exception ex )
			{
				try 
				{
					lock(System.Console.Error)
					{
						System.Console.Error.WriteLine("loggingLevel is missing or has an invalid value: "
							+ loggingLevelString);
					}
				} catch (Exception ex2 ) {}
				// Missing or non-numeric settings fall back to warning level rather than failing
				// log creation.
				m_CurrentLoggingLevel = LogManager.DEFAULT_LOGGING_LEVEL;
			}

			System.Console.Out.WriteLine("Initializing log named " + m_LogName +
				" at logging level " + m_CurrentLoggingLevel);

			RemoveAllLoggingMethods();

			string loggingMethodNames = 
				manager.GetBaseProperty(this, LogManager.PROPERTY_LOGGING_METHOD);

			// A value like "A; B" yields "A" and " B"; trimming makes the second match "B".
			string[] methodNames = loggingMethodNames.Split(new char[]{';'});

			for( int i = 0; i < methodNames.Length; i++ )
			{
				AddLoggingMethod( methodNames[i].Trim() );
			}
		}

		/// <summary>
		/// A method we can use to add a method by name.  I think we need to create the methods
		/// based on specifics like whether it is a file log, or a socket log.  This is really
		/// still in the speculative phase.
		/// We ignore add requests for logging methods that have already been added.  It might
		/// be nice to have a way to remove and add certain logging methods, but there may not
		/// be that much utility in it.
		/// </summary>
		/// <return>the logging method that was configured.</return>
		public LoggingMethod AddLoggingMethod( string loggingMechanismName )
		{
			lock(this)
			{
				LoggingMethod method = null;

				System.Console.Out.WriteLine("  Adding log method " + loggingMechanismName + " to log " + this.Name);

				// check to make sure this method doesn't exist.  If it does, we 
				// don't want to create it.  If we did, this method would be called
				// whenever a log property changes, and around initialization, and
				// we may end up with extra logging methods.
				if( this.GetLoggingMechanism( loggingMechanismName ) != null )
				{
					try 
					{
						lock(System.Console.Error)
						{
							System.Console.Error.WriteLine
								("Error: Tried to open an already open logging method: " + loggingMechanismName);
							System.Console.Error.WriteLine
								("Ignoring the call to re-open the logging method");
						}

					} catch( Exception ex ) {}

					return null;
				}

				try 
				{
					method = LoggingMethod.GetLoggingMethodFromString(loggingMechanismName);
				} 
				
				catch (Exception ex) 
				{
					try 
					{
						lock(System.Console.Error)
						{
							System.Console.Error.WriteLine("Exception caught: " + ex.Message);
							System.Console.Error.WriteLine("Unable to open logging method " +
								loggingMechanismName + " for log " + this.Name);
						}

					} catch( Exception e ) {}

					return null;

				}
				// Opened before being listed, so a throwing OpenForLog leaves the method out of
				// the list.
				method.OpenForLog(this);
				m_LoggingMethods.Add(method);
				return method;
			}
		}
		
		/// <summary>
		/// Implement the garbage collector finalize method here.
		/// It will be called when the this class is being freed.
		/// </summary>
		~Log() 
		{
			// Runs on the finalizer thread and only checks the level, so a shut-down log still
			// closes methods again unless it was deactivated.
			if (Open) 
			{
				RemoveAllLoggingMethods();
			}
		}



#region Logging Methods 


		/// <summary>
		/// Return the LoggingMethod instance associated with this class
		/// with the name loggingMechanismName.  It is nice to have
		/// access to the logging methods so that you can add properites
		/// to them when they are created.  This can be done at run time
		/// or when the log is initialized.
		/// </summary>
		/// <returns>null if that particular method does not exist.</returns>
		public LoggingMethod GetLoggingMechanism( string loggingMechanismName ) 
		{ 
			lock(this)
			{
				LoggingMethod logMethod = null;

				for(IEnumerator it = m_LoggingMethods.GetEnumerator(); it.MoveNext();)
				{
					logMethod = (LoggingMethod)it.Current; 
					if( logMethod.Name.Equals(loggingMechanismName) )
					{
						return logMethod;
					}
				}

				return null;
			}

		}

		/// <summary>
		/// The method called to perform the logging.  Each log
		/// entry is identified by a thread (who's log?), a source
		/// (what area does this log?), a string (the log text), 
		/// and dateTime (when the log occurred).
		/// This method is the funnel through which all log messages
		/// pass.
		/// </summary>
		public void LogString(string thread, string source, int loggingLevel, string logString, DateTime dateTime) 
		{
			lock(this)
			{
				// skip all this logic if the logging level is too low.
				if( !m_IsLogClosed && Open && loggingLevel >= m_CurrentLoggingLevel )
				{
					LoggingMethod method = null;
                
					for(IEnumerator it = m_LoggingMethods.GetEnumerator(); it.MoveNext();)
					{
						method = (LoggingMethod)it.Current;
						// One failing method is reported and skipped so the others still receive
						// the entry.
						try 
						{
							method.LogString(this, dateTime, thread, source, loggingLevel, logString);
						} 
						catch {
							try 
							{
								lock(System.Console.Error)
									System.Console.Error.WriteLine("Failed to write log entry to " + method.Name); 
							} catch (Exception ex) {}
						}
					}
                
				}
			}
		}

		/// <summary>
		/// Reduce the amount of redundant typing.
		/// </summary>
		/// This method is private
		private void LogString(string source, string logString, int loggingLevel)
		{
			// Null sources become empty strings so methods never receive null; the thread name may
			// still be null for unnamed threads.
			if( source == null) 
				LogString(Thread.CurrentThread.Name, "", loggingLevel, logString, System.DateTime.Now);
			else
				LogString(Thread.CurrentThread.Name, source, loggingLevel, logString, System.DateTime.Now);
		}
		
		
		/// <summary> Removes all logging methods.
		/// </summary>
		public void RemoveAllLoggingMethods()
		{
			lock(this)
			{
				LoggingMethod method = null;

				for(IEnumerator it = m_LoggingMethods.GetEnumerator(); it.MoveNext();)
				{
					method = (LoggingMethod)it.Current;
					method.CloseForLog(this);
				}
			
				m_LoggingMethods.RemoveRange(0,m_LoggingMethods.Count);
			}
		}
		


#endregion
		
		

#region Util 

		/// <summary>
		/// Log a message with a given log level.  This method will filter
		/// out any log messages above the loging level of this class.
		/// </summary>
		/// <param name="source">the thread that this log message was initiated by</param>
		/// <param name="message">the text of the log message</param>
		public void CriticalError( string source, string message )
		{ 
			LogString(source, message, LOG_LEVEL_CRITICAL_ERROR); 
		}

		/// <summary>
		/// Log a message with a given log level.  This method will filter
		/// out any log messages above the loging level of this class.
		/// </summary>
		/// <param name="source">the thread that this log message was initiated by</param>
		/// <param name="message">the text of the log message</param>
		public void Detail( string source, string message)
		{ 
			LogString(source, message, LOG_LEVEL_DETAIL); 
		}

		/// <summary>
		/// Log a message with a given log level.  This method will filter
		/// out any log messages above the loging level of this class.
		/// </summary>
		/// <param name="source">the thread that this log message was initiated by</param>
		/// <param name="message">the text of the log message</param>
		public void Error( string source, string message)
		{ 
			LogString( source, message, LOG_LEVEL_ERROR ); 
		}

		/// <summary>
		/// Log a message with a given log level.  This method will filter
		/// out any log messages above the loging level of this class.
		/// </summary>
		/// <param name="source">the thread that this log message was initiated by</param>
		/// <param name="message">the text of the log message</param>
		public void Info( string source, string message)
		{ 
			LogString( source, message, LOG_LEVEL_INFO );
		}

		/// <summary>
		/// Log a message with a given log level.  This method will filter
		/// out any log messages above the loging level of this class.
		/// </summary>
		/// <param name="source">the thread that this log message was initiated by</param>
		/// <param name="message">the text of the log message</param>
		public void EquipmentMessage( string source, string message, string messageID)
		{ 
			LogString( source, message, LOG_LEVEL_EQUIPMENT_MESSAGE);
		}
		
		/// <summary>
		/// Log a message with a given log level.  This method will filter
		/// out any log messages above the loging level of this class.
		/// </summary>
		/// <param name="source">the thread that this log message was initiated by</param>
		/// <param name="message">the text of the log message</param>
		public void Trace( string source, string message){ LogString( source, message, LOG_LEVEL_TRACE ); }

		
		/// <summary>
		/// Log a message with a given log level.  This method will filter
		/// out any log messages above the loging level of this class.
		/// </summary>
		/// <param name="source">the thread that this log message was initiated by</param>
		/// <param name="message">the text of the log message</param>
		public void Warning( string source, string message)
		{ 
			LogString( source, message, LOG_LEVEL_WARNING ); 
		}
		public void AlwaysLog( string source, string message)
		{ 
			// Level 7 passes any active log's filter; a log at 7 is closed, so it is still not
			// written.
			LogString( source, message, Log.LOG_LEVEL_DEACTIVATE ); 
		}
		#endregion
		/// <summary>
		/// Make sure all logging methods are closed.
		/// </summary>
		public void Shutdown()
		{
			// Once closed, LogString drops everything and later resets never reopen this flag.
			if( !m_IsLogClosed )
			{
				m_IsLogClosed = true;
				RemoveAllLoggingMethods();
			}
		}
		

	}
}
