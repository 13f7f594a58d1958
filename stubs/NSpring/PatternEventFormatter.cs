// Stand-in for NSpring.Logging.EventFormatters.PatternEventFormatter of the NSpring.Logging library,
// which no package registry serves.
using System;

namespace NSpring.Logging.EventFormatters
{
	/// <summary>
	/// Formats an event by filling {ts} (time stamp), {ln} (level name) and {msg} in a pattern.
	/// </summary>
	public class PatternEventFormatter
	{
		private readonly string Pattern;

		public PatternEventFormatter(string pattern)
		{
			Pattern = pattern;
		}

		public string Format(DateTime timestamp, Level level, string message)
		{
			return Pattern.Replace("{ts}", timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff"))
				.Replace("{ln}", level.ToString())
				.Replace("{msg}", message);
		}
	}
}
