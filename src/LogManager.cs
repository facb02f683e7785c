// @(#)LogManager.cs    2.0
/// <summary>
/// <p>
/// This class provides a simple framework for determining where log data
/// should be written.  Each instance of this class contains zero or more named
/// instances of the Log class, and maintains properties that are default
/// (ie. not specific to particular named logs) to the named logs.
/// </p>
///
/// @version  2.0
/// @since    2.0
/// </summary>

using System;
using System.Collections;
using System.Collections.Specialized;

namespace Pelrevan.Common.Logging {

	
	/// <summary>
	/// Holds named logs plus a flat property table; per-log values are stored under
	/// "logName.propertyName" keys next to the defaults, so one table serves both scopes.
	/// </summary>
	public class LogManager {
	
		protected  ArrayList m_Logs;
		
		protected NameValueCollection _baseProperties;
		
		protected static LogManager _singleton ;
		
		public const string PROPERTY_APPLICATION_NAME = "applicationName";
		
		public const string PROPERTY_APPLICATION_VERSION = "applicationVersion";
		
		public const string PROPERTY_INSTANCE_NAME = "instanceName";
		
		public const string PROPERTY_INSTANCE_VERSION = "instanceVersion";
		
		public const string PROPERTY_LOGGING_LEVEL = "loggingLevel";
		
		public const string PROPERTY_LOGGING_METHOD = "loggingMechanism";
		
		public const string DEFAULT_APPLICATION_NAME = "app";
		
		public const string DEFAULT_APPLICATION_VERSION = "";
		
		public const string DEFAULT_INSTANCE_NAME = "";
		
		public const string DEFAULT_INSTANCE_VERSION = "";
		
		/// <summary>
		/// Stored in the property table as text, so loggingLevel values are always parsed back with
		/// Int32.Parse by each log.
		/// </summary>
		public static readonly int DEFAULT_LOGGING_LEVEL = Log.LOG_LEVEL_WARNING;
		
		/// <summary>
		/// The mechanism property holds full type names separated by ';'; each log splits and trims
		/// this list when it resets.
		/// </summary>
		public static readonly string DEFAULT_LOGGING_MECHANISM = typeof(SharedFileLoggingMethod).FullName;
		
		public const string MONITOR_LOG_NAME = "MonitorLog";


		/// <summary>
		/// Protected so the shared instance comes from Instance, though subclasses can still
		/// construct their own.
		/// </summary>
		protected LogManager() {
			_baseProperties = new NameValueCollection();
			InitializeManager();
		}


		/// <summary> return the singleton instance, or one if It was not
		/// previously defined</summary>
		public static LogManager Instance
		{
			get
			{
				// Locked so two threads arriving first together build one manager.
				lock( typeof(LogManager) )
				{
					if( _singleton == null)
					{
						_singleton = new LogManager();
					}
				}

				return _singleton;
			}
		}
		/// <summary>
		/// Unlike Instance, this never creates the manager and returns null until Instance has been
		/// read once.
		/// </summary>
		public static LogManager Singleton
		{
			get
			{
				return _singleton;
			}
		}


		/// <summary>
		/// Initialize the log manager and create the default log.
		/// </summary>
		private void InitializeManager() {
			// Replacing the list drops every existing log; callers holding a Log keep an object
			// the manager no longer tracks.
			m_Logs = new ArrayList(10);
			// Only default keys are written here; per-log keys set earlier survive because the
			// table itself is not cleared.
			_baseProperties[PROPERTY_APPLICATION_NAME] = DEFAULT_APPLICATION_NAME;
			_baseProperties[PROPERTY_APPLICATION_VERSION] = DEFAULT_APPLICATION_VERSION;
			_baseProperties[PROPERTY_INSTANCE_NAME] = DEFAULT_INSTANCE_NAME;
			_baseProperties[PROPERTY_INSTANCE_VERSION] = DEFAULT_INSTANCE_VERSION;
			_baseProperties[PROPERTY_LOGGING_LEVEL] = DEFAULT_LOGGING_LEVEL.ToString();
			_baseProperties[PROPERTY_LOGGING_METHOD] = DEFAULT_LOGGING_MECHANISM;
		}


