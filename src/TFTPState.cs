using System;
using System.Net;
using System.Text.RegularExpressions;
using System.IO;
using TFTPUtil;

namespace TFTPUtil
{
	/// <summary>
	/// TFTPState stores the states of both client and server.
	/// of TFTPClient and TFTPServerProcess respectivly.
	/// </summary>
	public class TFTPState
	{
		//private variables
		long StartTime = DateTime.Now.Ticks;
		public long Timestamp = DateTime.Now.Ticks;
		long StopTime;
		String RecvFilename;
		String LocalAddress;
		int LocalPort;
		String RemoteAddress;
		int RemotePort;
		int OrigOpcode;
		int ResendInterval = 1;
		int Timeout = 10;
		int RecvBlkSize = 512;
		string Mode = "octet";
		string Path = Directory.GetCurrentDirectory();
		FileStream FS;
		
		BinaryReader BR;
		BinaryWriter BW;
		public long FileLength = 0;
		byte[] LastBytes;
		public bool SentRecvLastBlock = false;


		public byte BlockIDByte1;
		public byte BlockIDByte2;

		FileMode FileWriteMode = FileMode.CreateNew;

		public bool TimeoutOption = false;
		public bool TransferSizeOption = false;
		public bool BlocksizeOption = false;
		public bool TimeoutOptionACK = false;
		public bool BlocksizeOptionACK = false;
		bool ClientMode;

		public TFTPTransferState TransferState;

		/// <summary>
		/// Constructor for the state object when sucessful transfer hit receiver. Sets TransferState.Opened to false.
		/// </summary>
		/// <param name="vLocalAddress">Local IP Address.</param>
		/// <param name="vLocalPort">Local Port.</param>
		/// <param name="vRemoteAddress">Remote IP Address.</param>
		/// <param name="vRemotePort">Remote Port.</param>
		/// <param name="vOpcode">Type of operation (read/write).</param>
		/// <param name="vFilename">Name of file to transfer.</param>
		/// <param name="vMode">Type of file transfer (binary/ascii).</param>
		public TFTPState(IPAddress vLocalAddress,int vLocalPort,IPAddress vRemoteAddress,int vRemotePort,int vOpcode,string vFilename,string vMode)
		{
			LocalAddress = vLocalAddress.ToString();
			LocalPort = vLocalPort;
			RemotePort = vRemotePort;
			RemoteAddress = vRemoteAddress.ToString();
			OrigOpcode = vOpcode;
			// Removes each "..\" sequence and any leading drive prefix up to ":\" so a requested
			// name cannot leave the transfer folder; LocalFilePath checks the result again.
			Regex Rx = new Regex(@"\.\.\\|.*:\\");
			RecvFilename = Rx.Replace(vFilename,"\\");
			Mode = vMode;
			TransferState = new TFTPTransferState(vOpcode,RemoteAddress,RemotePort,vFilename);
			TransferState.Opened = false;
		}


		/// <summary>
		/// Constructor for the state object when sucessful transfer hit receiver. Sets TransferState.Opened to false.
		/// </summary>
		/// <param name="vLocalAddress">Local IP Address.</param>
		/// <param name="vLocalPort">Local Port.</param>
		/// <param name="vRemoteAddress">Remote IP Address.</param>
		/// <param name="vRemotePort">Remote Port.</param>
		/// <param name="vOpcode">Type of operation (read/write).</param>
		/// <param name="vFilename">Name of file to transfer.</param>
		/// <param name="vMode">Type of file transfer (binary/ascii).</param>
		/// <param name="vPath">The folder to perform transfer to/from.</param>
		public TFTPState(IPAddress vLocalAddress,int vLocalPort,IPAddress vRemoteAddress,int vRemotePort,int vOpcode,string vFilename,string vMode,string vPath)
		{
			LocalAddress = vLocalAddress.ToString();
			LocalPort = vLocalPort;
			RemotePort = vRemotePort;
			RemoteAddress = vRemoteAddress.ToString();
			OrigOpcode = vOpcode;
			Regex Rx = new Regex(@"\.\.\\|.*:\\");
			RecvFilename = Rx.Replace(vFilename,"\\");
			Mode = vMode;
			if (Directory.Exists(vPath))
				Path = vPath;
			TransferState = new TFTPTransferState(vOpcode,RemoteAddress,RemotePort,vFilename);
			TransferState.Opened = false;
		}
		

