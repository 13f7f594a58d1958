/*
 * Defines three delegate types for server, process and transfer events, and an event argument
 * carrying one text message that is set once at construction and read back through EventString.
 */
using System;
using NSpring.Logging;

namespace TFTPUtil
{
	#region Delegates

	public delegate void TFTPServerEventHandler (object sender, TFTPServerEventArgs e);
	public delegate void TFTPServerProcessEventHandler (object sender, TFTPServerProcessEventArgs e);
	public delegate void TFTPServerTransferEventHandler (object sender, TFTPServerTransferEventArgs e);
	#endregion

	public class TFTPServerEventArgs : EventArgs
	{
		string DisplayString;
		///<param name="EventString">String passed.</param>
		public TFTPServerEventArgs(string EventString):base()
		{
			DisplayString = EventString;
		}

		public string EventString
		{
			get{return DisplayString;}
		}
	}
}
