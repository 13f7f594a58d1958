// Stand-in for NSpring.Logging.Level of the NSpring.Logging library, which no package registry serves.
namespace NSpring.Logging
{
	/// <summary>
	/// Severity of a log event, from the least to the most severe, so levels compare with >=.
	/// </summary>
	public enum Level
	{
		Debug,
		Verbose,
		Config,
		Info,
		Warning,
		Exception
	}
}