		/// <summary>
		/// Constructor for the state object used by TFTPServerProcess.
		/// </summary>
		/// <param name="vLocalAddress">Local IP Address.</param>
		/// <param name="vLocalPort">Local Port.</param>
		/// <param name="vRemoteAddress">Remote IP Address.</param>
		/// <param name="vRemotePort">Remote Port.</param>
		/// <param name="vOpcode">Type of operation (read/write).</param>
		/// <param name="vFilename">Name of file to transfer.</param>
		/// <param name="vMode">Type of file transfer (binary/ascii).</param>
		/// <param name="vPath">The folder to perform transfer to/from.</param>
		/// <param name="vAllowOverwrite">Whether or not to overwrite a existing file when writing locally.</param>
		/// <param name="vResendTime">Timeout before resending lost packet.</param>
		/// <param name="vTimeout">Time before sender gives up trying to send.</param>
		/// <param name="vClientMode">Used in setting value of fields for clients/server differences.</param>
		/// <param name="vBlockSize">Send block size.</param>
		public TFTPState(IPAddress vLocalAddress,int vLocalPort,IPAddress vRemoteAddress,int vRemotePort,int vOpcode,string vFilename,string vMode,string vPath,bool vAllowOverwrite,int vResendTime,int vTimeout,bool vClientMode,int vBlockSize)
		{
			
			LocalAddress = vLocalAddress.ToString();
			LocalPort = vLocalPort;
			RemotePort = vRemotePort;
			RemoteAddress = vRemoteAddress.ToString();
			OrigOpcode = vOpcode;
			// This constructor also strips forward-slash "../" sequences, which the two shorter
			// constructors do not.
			Regex Rx = new Regex(@"\.\.\\|.*:\\|\.\./");
			RecvFilename = Rx.Replace(vFilename,"\\");
			Mode = vMode;
			if (Directory.Exists(vPath))
				Path = vPath;
			if (vAllowOverwrite)
				FileWriteMode = FileMode.Create;
			ResendIntervalSeconds = vResendTime;
			Timeout = vTimeout;
			ClientMode = vClientMode;
			// The block size is only recorded for clients; the getter still returns 512 until
			// BlocksizeOptionACK is set.
			if (ClientMode)
				BlockSize = vBlockSize;

			TransferState = new TFTPTransferState(vOpcode,RemoteAddress,RemotePort,vFilename);
		}
		
		/// <summary>
		/// Only drops the reference; open file handles are released by Close, not by this
		/// finalizer.
		/// </summary>
		~TFTPState()
		{
			TransferState = null;
		}
		
		/// <summary>
		/// Closes a file and releases file handles.
		/// </summary>
		public void Close()
		{
			// Readers and writers are closed before the underlying stream, then all three are
			// nulled so WriteData and GetData reopen the file on the next call.
			if (BR != null)
				BR.Close();
			if (BW != null)
				BW.Close();
			if (FS != null)
				FS.Close();

			BW = null;
			FS = null;
			BR = null;

			StopTime = DateTime.Now.Ticks;
			if (TransferState != null) 
			{
				TransferState.Closed = true;
				TransferState.Opened = false;
			}
		}


		/// <summary>
		/// Writes a block of data to a file, opens the file if needed.
		/// </summary>
		public void WriteData(byte[] DataBytes,byte RecvBlockIDByte1,byte RecvBlockIDByte2)
		{
			// Only the low byte is compared, so a repeated block with the same low byte is treated
			// as a duplicate: it is not written again but still refreshes Timestamp.
			if (RecvBlockIDByte2 != BlockIDByte2)
			{
				// The file is opened lazily on the first new block, so StartTime measures from the
				// first data rather than from the request.
				if (FS == null || BW == null)
				{
					FS = new FileStream(LocalFilePath(),FileWriteMode);
					BW = new BinaryWriter(FS);	
					StartTime = DateTime.Now.Ticks;
				}
				BW.Write(DataBytes);
				// When the transfer-size option is active FileLength already holds the announced
				// size, so it is not increased block by block.
				if (!TransferSizeOption)
					FileLength+=DataBytes.Length;
				TransferState.BytesTransfered+=DataBytes.Length;
				BlockIDByte2 = RecvBlockIDByte2;
				BlockIDByte1 = RecvBlockIDByte1;
				
			}
			Timestamp = DateTime.Now.Ticks;
		}