		/// <summary>
		/// Return a named log
		/// </summary>
		/// <param name="logName"></param>
		/// <returns>The log, created if it did not exist yet.</returns>
		public Log GetLog(string logName)
		{
			// Lookup and creation share one lock so two callers asking for the same new name get
			// one Log, not two.
			Log log = null;

			lock(this)
			{
				for(IEnumerator it = Elements(); it.MoveNext();)
				{
					Log temp = (Log) it.Current;

					// Names compare by ordinal case-sensitive equality, so "Main" and "main" are
					// separate logs.
					if( temp.Name.Equals(logName) )
					{
						log = temp;
						break;
					}
				}
			
				if( log == null )
				{
					// The Log constructor reads this manager's properties at once, so set defaults
					// before the first GetLog to avoid a reset later.
					log = new Log( logName, this );
					m_Logs.Add(log);
				}
			}

			return log;
		}


		/// <summary>
		/// Return the log manager logs in an IEnumerator.
		/// </summary>
		/// <returns> IEnumerator containing the entries in an array list.</returns>
		public IEnumerator Elements()
		{
			// The enumerator is taken under the lock but walked by the caller without it; adding a
			// log while walking makes MoveNext throw InvalidOperationException.
			IEnumerator enumerator;

			lock(this)
			{
				enumerator = m_Logs.GetEnumerator();
			}

			return enumerator;
		}
		
		
		//--------------------
		// Configuration methods

		/// <summary> Reset all logs, setting them to default states based on logging properties.
		/// Uses the logging properites table(s) to configure the logging system
		/// from basic settings.</summary>
		/// <remarks>
		/// It can be useful to reset all logs if any log properties change.  This will
		/// reset the configuration of the logging system, and get rid of logging methods.
		/// </remarks>
		public void ResetAllLogs()
		{
			lock(this)
			{
				// All methods are closed on every log before any log reopens its own, so a shared
				// method is never reopened by one log and then closed by another.
				for(IEnumerator it = Elements(); it.MoveNext();)
				{
					Log log = (Log) it.Current;
					log.RemoveAllLoggingMethods();
				}

				for(IEnumerator it = Elements(); it.MoveNext();)
				{
					Log log = (Log) it.Current;
					log.ResetProperties(this);
				}
			}
		}


		/// <summary> Shutdown all of the logs.
		/// </summary>
		public void Shutdown() {
			lock(this)
			{
				for(IEnumerator it = Elements(); it.MoveNext();)
				{
					Log log = (Log) it.Current;
					log.Shutdown();
				}
			}
		}
		/// <summary>
		/// Shutdown marks every log closed and InitializeManager then empties the list, so logs
		/// obtained before Reset stop writing and GetLog returns fresh ones afterwards.
		/// </summary>
		public static void Reset()
		{
			if( _singleton != null )
			{
				lock( _singleton )
				{
					_singleton.Shutdown();
					_singleton.InitializeManager();
				}
			}
		}
		
		
#region Base Properties
		
		/// <summary>
		/// Gets the value of the specified base property.
		/// </summary>
		/// <param name="name">name of the property to retrieve</param>
		/// <returns>a string value</returns>
		/// <remarks>
		/// <p>
		/// This will retrieve the value of the specific even
		/// if the log is newly opened.
		/// </p>
		/// </remarks>
		/// 
		public virtual string GetBaseProperty(string name)
		{
			return _baseProperties[name];
		}

		/// <summary>
		/// Return the value of the given property, set either
		/// in the default or in the specific context given.
		/// </summary>
		/// <param name="log">the log we are querying</param>
		/// <param name="name">name of the property to retrieve</param>
		/// <returns>a string value</returns>
		/// <remarks>
		/// <p>
		/// this is the same as calling GetBaseProperty(log, name, true)
		/// </p>
		/// </remarks>
		/// <seealso cref="GetBaseProperty(Log,string,bool)"/>
		/// 
		public virtual string GetBaseProperty(Log log, string name)
		{
			return GetBaseProperty(log, name, true);
		}

