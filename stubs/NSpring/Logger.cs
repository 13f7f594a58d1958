// Stand-in for NSpring.Logging.Logger of the NSpring.Logging library, which no package registry serves.
using System;
using NSpring.Logging.EventFormatters;

namespace NSpring.Logging
{
	/// <summary>
	/// Base of every logger: writes an event only while open and at or above Level. A logger that
	/// fails to write closes itself instead of throwing into its caller; it can be opened again.
	/// </summary>
	public abstract class Logger
	{
		private readonly object WriteLock = new object();
		private bool Opened;

		public Level Level = Level.Info;
		public PatternEventFormatter EventFormatter = new PatternEventFormatter("{ts} [{ln}] {msg}");

		public bool IsOpen
		{
			get { return Opened; }
		}

		public void Open()
		{
			lock (WriteLock)
			{
				if (!Opened)
				{
					OpenTarget();
					Opened = true;
				}
			}
		}

		public void Close()
		{
			lock (WriteLock)
			{
				if (Opened)
				{
					Opened = false;
					CloseTarget();
				}
			}
		}

		public void Log(Level level, string message)
		{
			lock (WriteLock)
			{
				if (!Opened || level < Level)
					return;
				try
				{
					Write(DateTime.Now, level, message);
				}
				catch (Exception)
				{
					Opened = false;
					try { CloseTarget(); } catch (Exception) { }
				}
			}
		}

		protected virtual void OpenTarget() { }

		protected virtual void CloseTarget() { }

		protected abstract void Write(DateTime timestamp, Level level, string message);
	}
}