		/// <summary>
		/// Sends a block of data to another host, calculates when it's sent the final block based on entire file length.
		/// Opens the file when first called.
		/// </summary>
		/// <returns>byte[] containing sent data.</returns>
		/// <param name="RecvBlockIDByte1">This packet's first ID byte.</param>
		/// <param name="RecvBlockIDByte2">This packet's second ID byte.</param>
		public byte[] GetData(byte RecvBlockIDByte1,byte RecvBlockIDByte2)
		{
			byte[] ReturnBytes = new byte[]{};
			// A matching acknowledgement advances the block number; anything else resends
			// LastBytes unchanged.
			if (RecvBlockIDByte1 == BlockIDByte1 && RecvBlockIDByte2 == BlockIDByte2)
			{
				// The two bytes form a 16-bit counter: after 0x00FF comes 0x0100, e.g. byte1=0,
				// byte2=255 becomes byte1=1, byte2=0.
				if (BlockIDByte2 >= 255)
				{
					BlockIDByte1++;
					BlockIDByte2 = 0;
				}
				else
				{
					BlockIDByte2++;
				}

				if (FS == null && BR == null)
				{
					FS = new FileStream(LocalFilePath(),FileMode.Open,FileAccess.Read,FileShare.Read);
					FileLength = FS.Length;
					BR = new BinaryReader(FS);
					StartTime = DateTime.Now.Ticks;
					TransferState.FileLength = FileLength;
				}
				// If the file length is an exact multiple of the block size, the last block sent
				// is full, so an empty block is returned here to mark the end.
				if (BR.BaseStream.Position == FileLength)
				{
					SentRecvLastBlock = true;
					Close();
				}
				else if (BR.BaseStream.Position+BlockSize > FileLength)
				{
					int LastBlock = Convert.ToInt32(FileLength-Convert.ToInt32(BR.BaseStream.Position));
					ReturnBytes = BR.ReadBytes(LastBlock);
					TransferState.BytesTransfered+=LastBlock;
					SentRecvLastBlock = true;
					Close();
				}
				else
				{
				TransferState.BytesTransfered+=BlockSize;
				ReturnBytes = BR.ReadBytes(BlockSize);
				}
	
				// Every block sent, the final short or empty block too, is kept for resending.
				LastBytes = ReturnBytes;
			}
			else
			{
				ReturnBytes = LastBytes;
			}
			Timestamp = DateTime.Now.Ticks;

			return ReturnBytes;


		}
		
		/// <summary>
		/// Full local path of the transferred file; it must lie within the transfer folder.
		/// </summary>
		private string LocalFilePath()
		{
			// The trailing separator keeps a sibling folder with the same prefix, such as "files2"
			// next to "files", from passing the StartsWith test.
			string BaseFolder = System.IO.Path.GetFullPath(Path).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
			string FullName = System.IO.Path.GetFullPath(Path+System.IO.Path.DirectorySeparatorChar+RecvFilename);
			// Checked after GetFullPath resolves every ".." segment, so it also catches sequences
			// the regex did not remove.
			if (!FullName.StartsWith(BaseFolder, StringComparison.OrdinalIgnoreCase))
				throw new UnauthorizedAccessException("Access to the path '" + RecvFilename + "' is denied.");
			return FullName;
		}

		#region Accesors
		/// <summary>
		/// The IP Address of the remote host involved in this transfer.
		/// </summary>
		public string RemoteIPAddress
		{
			get{return RemoteAddress;}
		}

		/// <summary>
		/// The IP Address on the local host involved in this transfer.
		/// </summary>
		public string LocalIPAddress
		{
			get{return LocalAddress;}
		}