		/// <summary> 
		/// Return the value of the specified property value for
		/// the given log. 
		/// </summary>
		/// <param name="log">the log we are querying</param>
		/// <param name="name">name of the property to retrieve</param>
		/// <param name="allowNonSpecific">If false, only return values that
		/// are directly set for the given log.</param> 
		/// <returns> a string value</returns>
		/// <remarks>
		/// <p>
		/// If allowNonSpecific is false and the property is not 
		/// set directly for the given log this method will return 
		/// null.
		/// </p>
		/// </remarks>
		/// 
		public virtual string GetBaseProperty(Log log, string name, bool allowNonSpecific)
		{
			// The per-log key wins; for log "MyLog" and name "loggingLevel" the lookup is
			// "MyLog.loggingLevel", then "loggingLevel".
			string value = _baseProperties[log.Name + "." + name];
			if( value == null )
			{
				if( !allowNonSpecific )
				{
					return null;
				}
				value = _baseProperties[name];
			}
			return value;
		}
		
		/// <summary>
		/// This sets the properties used in initializing all logs.
		/// The names of the logs for which these properties will be
		/// active is of the format:
		/// <pre>
		/// logName.propertyName
		/// </pre>
		/// For example, <br/>
		/// <code>MyLog.loggingLevel</code>
		/// </summary>
		/// <param name="name">property name</param>
		/// <param name="properyValue">value for the property</param>
		///
		public virtual void SetBaseProperty(string name, string properyValue) 
		{
			// Every log re-reads its level after a default changes, even if it has its own
			// override, so each stays consistent with the table.
			lock(this)
			{
				_baseProperties[name] =  properyValue;

				for (int i = 0; i < m_Logs.Count; i++) 
				{
					((Log)m_Logs[i]).NotifyPropertyChanged(this);
				}
			}
		}

		
		/// <summary>
		/// This sets the properties used in initializing the given log.
		/// This will set properites for the given log that take precedence
		/// over the default properites.
		/// The names of the logs for which these properties will be
		/// active is of the format:
		/// <pre>
		/// logName.propertyName
		/// </pre>
		/// For example, <br/>
		/// <code>MyLog.loggingLevel</code>
		/// </summary>
		/// <param name="log">log which the properties will be set</param>
		/// <param name="name">property name</param>
		/// <param name="propertyValue">value for the property</param>
		///
		public virtual void SetBaseProperty(Log log, string name, string propertyValue)
		{
			lock(this)
			{
				_baseProperties[log.Name + "." + name] = propertyValue;
				log.NotifyPropertyChanged(this);
			}
		}

		/// <summary>
		/// This sets the properties used in initializing the given log.
		/// This will set properites for the given log that take precedence
		/// over the default properites.
		/// The names of the logs for which these properties will be
		/// active is of the format:
		/// <pre>
		/// logName.propertyName
		/// </pre>
		/// For example, <br/>
		/// <code>MyLog.loggingLevel</code>
		/// </summary>
		/// <param name="logName">the name of the log which the properties will be set</param>
		/// <param name="name">property name</param>
		/// <param name="propertyValue">value for the property</param>
		///
		public virtual void SetBaseProperty(string logName, string name, string propertyValue)
		{
			// Stores the key even if no log of that name exists yet, so a later GetLog picks it
			// up; only a matching existing log is notified.
			lock(this)
			{
				_baseProperties[logName + "." + name] = propertyValue;

				for (int i = 0; i < m_Logs.Count; i++) 
				{
					if (((Log)m_Logs[i]).Name.Equals(logName)) 
					{
						((Log)m_Logs[i]).NotifyPropertyChanged(this);
					}
				}
			}
		}

		/// <summary>
		/// returns an IEnumerator containing the names of properties that 
		/// have been set.  Names may or may not contain log names.
		/// </summary>
		public virtual IEnumerator BasePropertyNames()
		{
			return _baseProperties.Keys.GetEnumerator();
		}
		
		/// <summary>
		/// Returns true if the property has been set in the default or
		/// specific contexts
		/// </summary>
		public virtual bool HasBaseProperty(string name)
		{
			// Looks up the exact key only; a per-log value needs the full "logName.propertyName"
			// string here.
			return (_baseProperties[name] != null);
		}
		
#endregion

	}
}
