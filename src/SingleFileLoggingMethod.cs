namespace Pelrevan.Common.Logging
{
	/// <summary>
	/// FileLoggingMethod subclass that serializes log information the all logs to a "log" file.<br> 
	/// </summary>
	public class SingleFileLoggingMethod : FileLoggingMethod
	{
		// Meta class interface

		//Create a new instance of this method
		public static LoggingMethod GetInstance()
		{
			return new SingleFileLoggingMethod();
		}

		protected override bool SharedLog
		{
			get
			{
				// True makes every log handled by this method share one file named after the
				// global instance or application name.
				return true;
			}
		}

		//public default constructor, also used by the static GetInstance() method
		public SingleFileLoggingMethod()
		{
		}
	}
}
