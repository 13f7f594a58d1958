using System;
using NSpring.Logging;

namespace TFTPUtil 
{
	/// <summary>
	/// Summary description for TFTPServerProcessEventArgs.
	/// </summary>	


	public class TFTPServerProcessEventArgs : EventArgs
	{
		/// <summary>
		/// Immutable once constructed; both values are only exposed through read-only properties.
		/// </summary>
		string DisplayString;
		Level EventDisplayLevel;
		///<param name="EventString">String passed.</param>
		///<param name="EventLevel">Type of message.</param>                   
		public TFTPServerProcessEventArgs(string EventString,NSpring.Logging.Level EventLevel):base()
		{
			DisplayString = EventString;
			EventDisplayLevel = EventLevel;
		}

		public string EventString
		{
			get{return DisplayString;}
		}

		public Level EventLevel
		{
			get{return EventDisplayLevel;}
		}
	}
}
