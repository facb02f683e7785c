namespace Pelrevan.Common.Logging {
	/// <summary>
	/// Every log asking for this type gets the one shared instance, which is why open and close
	/// calls are per log.
	/// </summary>
	public class SharedFileLoggingMethod: FileLoggingMethod {
		protected static SharedFileLoggingMethod _singleton;
		

		/// <summary>
		/// Built in the static constructor so all callers of GetInstance see the same object.
		/// </summary>
		static SharedFileLoggingMethod() 
		{
			_singleton = new SharedFileLoggingMethod();
		}
		

		/// <SUMMARY> Creates a LoggingMethod instance. </SUMMARY>
		public static LoggingMethod GetInstance()
		{
			return _singleton;
		}
		


		/// <SUMMARY> Returns whether or not this is a shared log. </SUMMARY>
		protected override bool SharedLog
		{
			get
			{
				return true;
			}
		}
		

	}
}
