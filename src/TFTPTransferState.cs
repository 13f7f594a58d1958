using System;
using NSpring.Logging;

namespace TFTPUtil
{
	/// <summary>
	/// TFTPTransferState contains transfer information about a transfer.
	/// </summary>
	public class TFTPTransferState
	{
		/// <summary>
		/// Creates a TFTPTransferState object, using the specified transfer
		///  type, remote IP address and port, and name of the file being
		///  transferred.
		/// </summary>
		/// <param name="Opcode">Transfer type to log (1=Read,2=Write,3=Data,4=ACK,5=Error).</param>
		/// <param name="RemoteIPAddress">Remote IP Address of the host sending the transfer request.</param>
		/// <param name="Port">Port of the host sending the transfer request.</param>
		/// <param name="FileName">Name of the file being transferred.</param>
		public TFTPTransferState(int Opcode,String RemoteIPAddress,int Port,String FileName) 
		{ 
			this.Opcode = Opcode;
			RemoteAddress = RemoteIPAddress;
			this.Port = Port;
			this.FileName = FileName;
		}
			
		/// <summary>
		/// Transfer type (Read, Write, Data, Ack, Error).
		/// </summary>
		public int TransferType
		{
			get {return Opcode;}
		}

		/// <summary>
		/// IP Address of the remote host performing the transfer.
		/// </summary>
		public String RemoteIPAddress
		{
			get {return RemoteAddress;}
		}

		/// <summary>
		/// Port of the remote host performing the transfer.
		/// </summary>
		public int RemotePort
		{
			get {return Port;}
		}
		

		/// <summary>
		/// Name of the file being transferred.
		/// </summary>
		public String Filename
		{
			get {return FileName;}
		}
		

		//object variables
		private int Opcode;
		/// <summary>
		/// FileLength and BytesTransfered start at zero and are only raised by the owning TFTPState
		/// as blocks move, so comparing them gives progress.
		/// </summary>
		public long FileLength = 0;
		public long BytesTransfered = 0;
		/// <summary>
		/// Opened starts true, but the shorter TFTPState constructors set it to false; Close always
		/// leaves Opened false and Closed true.
		/// </summary>
		public bool Opened = true;
		public bool Closed = false;
		private String RemoteAddress;
		private int Port;
		private String FileName;
		//b/c we can return null for transfer state, this lets us differentiate
		//between just sucessfully opened, and a successful transfer
		public bool ErrorOccurred = false;
		/// <summary>
		/// Assigned once per object, so two transfers of the same file from the same host and port
		/// still get different identifiers.
		/// </summary>
		public readonly Guid ident = Guid.NewGuid();
		/// <summary>
		/// Empty rather than null, so readers can append to or print it without a null check.
		/// </summary>
		public String ErrorMsg = "";
		


	}
}
