/*
 * Runs a TFTPServerProcess's StartListener on a dedicated thread, started as soon as the container
 * is constructed.
 */
using NSpring.Logging;
using System.Threading;

namespace TFTPUtil
{
	internal class TFTPServerProcessContainer
	{
		public ThreadStart threadStart;
		public Thread thread;
		public TFTPServerProcess _process;
		public TFTPServerProcess process
		{
			get{return _process;}
			set{_process = value;}
		}

		public TFTPServerProcessContainer(TFTPServerProcess process)
		{
			this.process = process;
			threadStart = new ThreadStart(this.process.StartListener);
			thread = new Thread(threadStart);
			thread.Name = "TFTP Server Process Thread: " + this.process.ident.ToString();
			// As a background thread it does not keep the program running once foreground threads
			// end.
			thread.IsBackground = true;
			thread.Start();
		}

	}
}