		/// <summary>
		/// The port of the local host involved in this transfer.
		/// </summary>
		public int LocalPortNumber
		{
			get{return LocalPort;}
		}

		/// <summary>
		/// The port of the remote host involved in this transfer.
		/// (Not applicable for TFTP Clients. Doesn't makes sense to have the server accept a reassignment of the port mid communication.)
		/// </summary>
		public int RemotePortNumber
		{
			get{return RemotePort;}
			set
			{ 
				// Only clients accept a new remote port; on a server the setter silently ignores
				// the value.
				if (ClientMode)
					RemotePort = value;
			}
		}

		/// <summary>
		/// The type of operation for this transfer (read, write, data, error, ack).
		/// </summary>
		public int OriginalOpcode
		{
			get{return OrigOpcode;}
		}

		/// <summary>
		/// Name of the file transferred in this transfer.
		/// </summary>
		public string Filename
		{
			get{return RecvFilename;}
		}

		/// <summary>
		/// Type of transfer as a string (read, write, data, error, ack).
		/// </summary>
		public string TransferType
		{
			get
			{
				string Datatype = "unknown";
				switch (OriginalOpcode)
				{
					case GlobTFTPop.RRQ: Datatype = "read";break;
					case GlobTFTPop.WRQ: Datatype = "write";break;
					case GlobTFTPop.DATA: Datatype = "data";break;
					case GlobTFTPop.ACK: Datatype = "ACK";break;
					case GlobTFTPop.ERR: Datatype = "error";break;
				}
				return Datatype;
			}
		}
		 
		/// <summary>
		/// Size (in bytes) of transferred file.
		/// </summary>
		public long Filesize
		{
			get
			{
				// Falls back to the file on disk when no length is known yet; this can throw if
				// the name resolves outside the transfer folder.
				if (FileLength > 0)
					return FileLength;
				else
				{
					FileInfo FI = new FileInfo(LocalFilePath());
					if (FI.Exists) return FI.Length;
					else return 0;
				}
			}
		}

		/// <summary>
		/// Start time of transfer in ticks.
		/// </summary>
		public long StartTransferTicks
		{
			get{return StartTime;}
		}
		
		/// <summary>
		/// Amount of time in ticks taken to complete transfer. If 0, transfer isnt complete yet.
		/// </summary>
		public long StopTransferTicks
		{
			get{return StopTime;}
		}
		
		/// <summary>
		/// ACK Timeout interval for retransmission of packet.
		/// </summary>
		public int ResendIntervalSeconds
		{
			// The configured interval only applies after the peer acknowledged the timeout option;
			// otherwise it is 1 second.
			get{if (ResendInterval > 0 && TimeoutOptionACK)return ResendInterval;else return 1;}
			// Values outside 1 to 255 are ignored and the previous value is kept.
			set{if (value >= 1 && value <= Byte.MaxValue)ResendInterval = value;}
		}


		/// <summary>
		/// Time to wait before giving up all together upon sending.
		/// </summary>
		public int TimeoutSeconds
		{
			get { return Timeout;}
			set{if (value >= 1 && value <= Byte.MaxValue)Timeout = value;}
		}
		
		/// <summary>
		/// Block Size of data to send at once during Data transfers.
		/// </summary>
		public int BlockSize
		{
			// Falls back to 512 unless the peer acknowledged the block size option and the stored
			// size is within 8 to 65464.
			get{ if (BlocksizeOptionACK && RecvBlkSize >= 8 && RecvBlkSize <= 65464) return RecvBlkSize; else return 512;}
			set{ if (value >= 8 && value <= 65464)RecvBlkSize = value;}
		}

		/// <summary>
		/// Whether or not an error occured during this transfer.
		/// </summary>
		public bool ErrorOccurred
		{
			// Both accessors go through TransferState and would throw if it were null.
			get{ return TransferState.ErrorOccurred;}
			set{TransferState.ErrorOccurred = value;}
		}

		/// <summary>
		/// Any error messages that may have been recived during this transfer.
		/// </summary>
		public string ErrorMsg
		{
			get{ return TransferState.ErrorMsg;}
			set{TransferState.ErrorMsg = value;}
		}

		#endregion

	}
}
