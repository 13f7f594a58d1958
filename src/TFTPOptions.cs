namespace TFTPUtil
{
	/// <summary>
	/// Names of the TFTP options, as they stand in a request or an OACK.
	/// </summary>
	public class TFTPOptions
	{
		public const string tsize = "tsize";
		public const string timeout = "timeout";
		public const string blksize = "blksize";
		public const string multicast = "multicast";
		public const string sbroadcast = "sbroadcast";
	}
}
