namespace TFTPUtil
{
	/// <summary>
	/// TFTP opcodes, as they stand in the second byte of a packet.
	/// </summary>
	public class GlobTFTPop
	{
		public const byte RRQ = 1;
		public const byte WRQ = 2;
		public const byte DATA = 3;
		public const byte ACK = 4;
		public const byte ERR = 5;
		public const byte OACK = 6;
	}
}
