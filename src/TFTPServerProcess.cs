/*
 * Runs one TFTP transfer over a UDP socket. It either serves a single read or write session for a
 * remote peer or, after GetFile or PutFile, acts as the client side of one transfer. StartListener
 * binds the socket and blocks in StartReceive, which passes each datagram to ProcessDatagram. That
 * method dispatches on the opcode byte, creates or matches the single State object, parses and
 * answers options through FindOptions and SendOptions, and replies through the asynchronous Send.
 * CheckStates, run from a timer, resends the last ACK of incoming transfers, closes silent
 * sessions and stops the listener when the session ends or none arrives, with State shared under
 * CurrStatesLock.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Runtime.CompilerServices;

using NSpring.Logging;

namespace TFTPUtil
{
	/// <summary>
	/// Holds at most one TFTPState at a time, in State. CurrStatesLock guards it because the
	/// receive loop and the CheckStates caller both change it. C# lock is reentrant, so
	/// StopListener can take the lock while the same thread already holds it, as CheckStates and
	/// ProcessDatagram do.
	/// </summary>
	public class TFTPServerProcess
	{
		private const int MaxRecvSize = 65468;	// Max size of TFTP data = 65464 + 4 bytes TFTP header
		/// <summary>
		/// Block size given to new states unless a blksize option changes it. GetFile and PutFile
		/// send a blksize option only when the requested size differs from this value.
		/// </summary>
		private const int DefaultBlockSize = 512;
	
		// Member variables.
		public readonly Guid ident = Guid.NewGuid();
	
		/// <summary>
		/// Passed to each new TFTPState as its resend interval. A timeout option accepted in
		/// SendOptions replaces ResendIntervalSeconds on that state.
		/// </summary>
		private int ResendInterval = 1; 
		/// <summary>
		/// Used twice: it is passed to each new TFTPState, and CheckStates compares it with
		/// TimeoutCounter as the number of idle calls allowed before the listener stops.
		/// </summary>
		private int Timeout = 10;
		/// <summary>
		/// Gates both answering request options in SendOptions and reading an incoming OACK in
		/// ProcessDatagram.
		/// </summary>
		public bool AllowOptions = true;
		public bool AllowRRQ = true;
		public bool AllowWRQ = true;
		/// <summary>
		/// Forwarded to each new TFTPState through CreateNewState.
		/// </summary>
		public bool AllowWRQOverwrite = false;
		/// <summary>
		/// Used only in log text. StartListener overwrites it with the port the socket actually
		/// bound to.
		/// </summary>
		private int ListenerPort = 69;	//tftp default port
		/// <summary>
		/// When true, an RRQ or WRQ from the endpoint of the live session is answered with
		/// ErrorUnknown and that session is closed.
		/// </summary>
		public bool RRQWRQStateCheck = true;

	
		//path for files
		string FullPath = Directory.GetCurrentDirectory();
	
		// Each remote server should have its own TFTPState
		private TFTPState State;
		private readonly object CurrStatesLock = new object();	// Lock object.
		// Control variables.
		private Logger logger;	//optional logger
		private NSpring.Logging.Level EventLevel = NSpring.Logging.Level.Info;
		private NSpring.Logging.Level LogLevel = NSpring.Logging.Level.Info;

		/// <summary>
		/// Counts CheckStates calls made while no State exists. See CheckStates for when it stops
		/// the listener.
		/// </summary>
		private int TimeoutCounter = 0;

		private bool sentOACK = false;	//used to tell if we sent an OACK in response to a WRQ

		// Control flag member vars.
		private bool Loop;

	
		//endpoints
		private IPEndPoint myEndpoint;
		/// <summary>
		/// Created and bound only in StartListener. StopListener and the finalizer check it for
		/// null before use.
		/// </summary>
		private Socket mySocket;

		//client mode vars
		private	bool ClientMode = false;
		/// <summary>
		/// PutClientMode makes an incoming OACK start the upload. ClientMode also turns on the
		/// sender filter in StartReceive and the port-relaxed match in CheckForExistingTID.
		/// </summary>
		private bool PutClientMode = false;
		/// <summary>
		/// Host passed to GetFile or PutFile. StartReceive accepts datagrams only from this
		/// address, or from any address DNS returns for it when it is not an IP literal.
		/// </summary>
		private string ClientHost;

		//error messages
		public readonly byte[] Error1 = new byte[] { 0x00, 0x05, 0x00, 0x01, 70, 105, 108, 101, 32, 110, 111, 116, 32, 102, 111, 117, 110, 100, 46, 0 };
		/// <summary>
		/// Each ErrorN array is a complete reply packet that Send transmits unchanged.
		/// ProcessDatagram picks one per failure case, and ErrorUnknown goes out through
		/// SendUnknownError.
		/// </summary>
		public readonly byte[] Error2 = new byte[] { 0x00, 0x05, 0x00, 0x02, 65, 99, 99, 101, 115, 115, 32, 118, 105, 111, 108, 97, 116, 105, 111, 110, 46, 0 };
		public readonly byte[] Error3 = new byte[] { 0x00, 0x05, 0x00, 0x03, 68, 105, 115, 107, 32, 102, 117, 108, 108, 32, 111, 114, 32, 97, 108, 108, 111, 99, 97, 116, 105, 111, 110, 32, 101, 120, 99, 101, 101, 100, 101, 100, 46, 0 };
		public readonly byte[] Error4 = new byte[] { 0x00, 0x05, 0x00, 0x04, 73, 108, 108, 101, 103, 97, 108, 32, 84, 70, 84, 80, 32, 111, 112, 101, 114, 97, 116, 105, 111, 110, 46, 0 };
		public readonly byte[] Error5 = new byte[] { 0x00, 0x05, 0x00, 0x05, 85, 110, 107, 110, 111, 119, 110, 32, 116, 114, 97, 110, 115, 102, 101, 114, 32, 73, 68, 46, 0 };
		public readonly byte[] Error6 = new byte[] { 0x00, 0x05, 0x00, 0x06, 70, 105, 108, 101, 32, 97, 108, 114, 101, 97, 100, 121, 32, 101, 120, 105, 115, 116, 115, 46, 0 };
		public readonly byte[] Error7 = new byte[] { 0x00, 0x05, 0x00, 0x07, 78, 111, 32, 115, 117, 99, 104, 32, 117, 115, 101, 114, 46, 0 };
		public readonly byte[] Error8 = new byte[] { 0x00, 0x05, 0x00, 0x08, 84, 114, 97, 110, 115, 102, 101, 114, 32, 116, 101, 114, 109, 105, 110, 97, 116, 101, 100, 32, 100, 117, 101, 32, 116, 111, 32, 111, 112, 116, 105, 111, 110, 32, 110, 101, 116, 105, 97, 116, 105, 111, 110, 46, 0 };
		public readonly byte[] ErrorUnknown = new byte[] { 0x00, 0x05, 0x00, 0x00, 65, 110, 32, 117, 110, 107, 110, 107, 110, 111, 119, 110, 32, 101, 114, 114, 111, 114, 32, 111, 99, 99, 117, 114, 114, 101, 100, 46, 0 };

		// Event for sending debug/status messages.
		public event TFTPServerProcessEventHandler TFTPServerProcessEvent;
		/// <summary>
		/// When any handler is subscribed, the event gets the message and the logger is skipped.
		/// The logger is used only when no handler is attached and the logger is open. The sender
		/// argument passed to handlers is always null.
		/// </summary>
		private void OnTFTPServerEvent(TFTPServerProcessEventArgs e)
		{
			if(TFTPServerProcessEvent != null)
				TFTPServerProcessEvent(null, e);
			else
			{
				if(this.logger != null && this.logger.IsOpen)
				{
					this.logger.Log(e.EventLevel, e.EventString);
				}
			}
		}	


		//--------------------------------------------------------------------
		// Constructor.
		//--------------------------------------------------------------------
		public TFTPServerProcess()
		{

			// Takes the host's first DNS address with port 0, so Bind lets the system pick a free
			// port. Indexing [0] needs the lookup to return at least one address.
			IPHostEntry localhost = Dns.GetHostEntry(Dns.GetHostName());
			//use the first address returned
			myEndpoint = new IPEndPoint(localhost.AddressList[0],0);		//0 is a wild card
		}

		/// <summary>
		/// Chooses an address the same way as the parameterless constructor, except that srvaddr is
		/// used when it equals one of the host's addresses. Setting i to the array length ends the
		/// loop at the first match. The remaining arguments are only copied into fields.
		/// </summary>
		public TFTPServerProcess(string FilePath, NSpring.Logging.Level LoggingLevel, NSpring.Logging.Level DisplayLevel, bool AllowRRQ, bool AllowWRQ, bool AllowWRQOverwrite, bool AllowTFTPOptions, bool CheckReadWriteState, int ResendInterval, int TimeoutInterval, NSpring.Logging.Logger logger, IPAddress srvaddr)
		{
			IPHostEntry localhost = Dns.GetHostEntry(Dns.GetHostName());
			//find matching address
			myEndpoint = new IPEndPoint(localhost.AddressList[0],0);		//0 is a wild card
			for(int i=0; i<localhost.AddressList.Length; i++)
			{
				if(localhost.AddressList[i].Equals(srvaddr))
				{
					myEndpoint = new IPEndPoint(localhost.AddressList[i],0);
					i=localhost.AddressList.Length;
				}
			}
			FullPath = FilePath;
			LogLevel = LoggingLevel;
			EventLevel = DisplayLevel;
			AllowOptions = AllowTFTPOptions;
			this.AllowRRQ = AllowRRQ;
			this.AllowWRQ = AllowWRQ;
			this.AllowWRQOverwrite = AllowWRQOverwrite;
			this.RRQWRQStateCheck = CheckReadWriteState;
			this.ResendInterval = ResendInterval;
			this.Timeout = TimeoutInterval;
			this.logger = logger;
		}


		/// <summary>
		/// Can run more than once and from either thread. Clearing Loop makes StartReceive leave
		/// its loop, and shutting down the receive side makes a blocked ReceiveFrom fail so the
		/// loop sees the flag. An already disposed socket raises ObjectDisposedException, which is
		/// only logged. The state is then closed under the lock.
		/// </summary>
		public void StopListener()
		{
			this.AddMsg(NSpring.Logging.Level.Verbose, ident.ToString() + ": Process stopping Listening.");
			Loop = false;
			try
			{
				if(mySocket != null)
				{
					// Close the socket while we are receiving, so we won't receive anymore.
					mySocket.Shutdown(SocketShutdown.Receive);
				}

			}
			catch (System.ObjectDisposedException e)
			{

				// A new StackFrame describes the method it is created in, so reflMethod.Name is
				// the name of the method containing this catch.
				StackFrame stackFrame = new StackFrame();
				MethodBase reflMethod = stackFrame.GetMethod();
				this.AddMsg(NSpring.Logging.Level.Verbose,"Caught socket object disposed exception in " + reflMethod.Name);
				this.AddMsg(NSpring.Logging.Level.Debug, "Socket exception: " + e.Message + "\n" + e.StackTrace);		
			}
			catch (System.Net.Sockets.SocketException e)
			{
				this.AddMsg(NSpring.Logging.Level.Debug, "Socket exception: " + e.Message);
			}
			lock(CurrStatesLock)
			{
				if(State != null)
				{
					State.Close();
				}
			}
			this.AddMsg(NSpring.Logging.Level.Debug, ident.ToString() + ": TFTPServer Process Thread stopped listening on " + myEndpoint.Address.ToString() + ":" + ListenerPort);
		}

		/// <summary>
		/// Last-resort cleanup that closes the state and the socket if they are still set. Socket
		/// exceptions are logged or ignored, so none of them escape the finalizer.
		/// </summary>
		~TFTPServerProcess()
		{
			if(State != null)
			{
				State.Close();
				State = null;
			}
			if(mySocket != null)
			{
				try
				{
					mySocket.Shutdown(SocketShutdown.Both);
					mySocket.Close();
				}
				catch (System.ObjectDisposedException e)
				{
					StackFrame stackFrame = new StackFrame();
					MethodBase reflMethod = stackFrame.GetMethod();
					this.AddMsg(NSpring.Logging.Level.Verbose,"Caught socket object disposed exception in " + reflMethod.Name);
					this.AddMsg(NSpring.Logging.Level.Debug, "Socket exception: " + e.Message + "\n" + e.StackTrace);
		
				}
				catch (System.Net.Sockets.SocketException)
				{
					// Ignore
				}
				
			}	
		}


		/// <summary>
		/// Closes the socket at once, without a shutdown, and clears the field. mySocket must be
		/// non-null when this is called.
		/// </summary>
		public void MyClose()
		{
			mySocket.Close();
			mySocket = null;
		}

		/// <summary>
		/// Blocks the calling thread: after binding, it runs StartReceive, which returns only once
		/// Loop is false. A socket error while creating or binding is logged and leaves Loop false,
		/// so IsListening reports false.
		/// </summary>
		public void StartListener()
		{
			try
			{
				// Startup listener.
				this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Creating Socket");
				// The socket's address family follows the chosen local address, so an IPv6 address
				// gets an IPv6 UDP socket.
				this.mySocket = new Socket(myEndpoint.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

				this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Binding Socket");
				this.mySocket.Bind(myEndpoint);
				// myEndpoint keeps port 0. The port the socket really bound to is read back here
				// and kept in ListenerPort.
				ListenerPort = ((IPEndPoint)(this.mySocket.LocalEndPoint)).Port;
				Loop = true;

				this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Process starting to Listen");
				this.AddMsg(NSpring.Logging.Level.Debug, ident.ToString() + ": TFTPServer Process Thread listening for requests on IP address " + myEndpoint.Address.ToString() + " port " + myEndpoint.Port.ToString());

				this.StartReceive();
			}
			catch (System.Net.Sockets.SocketException e)
			{
				Loop = false;
				
				// AddressAlreadyInUse gets a readable Exception-level message; other socket errors
				// are logged only at Verbose and Debug.
				if(e.SocketErrorCode == SocketError.AddressAlreadyInUse)	//address already in use
				{
					this.AddMsg(NSpring.Logging.Level.Exception, "Unable to start listening on " + myEndpoint.Address.ToString() + " port " + myEndpoint.Port.ToString() + ". There maybe another service listening on that port.");

				}
				else
				{
					StackFrame stackFrame = new StackFrame();
					MethodBase reflMethod = stackFrame.GetMethod();
					this.AddMsg(NSpring.Logging.Level.Verbose, ident.ToString() + ": Handled " + reflMethod.Name + " socket exception: " + e.Message);
					this.AddMsg(NSpring.Logging.Level.Debug, ident.ToString() + ": Handled " + reflMethod.Name + " socket exception at: " + e.StackTrace);
					Loop = false;
				}
			}
			catch (ThreadInterruptedException)
			{
				// TFTPServer.CheckStates interrupts a process that stopped listening; its thread just ends
			}

		}

		//a timer calls this every x ms to check states				
		public void CheckStates()
		{
			// Runs on the timer's thread while StartReceive may be handling a packet, so all state
			// handling below sits under CurrStatesLock. With a state, it stops the listener once
			// the state is closed and closes the state after more than TimeoutSeconds of silence.
			// For incoming transfers it also resends the last ACK. Without a state, it counts idle
			// calls.
			this.AddMsg(NSpring.Logging.Level.Debug, ident.ToString() + ": " + DateTime.Now.ToString() + "Process CheckStates timer callback started.");
			
			lock(CurrStatesLock)
			{
				if(State != null)
				{
					if(State.TransferState.Closed)
					{
						this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": " + DateTime.Now.ToString() + " CheckStates timer calling stoplistener because the state is closed.");
						this.StopListener();
					}
					else
					{
						// Handle time stamp check.
						// If current time is greater then StateTimeStamp + StateTimeoutSeconds, 
						// remove state and close thread.
						if(DateTime.Now.Ticks - State.Timestamp > 0)
						{

							// Counts elapsed whole seconds since the last matched packet, because
							// CheckForExistingTID refreshes Timestamp on each match. Example: a
							// 12.7-second gap gives 12, which closes a state whose TimeoutSeconds
							// is 10. A 10.9-second gap gives 10 and does not.
							if((DateTime.Now.Ticks - State.Timestamp)/TimeSpan.TicksPerSecond > State.TimeoutSeconds)
							{
								{
									this.AddMsg(NSpring.Logging.Level.Info, "Timeout for " + State.TransferType + " request of file " + State.Filename + " connection " + State.RemoteIPAddress + ":" + State.RemotePortNumber);
									this.AddMsg(NSpring.Logging.Level.Verbose,"Timeout was " + ((DateTime.Now.Ticks - State.Timestamp)/TimeSpan.TicksPerSecond) + " seconds");
									//send nothing because other end is probably gone
									State.ErrorOccurred = true;
									State.ErrorMsg = "Timeout occured for " + State.TransferType + " request of file " + State.Filename + " from " + State.RemoteIPAddress;
									State.Close();
								}
						
							}
							else
							{
								// Only states with OriginalOpcode WRQ are receiving DATA, so only
								// they resend. This includes client downloads from GetFile. The
								// resent ACK carries BlockIDByte1 and BlockIDByte2, which hold the
								// last block the DATA case wrote. With ResendIntervalSeconds 1,
								// the first resend happens once 2 whole seconds have passed.
								if((DateTime.Now.Ticks - State.Timestamp)/TimeSpan.TicksPerSecond > State.ResendIntervalSeconds && State.OriginalOpcode == GlobTFTPop.WRQ)
								{
									this.AddMsg(NSpring.Logging.Level.Info, "Resending ACK to " + State.RemoteIPAddress + ":" + State.RemotePortNumber);
									IPEndPoint TempEndPoint = new IPEndPoint(IPAddress.Parse(State.RemoteIPAddress), State.RemotePortNumber);
									Send(TempEndPoint, new byte[]{0, GlobTFTPop.ACK, State.BlockIDByte1, State.BlockIDByte2});
								}
								
							}
						}
					}
				}
				else
				{
					// Idle counting: with Timeout 10, the counter goes from 0 to 11 over eleven
					// calls, and the twelfth call without a state stops the listener.
					if(this.TimeoutCounter > this.Timeout)
					{
						this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Stopping listener because no active sessions for timeout peroid.");
						this.StopListener();
					}
					else
						TimeoutCounter++;
				}
			}
			this.AddMsg(NSpring.Logging.Level.Debug, ident.ToString() + ": Process CheckStates timer callback finished " + DateTime.Now.ToString());
		
		}
		/// <summary>
		/// Runs on the thread that called StartListener until Loop is false. It handles one
		/// datagram at a time, so this loop never re-enters ProcessDatagram.
		/// </summary>
		private void StartReceive()
		{
			while(Loop)
			{
				bool receivedPacket = false;
				// A fresh buffer of MaxRecvSize bytes per datagram keeps the fixed header reads in
				// ProcessDatagram (bytes 1 to 3) inside the array, even for very short datagrams.
				byte[] ReceivedBytes = new byte[MaxRecvSize];
				EndPoint RemoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
				
				this.AddMsg(NSpring.Logging.Level.Verbose,"Waiting for datagram...");
				int NumBytesReceived = 0;
				try
				{
					// Blocks until a datagram arrives or the socket is shut down, and fills
					// RemoteEndPoint with the sender.
					NumBytesReceived = mySocket.ReceiveFrom(ReceivedBytes, ref RemoteEndPoint);
					receivedPacket = true;
				}
				catch(Exception e)
				{
					// Only socket errors other than Interrupted stop the listener. The error is
					// logged only while Loop is still true, so the failure caused by
					// StopListener's shutdown stays quiet. Any other exception type is dropped and
					// the loop waits again.
					if(e.GetType().FullName == "System.Net.Sockets.SocketException" && ((System.Net.Sockets.SocketException)e).ErrorCode != (int)SocketError.Interrupted) 	// Handle errors from socket sutdown.
					{
						if(Loop)
						{
							this.AddMsg(NSpring.Logging.Level.Info, "An error occurred while trying receive a packet");
							this.AddMsg(NSpring.Logging.Level.Verbose, "Handled receive packet exception: " + e.Message);
							this.AddMsg(NSpring.Logging.Level.Debug, "Handled receive packet exception at: " + e.StackTrace);
						}
						this.StopListener(); // Shutdown on exception, otherwise we end up in an infinite loop.
					}
				}
                
				if(receivedPacket && Loop)
				{
					IPEndPoint RemoteIPEndPoint = (IPEndPoint)RemoteEndPoint;
					this.AddMsg(NSpring.Logging.Level.Verbose,"Received datagram from " + RemoteIPEndPoint.Address.ToString() + ":" + RemoteIPEndPoint.Port);
					
					// Outside client mode every sender passes. In client mode only ClientHost
					// reaches ProcessDatagram, and other senders are dropped without a reply.
					bool IPCheckPassed = true;
					if(ClientMode)
					{
						this.AddMsg(NSpring.Logging.Level.Debug,"Entered ClientMode");
						IPCheckPassed = false;
						bool CouldParse = false;
						try
						{
							IPAddress TempHost = IPAddress.Parse(this.ClientHost);
							CouldParse =true;
							if(RemoteIPEndPoint.Address.Equals(TempHost))
							{
								IPCheckPassed = true;
							}
						}
						catch
						{
							this.AddMsg(NSpring.Logging.Level.Debug,"ClientHost \"" + ClientHost + "\" was not an IP address");
						}
						// Reached only when ClientHost is not an IP literal. It is resolved again
						// for every datagram, and any matching address passes.
						if(!CouldParse)
						{
							foreach(IPAddress ip in Dns.GetHostAddresses(this.ClientHost))
							{
								if(ip.Equals(RemoteIPEndPoint.Address))
								{
									IPCheckPassed = true;
								}
							}
						}
					}

					if( IPCheckPassed )
					{
						ProcessDatagram(ReceivedBytes, NumBytesReceived, RemoteIPEndPoint);
					}
                    
				}
			}
		}

		/// <summary>
		/// Dispatches on byte 1 alone and ignores byte 0. The buffer must hold at least four bytes,
		/// since DATA and ACK read bytes 2 and 3. The session match is computed once, under the
		/// lock, before the switch. RRQ and WRQ create the state, DATA and ACK need the match, and
		/// ERR and unknown opcodes end the session.
		/// </summary>
		public void ProcessDatagram(byte[] ReceivedBytes, int NumBytesReceived, IPEndPoint RemoteEndPoint)
		{
			int Opcode = ReceivedBytes[1];
			string EndPointString = RemoteEndPoint.Address.ToString() + ":" + RemoteEndPoint.Port;
			this.AddMsg(NSpring.Logging.Level.Verbose, ident.ToString() + ": Found Opcode " + Opcode + " from " + EndPointString);
			bool ExistingState = true;

			lock(CurrStatesLock)
			{		
				// On a match, CheckForExistingTID also refreshes State.Timestamp, which is what
				// keeps CheckStates from timing the session out.
				ExistingState = CheckForExistingTID(RemoteEndPoint);
			}
			switch(Opcode) 
			{
				case GlobTFTPop.RRQ:

					// Handle Get requests.
					if(AllowRRQ == false || NumBytesReceived > 516)	// 512 plus 4 for tftp header
					{
						// Disabled reads and request packets longer than 516 bytes get Error2, and
						// no state is created.
						this.Send(RemoteEndPoint, this.Error2);
						return; 
					}
            
					lock (CurrStatesLock)
					{
						this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Processing RRQ from " + EndPointString);

						
						// FoundOptions holds the zero-terminated strings after the opcode: [0] is
						// the filename, [1] the mode, then option name and value pairs.
						string[] FoundOptions = this.FindOptions(ReceivedBytes, NumBytesReceived);
						// With RRQWRQStateCheck set, a repeated request from the endpoint of the
						// live session counts as a conflict. The peer gets ErrorUnknown and the
						// session is closed.
						if(this.RRQWRQStateCheck == true && ExistingState == true)
						{ 
							this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending unknown error generated in RRQ because of TID check to " + EndPointString);
							this.SendUnknownError(RemoteEndPoint);
							State.Close();
						}
						else if(ExistingState == false && FoundOptions[0] != "" && !this.IsWithinBasePath(FoundOptions[0]))
						{
							// Filenames that resolve outside FullPath, for example through ..
							// segments or an absolute path elsewhere, are refused with Error2
							// before any state is made.
							this.AddMsg(NSpring.Logging.Level.Info, "Read request for file " + FoundOptions[0] + " outside of the served folder from " + EndPointString);
							this.Send(RemoteEndPoint, this.Error2);
						}
						else if(ExistingState == false && FoundOptions[0] != "")
						{
							// Only the octet and netascii modes are accepted, compared
							// case-sensitively. Any other mode falls to the unknown-error branch.
							if(FoundOptions.Length > 1 && (FoundOptions[1] == "octet" || FoundOptions[1] == "netascii"))
							{
								// The new state replaces whatever State held. SendOptions reads
								// and updates the State field rather than its ChkState argument,
								// so this assignment must come first.
								State = this.CreateNewState(RemoteEndPoint, Opcode, FoundOptions[0], FoundOptions[1], TFTPServerProcess.DefaultBlockSize);
								if(this.SendOptions(FoundOptions, State, RemoteEndPoint) == true)
								{
									byte[] FileData = new byte[0];
				
										
									//don't wait for and ack to send the options confirmation, send the first data packet
									try
									{
										//get all of the first block
										FileData = State.GetData(0, 0);
										// Bytes 0 and 2 stay zero from array creation and byte 3
										// is set to 1, so this packet is DATA block 1.
										byte[] outbuffer = new byte[FileData.Length+4];
										FileData.CopyTo(outbuffer, 4);
										outbuffer[1] = GlobTFTPop.DATA;
										outbuffer[3] = 0x01;
										this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending first data to " + EndPointString);
										this.Send(RemoteEndPoint, outbuffer);
								
									}
									catch (System.IO.IOException e)
									{
										State.ErrorOccurred = true;
                							
										// The message text decides whether the log names the
										// missing file or reports a generic read problem. Either
										// way the peer gets Error1 and the session closes.
										if(e.Message.ToLower().Contains("could not find"))
										{
											this.AddMsg(NSpring.Logging.Level.Info, e.Message + " requested by " + EndPointString);
											State.ErrorMsg = e.Message + " requested by " + EndPointString;
										}
										else
										{
											this.AddMsg(NSpring.Logging.Level.Info, "A problem occurred during a read request from " + EndPointString);
											State.ErrorMsg = "A problem occurred during a read request from " + EndPointString;
										}
										this.AddMsg(NSpring.Logging.Level.Verbose, "Handled RRQ file exception: " + e.Message);
										this.AddMsg(NSpring.Logging.Level.Debug, "Handled RRQ file exception: " + e.StackTrace);
										this.Send(RemoteEndPoint, this.Error1);
										State.Close();
									}
								}
								else
								{
									// SendOptions returns false only when option parsing threw,
									// for example on a non-numeric blksize value. The new state is
									// then marked failed and closed.
									this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending tftp error 8 generated in RRQ to " + EndPointString);
									this.Send(RemoteEndPoint, this.Error8);
									State.ErrorOccurred = true;
									State.ErrorMsg = "An error occured while processing TFTP options from " + EndPointString;
									State.Close();
								}
							}
							else
							{
								this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending unknown error generated in RRQ to " + EndPointString);
								// State can still be null here when no session was ever created,
								// hence the null-conditional updates. When it is set, they mark
								// whatever session State still refers to.
								State?.ErrorOccurred = true;
								State?.ErrorMsg = "An unknown error occured while processing a write request from " + EndPointString;
								this.SendUnknownError(RemoteEndPoint);
								State?.Close();
							}
						}
						else
						{
							// Reached when the filename is empty, or when the sender matched the
							// live session while RRQWRQStateCheck is off.
							this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending unknown error generated in RRQ to " + EndPointString);
							State?.ErrorOccurred = true;
							State?.ErrorMsg = "An unknown error occured while processing a write request from " + EndPointString;
							this.SendUnknownError(RemoteEndPoint);
							State?.Close();
						}
					}
					break;

				case GlobTFTPop.WRQ:

					// Handle Put requests.
					if(AllowWRQ == false || NumBytesReceived > 516)	// 512 plus 4 for tftp header
					{
						this.Send(RemoteEndPoint, this.Error2);
						return; 
					}
            
					lock (CurrStatesLock)
					{
						this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Processing WRQ from " + EndPointString);
					
						string[] FoundOptions = this.FindOptions(ReceivedBytes, NumBytesReceived);
						if(this.RRQWRQStateCheck == true && ExistingState == true)
						{ 
							this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending unknown error generated in WRQ to " + EndPointString);
							this.SendUnknownError(RemoteEndPoint);
							State.Close();
						}
						else if(ExistingState == false && FoundOptions[0] != "" && !this.IsWithinBasePath(FoundOptions[0]))
						{
							this.AddMsg(NSpring.Logging.Level.Info, "Write request for file " + FoundOptions[0] + " outside of the served folder from " + EndPointString);
							this.Send(RemoteEndPoint, this.Error2);
						}
						else if(ExistingState == false && FoundOptions[0] != "")
						{
							if(FoundOptions.Length > 1 && (FoundOptions[1] == "octet" || FoundOptions[1] == "netascii"))
							{
								// Same steps as the RRQ case, but no data is sent. The peer begins
								// sending DATA once it receives the OACK or the block-0 ACK.
								State = this.CreateNewState(RemoteEndPoint, Opcode, FoundOptions[0], FoundOptions[1], TFTPServerProcess.DefaultBlockSize);
								if(this.SendOptions(FoundOptions, State, RemoteEndPoint) == true)
								{
									// The plain ACK for block 0 is sent only when SendOptions did
									// not already answer with an OACK.
									if(sentOACK == false)
									{
										this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending ACK for WRQ to " + EndPointString);
										this.Send(RemoteEndPoint, new byte[]{0, GlobTFTPop.ACK, 0, 0});
									}
									
								}
								else
								{
									this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending tftp error 8 generated in RRQ to " + EndPointString);
									this.Send(RemoteEndPoint, this.Error8);
									State.ErrorOccurred = true;
									State.ErrorMsg = "An error occured while processing TFTP options from " + EndPointString;
									State.Close();
								}
							}
							else
							{
								this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending unknown error generated in WRQ to " + EndPointString);
								State?.ErrorOccurred = true;
								State?.ErrorMsg = "An unknown error occured while processing a write request from " + EndPointString;
								this.SendUnknownError(RemoteEndPoint);
							}
						}
						else
						{
							this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending unknown error generated in WRQ to " + EndPointString);
							State?.ErrorOccurred = true;
							State?.ErrorMsg = "An unknown error occured while processing a write request from " + EndPointString;
							this.SendUnknownError(RemoteEndPoint);
						}

					}
					break;
					
				case GlobTFTPop.DATA:

					this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Processing DATA for block " + ReceivedBytes[3] + " from " + EndPointString);
					if(ExistingState == true)
					{
						// The size limit follows the state's block size. With 512 a datagram may
						// be up to 516 bytes, and with an accepted blksize of 1024 up to 1028.
						// Larger datagrams are dropped without a reply.
						if(NumBytesReceived <= State.BlockSize+4)
						{
							try
							{
								// Arrival of block 1 shows the peer accepted the OACK, so any
								// offered blksize or timeout option is marked acknowledged.
								if(ReceivedBytes[2] == 0 && ReceivedBytes[3] ==1)
								{
									if(State.BlocksizeOption == true || State.TimeoutOption == true)
									{
										this.AddMsg(NSpring.Logging.Level.Debug,ident.ToString() + ": Got a data packet so options were accepted");
										lock (CurrStatesLock)
										{	
											if(State.BlocksizeOption == true)
												State.BlocksizeOptionACK = true;
											if(State.TimeoutOption == true)
												State.TimeoutOptionACK = true;
										}
									}
								}
								this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Starting to write DATA received form " + EndPointString);
							
								//have to do it this way to prevent deadlock
								byte[] TFTPData = new byte[NumBytesReceived-4];
								Array.ConstrainedCopy(ReceivedBytes,4,TFTPData,0,NumBytesReceived-4);
								lock (CurrStatesLock)
								{
									// The block number is stored only after WriteData succeeds, so
									// a resend from CheckStates repeats the ACK for the last block
									// actually written.
									State.WriteData(TFTPData, ReceivedBytes[2], ReceivedBytes[3]);
									State.BlockIDByte1 = ReceivedBytes[2];
									State.BlockIDByte2 = ReceivedBytes[3];
								}
								this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending ACK for DATA to " + EndPointString);

								// The ACK echoes the two block-number bytes of the DATA packet it
								// answers.
								this.Send(RemoteEndPoint, new byte[]{0,GlobTFTPop.ACK,ReceivedBytes[2],ReceivedBytes[3]});
								lock(CurrStatesLock)
								{
									// A payload shorter than the block size ends the transfer.
									// With 512-byte blocks, a 304-byte datagram carries 300 bytes
									// and closes the session. A file that is an exact multiple
									// ends with a 4-byte datagram whose payload is empty.
									if(NumBytesReceived-4 < State.BlockSize)
									{
										State.Close();
										// Whole seconds come from integer division; under one
										// second, the file size itself is logged as the rate.
										// Example: 1,000,000 bytes over 4 seconds logs 250000
										// bytes/sec.
										long RxSeconds = (State.StopTransferTicks-State.StartTransferTicks)/TimeSpan.TicksPerSecond;
										long RxBytesPerSecond;
										if(RxSeconds > 0)
											RxBytesPerSecond = State.Filesize/RxSeconds;
										else
											RxBytesPerSecond = State.Filesize;
										this.AddMsg(NSpring.Logging.Level.Info, "Successfully received file " + State.Filename + " (" + State.Filesize + " bytes) " + "from " + State.RemoteIPAddress + " in " + RxSeconds + " seconds (" + RxBytesPerSecond +  " bytes/sec).");
										this.StopListener();
									}
								}
							}
							catch (System.IO.IOException e)
							{
								this.AddMsg(NSpring.Logging.Level.Info, "A problem occurred while trying to write to the file from " + EndPointString);
								this.AddMsg(NSpring.Logging.Level.Verbose, "Handled DATA exception: " + e.Message);
								this.AddMsg(NSpring.Logging.Level.Debug, "Handled DATA exception: " + e.StackTrace);
								this.Send(RemoteEndPoint, this.Error1);
								lock(CurrStatesLock)
								{
									State.ErrorOccurred = true;
									State.ErrorMsg = "A problem occurred while trying to write to the file from " + EndPointString;
									State.Close();
								}
							}
						}
						else
						{
						   this.AddMsg(NSpring.Logging.Level.Info, EndPointString + " sent us more data than we expected, dropping packet.");
						   return;
						}

					}
					else
					{
						// DATA from an endpoint that matches no session gets Error5. The current
						// session, if any, is marked failed but left open.
						this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending ERR because we found no TID for " + EndPointString);
						lock(CurrStatesLock)
						{
							if(State != null)
							{
								State.ErrorOccurred = true;
								State.ErrorMsg = "Could not find an existing session for TFTP request";
							}
						}
						this.Send(RemoteEndPoint, this.Error5);
						return;
					}
					break;

				case GlobTFTPop.ACK:
					this.AddMsg(NSpring.Logging.Level.Verbose,"Processing ACK for block " + ReceivedBytes[3] + " from " + EndPointString);
					// ACKs are acted on only for the matching session while it has no error.
					// Otherwise the peer gets Error5, and a matching session is closed.
					if(ExistingState == true && !State.ErrorOccurred)
					{
						lock(CurrStatesLock)
						{
							// The transfer is finished only when the last block has gone out and
							// this ACK names that same block number. Earlier ACKs fall through and
							// trigger the next block.
							if(State.SentRecvLastBlock && ReceivedBytes[2] == State.BlockIDByte1 && ReceivedBytes[3] == State.BlockIDByte2)
							{
								long TxSeconds = (State.StopTransferTicks-State.StartTransferTicks)/TimeSpan.TicksPerSecond;
								long TxBytesPerSecond;
								if(TxSeconds > 0)
									TxBytesPerSecond = State.Filesize/TxSeconds;
								else
									TxBytesPerSecond = State.Filesize;
								this.AddMsg(NSpring.Logging.Level.Info, "Successfully sent file " + State.Filename + " (" + State.Filesize + " bytes) " + "to " + State.RemoteIPAddress + " in " + TxSeconds + " seconds (" + TxBytesPerSecond +  " bytes/sec).");
								this.AddMsg(NSpring.Logging.Level.Verbose, "Removing state for " + State.RemoteIPAddress + ":" + State.RemotePortNumber);
								State.Close();
								this.StopListener();
							}
							else
							{
								// An ACK naming block 0 means the peer accepted the OACK, so flags
								// for an offered blksize or timeout are marked acknowledged before
								// the next block goes out.
								if(ReceivedBytes[2] == 0 && ReceivedBytes[3] == 0 )
								{
									if(State.BlocksizeOption == true || State.TimeoutOption == true)
									{
										this.AddMsg(NSpring.Logging.Level.Debug,ident.ToString() + ": Got an ACK so options were accepted");
										if(State.BlocksizeOption == true)
											State.BlocksizeOptionACK = true;
										if(State.TimeoutOption == true)
											State.TimeoutOptionACK = true;
									}
								}
								this.SendNextDataDatagram(ReceivedBytes, RemoteEndPoint, EndPointString);
							}			
						}

					}
					else
					{
						this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending error generated in ACK to " + EndPointString);
						this.Send(RemoteEndPoint, this.Error5);//unknown transfer id if no state in table
						if(ExistingState == true)
						{
							lock (CurrStatesLock)
							{
								State.Close();
							}
						}
					}
					break;

				case GlobTFTPop.ERR:

					lock (CurrStatesLock)
					{
						State?.ErrorOccurred = true;
						// The message text starts at byte 4, after the opcode and error code, and
						// runs to the first zero byte or the end of the datagram.
						ArrayList ErrorBytes = new ArrayList(5);
						for (int index = 4;index<NumBytesReceived;index++)
						{
							if(ReceivedBytes[index]==0)
							{
								break;
							}
							ErrorBytes.Add(ReceivedBytes[index]);
							
						}
						string ResultString = System.Text.Encoding.ASCII.GetString( (byte[])ErrorBytes.ToArray(typeof(byte)));
						State?.ErrorMsg = "Received TFTP error message \"" + ResultString + "\" from " + EndPointString;
						this.AddMsg(NSpring.Logging.Level.Info, "Received TFTP error message \"" + ResultString + "\" from " + EndPointString);
						// Any ERR stops this process's listening, even one from an endpoint that
						// matches no session.
						this.StopListener();
						if(ExistingState == true)
						{
							State.Close();
						}
					}
					break;
				case GlobTFTPop.OACK:
				{
					//RFC2347

					string[] FoundOptions = this.FindOptions(ReceivedBytes, NumBytesReceived);
					// An OACK carries no filename, so FindOptions returns only name and value
					// pairs. The loop steps by two over the names and records an accepted tsize,
					// timeout or blksize on State. A failure while parsing is logged, and the
					// client-put continuation below still runs.
					if(this.AllowOptions == true && FoundOptions.Length > 0)
					{
						try
						{
							for(int counter = 0; counter<FoundOptions.Length; counter++, counter++)
							{
								switch(FoundOptions[counter].ToLower())
								{
									case TFTPOptions.multicast:
										break;
									case TFTPOptions.sbroadcast:
										break;
									case TFTPOptions.tsize:
										lock (CurrStatesLock)
										{
											State.TransferSizeOption = true;
											
										}
										break;
									case TFTPOptions.timeout:
										lock (CurrStatesLock)
										{
											State.TimeoutOptionACK = true;
											
										}
										break;
									case TFTPOptions.blksize:
										lock (CurrStatesLock)
										{
											State.BlocksizeOptionACK = true;
										}
										break;
									default:
										this.AddMsg(NSpring.Logging.Level.Debug, "Found unknown option: " + FoundOptions[counter]);
										break;
								}
							}
						}
						catch (System.Exception e)
						{
							this.AddMsg(NSpring.Logging.Level.Warning, "A problem occurred when parsing the received packet");
							this.AddMsg(NSpring.Logging.Level.Verbose, "Handled exception in oack : " + e.Message);
							this.AddMsg(NSpring.Logging.Level.Debug, "Handled oack exception: " + e.StackTrace);
						}
					}
					//client mode put request continue sending
					if(this.ClientMode == true && this.PutClientMode == true)
					{
						// Passing four zero bytes makes SendNextDataDatagram call GetData(0, 0),
						// the same as after an ACK for block 0, which starts the upload.
						this.SendNextDataDatagram(new byte[4], RemoteEndPoint, EndPointString);
					
					}
					break;
				}

				default:
					// Any other opcode gets Error4. The listener stops only when the sender
					// matched the session.
					this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending error4 generated in default case " + EndPointString);
					this.Send(RemoteEndPoint, this.Error4);
					if(ExistingState == true)
						this.StopListener();
					break;
			}
		}

		/// <summary>
		/// The caller passes the received ACK bytes: bytes 2 and 3 select the data through
		/// State.GetData. The outgoing block number is taken from State.BlockIDByte1 and
		/// BlockIDByte2 after that call. A read failure sends Error1, closes the state and stops
		/// the listener.
		/// </summary>
		private void SendNextDataDatagram(byte[] ReceivedBytes, IPEndPoint RemoteEndPoint, string EndPointString)
		{
			// get next sequential data, if error send error msg...
			// create datagram and send.
			try
			{
				byte[] FileData = State.GetData(ReceivedBytes[2], ReceivedBytes[3]);
				byte[] outbuffer = new byte[FileData.Length+4];
				FileData.CopyTo(outbuffer, 4);
				outbuffer[1] = GlobTFTPop.DATA;
				outbuffer[2] = State.BlockIDByte1;
				outbuffer[3] = State.BlockIDByte2;
				this.AddMsg(NSpring.Logging.Level.Verbose,ident.ToString() + ": Sending bytes to " + EndPointString);
				this.Send(RemoteEndPoint, outbuffer);

			}
			catch (System.IO.IOException e)
			{
				this.AddMsg(NSpring.Logging.Level.Info, "A problem occurred while trying to read the file and send to " + EndPointString );
				this.AddMsg(NSpring.Logging.Level.Info, e.Message);
				this.AddMsg(NSpring.Logging.Level.Verbose, "Handled ACK exception: " + e.Message);
				this.AddMsg(NSpring.Logging.Level.Debug, "Handled ACK exception: " + e.StackTrace);
				this.Send(RemoteEndPoint, this.Error1);
				State.Close();
				this.StopListener();
			}
		}
		/// <summary>
		/// BeginSendTo queues the datagram and SendCallback completes it later, so the caller gets
		/// no result. Exceptions thrown while queueing, including on a null or disposed socket, are
		/// logged and not rethrown.
		/// </summary>
		private void Send(IPEndPoint RemoteEndPoint, byte[] Data)
		{
			try
			{
				this.mySocket.BeginSendTo(Data, 0, Data.Length, System.Net.Sockets.SocketFlags.None, RemoteEndPoint, new AsyncCallback(SendCallback), mySocket);
            
			}
			catch (Exception e)
			{
				this.AddMsg(NSpring.Logging.Level.Info, "A problem occurred while trying to send a packet to " + RemoteEndPoint.Address.ToString() + ":" + RemoteEndPoint.Port);	
				this.AddMsg(NSpring.Logging.Level.Verbose, "Handled exception in send : " + e.Message);
				this.AddMsg(NSpring.Logging.Level.Debug, "Handled RRQ file exception: " + e.StackTrace);
			}
		}
    

		private void SendUnknownError(IPEndPoint RemoteEndPoint)
		{
			this.Send(RemoteEndPoint, this.ErrorUnknown);
		}

		/// <summary>
		/// Resolves both paths fully, so .. segments and rooted names are judged by where they end
		/// up. The added trailing separator keeps a base of /srv/tftp from matching /srv/tftpx/a.
		/// The comparison ignores case, and any path exception counts as outside. Example: base
		/// /srv/tftp with ../etc/x gives /srv/etc/x, which is refused.
		/// </summary>
		private bool IsWithinBasePath(string filename)
		{
			try
			{
				string basePath = Path.GetFullPath(string.IsNullOrEmpty(this.FullPath) ? "." : this.FullPath);
				string target = Path.GetFullPath(Path.Combine(basePath, filename));
				if(!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
					basePath += Path.DirectorySeparatorChar;
				return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
			}
			catch(Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Must run under CurrStatesLock, since a match writes Timestamp and, in client mode,
		/// RemotePortNumber. Outside client mode, the peer's address and port must both equal the
		/// stored ones. In both modes, myEndpoint's address and port must equal the state's local
		/// values.
		/// </summary>
		private bool CheckForExistingTID(IPEndPoint RemoteEndPoint)
		{
			bool found = false;
			if(State != null)
			{
				if(ClientMode == true && RemoteEndPoint.Address.ToString() == State.RemoteIPAddress 
					&& this.myEndpoint.Address.ToString() == State.LocalIPAddress && this.myEndpoint.Port == State.LocalPortNumber)
				{
					//for client-server transfers the IP and port will change after the packet is returned
					State.Timestamp = DateTime.Now.Ticks;
					found = true;
					State.RemotePortNumber = RemoteEndPoint.Port;
				}
				else if(RemoteEndPoint.Address.ToString() == State.RemoteIPAddress && RemoteEndPoint.Port == State.RemotePortNumber 
					&& this.myEndpoint.Address.ToString() == State.LocalIPAddress && this.myEndpoint.Port == State.LocalPortNumber)
				{

					State.Timestamp = DateTime.Now.Ticks;
					found = true;
				}
			} //end if state!=null
						
	
			return found;
		}

		/// <summary>
		/// Passes FullPath as the folder the state works in, along with this process's options.
		/// ResendInterval and Timeout here are the fields, not the same-named parameters of GetFile
		/// or PutFile.
		/// </summary>
		private TFTPState CreateNewState(IPEndPoint RemoteEndPoint, int CurrOpcode, string filename, string type, int BlockSize)
		{
			return new TFTPState(myEndpoint.Address, myEndpoint.Port, RemoteEndPoint.Address, RemoteEndPoint.Port, CurrOpcode, filename, type, this.FullPath, this.AllowWRQOverwrite, ResendInterval, Timeout, ClientMode, BlockSize);

		}

		/// <summary>
		/// Completes the send begun in Send. A socket closed in the meantime raises
		/// ObjectDisposedException, which is ignored.
		/// </summary>
		private void SendCallback(IAsyncResult result)
		{
			try
			{
				Socket sender = (Socket)result.AsyncState;
				sender.EndSendTo(result);
            
			}
			catch (ObjectDisposedException)
			{
			}
		}

		/// <summary>
		/// Splits everything after the two opcode bytes, up to NumReceivedBytes, at zero bytes into
		/// ASCII strings. Text after the last zero is dropped, and two adjacent zeros give an empty
		/// string. Example: a.txt\0octet\0blksize\01024\0 yields {a.txt, octet, blksize, 1024}.
		/// </summary>
		private string[] FindOptions (byte[] ReceivedBytes, int NumReceivedBytes)
		{
			ArrayList Options = new ArrayList(5);
			ArrayList CurrOption = new ArrayList(10);
			for (int index = 2;index<NumReceivedBytes;index++)
			{
				if(ReceivedBytes[index]==0)
				{
					Options.Add(System.Text.Encoding.ASCII.GetString( (byte[])CurrOption.ToArray(typeof(byte))));
					CurrOption.Clear();
				}
				else
				{
					CurrOption.Add(ReceivedBytes[index]);
				}
			}
			return (string[])Options.ToArray(typeof(string));
		}
		//return true on success or named options
		private bool SendOptions(string[] FoundOptions, TFTPState ChkState, IPEndPoint RemoteEndPoint)
		{
			// Options start at index 2, after the filename and mode, and are read as name and
			// value pairs. A non-numeric value makes Convert.ToInt32 throw, and a missing final
			// value throws on the index; both land in the catch and return false. Accepted options
			// are echoed into one OACK built in outbuffer. The method works on the State field,
			// which callers set just before.
			bool SuccessfullOptions = false;
			// With options disabled or no options present, the request proceeds as plain TFTP and
			// true is returned.
			if(this.AllowOptions == true && FoundOptions.Length > 2)
			{
				ArrayList outbuffer = new ArrayList(20);
				try
				{
					//first setup header
					outbuffer.Add(Convert.ToByte(0));
					outbuffer.Add(GlobTFTPop.OACK);
		
					//go through each option
					for(int counter = 2; counter<FoundOptions.Length; counter++, counter++)
					{
						switch(FoundOptions[counter].ToLower())
						{
							case TFTPOptions.tsize:
								this.AddMsg(NSpring.Logging.Level.Verbose, "Found tsize option");
								// For a server-side write, the client's announced size is stored
								// on the state first. The reply then echoes State.Filesize, and is
								// left out when that is zero or less.
								if(!this.ClientMode && State.TransferType == "write")
								{
									State.FileLength = Convert.ToInt32(FoundOptions[counter+1]);
								}
								if(State.Filesize <= 0)
									break;
								State.TransferSizeOption = true;
								outbuffer.Add(Convert.ToByte('t'));
								outbuffer.Add(Convert.ToByte('s'));
								outbuffer.Add(Convert.ToByte('i'));
								outbuffer.Add(Convert.ToByte('z'));
								outbuffer.Add(Convert.ToByte('e'));
								outbuffer.Add(Convert.ToByte(0));
								byte[] tempstring = System.Text.Encoding.ASCII.GetBytes(State.Filesize.ToString());
								foreach(byte temp in tempstring)
								{
									outbuffer.Add(temp);
								}
								outbuffer.Add(Convert.ToByte(0));
								this.AddMsg(NSpring.Logging.Level.Debug, "sending tsize = " + State.Filesize);
								this.AddMsg(NSpring.Logging.Level.Debug, "Setup tsize reponse");
								SuccessfullOptions = true;
								break;

							case TFTPOptions.timeout:
								this.AddMsg(NSpring.Logging.Level.Verbose, "Found timeout option");
								int reqtimeout = Convert.ToInt32(FoundOptions[counter+1]);
								this.AddMsg(NSpring.Logging.Level.Debug, "Timeout = " + reqtimeout);
								// Timeouts from 1 to 255 seconds replace the state's resend
								// interval. Out-of-range values are simply left out of the OACK,
								// and the request continues.
								if(reqtimeout < 1 || reqtimeout > 255)
									break;
								State.ResendIntervalSeconds = reqtimeout;
								State.TimeoutOption = true;
								State.TimeoutOptionACK = true;
								outbuffer.Add(Convert.ToByte('t'));
								outbuffer.Add(Convert.ToByte('i'));
								outbuffer.Add(Convert.ToByte('m'));
								outbuffer.Add(Convert.ToByte('e'));
								outbuffer.Add(Convert.ToByte('o'));
								outbuffer.Add(Convert.ToByte('u'));
								outbuffer.Add(Convert.ToByte('t'));
								outbuffer.Add(Convert.ToByte(0));
								byte[] timeoutstring = System.Text.Encoding.ASCII.GetBytes(reqtimeout.ToString());
								foreach(byte temp in timeoutstring)
								{
									outbuffer.Add(temp);
								}
								outbuffer.Add(Convert.ToByte(0));
								this.AddMsg(NSpring.Logging.Level.Debug, "Setup timeout reponse");
								SuccessfullOptions = true;
								break;

							case TFTPOptions.blksize:
								this.AddMsg(NSpring.Logging.Level.Verbose, "Found blksize option");
								int reqblksize = Convert.ToInt32(FoundOptions[counter+1]);
								this.AddMsg(NSpring.Logging.Level.Debug, "Blksize option = " + reqblksize);
								if(reqblksize < 8 || reqblksize > 65464)	//65464 + 4 = 65468 = 65535 (Max IP) - 20 (IP header) - 8 (UDP header) - 4 (TFTP header) -(OACK TFTP option header ~20)				
									break;
								State.BlocksizeOption = true;
								State.BlocksizeOptionACK = true;
								State.BlockSize = reqblksize;
								outbuffer.Add(Convert.ToByte('b'));
								outbuffer.Add(Convert.ToByte('l'));
								outbuffer.Add(Convert.ToByte('k'));
								outbuffer.Add(Convert.ToByte('s'));
								outbuffer.Add(Convert.ToByte('i'));
								outbuffer.Add(Convert.ToByte('z'));
								outbuffer.Add(Convert.ToByte('e'));
								outbuffer.Add(Convert.ToByte(0));
								byte[] blksizestring = System.Text.Encoding.ASCII.GetBytes(reqblksize.ToString());
								foreach(byte temp in blksizestring)
								{
									outbuffer.Add(temp);
								}
								outbuffer.Add(Convert.ToByte(0));
								this.AddMsg(NSpring.Logging.Level.Debug, "Setup blksize reponse");
								SuccessfullOptions = true;
								break;
							
							case TFTPOptions.multicast:
								this.AddMsg(NSpring.Logging.Level.Verbose, "Found multicast option");
								break;
							
							case TFTPOptions.sbroadcast:
								this.AddMsg(NSpring.Logging.Level.Verbose, "Found sbroadcast option");
								break;
							
							default:
								this.AddMsg(NSpring.Logging.Level.Debug, "Found unknown option: " + FoundOptions[counter]);
								break;

						}		

					}
					if(SuccessfullOptions == true)
					{
						this.AddMsg(NSpring.Logging.Level.Verbose, "Sending OACK to " + RemoteEndPoint.Address.ToString() + ":" + RemoteEndPoint.Port);
						this.Send(RemoteEndPoint, (byte[])outbuffer.ToArray(typeof(byte)));
						this.sentOACK = true;
					}
					else
						SuccessfullOptions = true;	// only options we do not support: go on as without options
				}
				catch (Exception e)
				{
					SuccessfullOptions = false;
					this.sentOACK = false;
					this.AddMsg(NSpring.Logging.Level.Warning, "A problem occurred when parsing the received packet");
					this.AddMsg(NSpring.Logging.Level.Verbose, "Handled exception in send : " + e.Message);
					this.AddMsg(NSpring.Logging.Level.Debug, "Handled RRQ file exception: " + e.StackTrace);
				}
			}
			else
			{
				SuccessfullOptions = true;
			}
			return SuccessfullOptions;
		}

		/// <summary>
		/// Starts a download as client: it builds the RRQ, creates the state and sends, but does
		/// not receive. Send uses mySocket, which only StartListener creates. So the listener must
		/// already be running, on its own thread since it blocks, and replies arrive through its
		/// loop.
		/// </summary>
		public void GetFile(string Host, int Port, string Filename, bool Filesize, int Timeout, int TransferSize)
		{
			this.ClientMode = true;
			this.ClientHost = Host;
			// Host must be an IP literal here because of IPAddress.Parse, even though StartReceive
			// can also resolve names.
			IPEndPoint RemoteEndPoint = new IPEndPoint(IPAddress.Parse(Host), Port);
			ArrayList Buffer = new ArrayList(20);
			Buffer.Add(Convert.ToByte(0));
			Buffer.Add(GlobTFTPop.RRQ);
			byte[] TempFilename = System.Text.Encoding.ASCII.GetBytes(Filename);
			foreach(byte b in TempFilename)
			{
				Buffer.Add(b);
			}
			Buffer.Add(Convert.ToByte(0));	//terminate filename with 0
			Buffer.Add(Convert.ToByte('o'));
			Buffer.Add(Convert.ToByte('c'));
			Buffer.Add(Convert.ToByte('t'));
			Buffer.Add(Convert.ToByte('e'));
			Buffer.Add(Convert.ToByte('t'));
			Buffer.Add(Convert.ToByte(0));
			if(Filesize == true)
			{
				
				Buffer.Add(Convert.ToByte('t'));
				Buffer.Add(Convert.ToByte('s'));
				Buffer.Add(Convert.ToByte('i'));
				Buffer.Add(Convert.ToByte('z'));
				Buffer.Add(Convert.ToByte('e'));
				Buffer.Add(Convert.ToByte(0));
				// A tsize value of 0 asks the server to report the file size in its OACK.
				Buffer.Add(Convert.ToByte('0'));
				Buffer.Add(Convert.ToByte(0));
			}
			// Options are added only when they differ from the defaults of 512 bytes and 1 second.
			// Example: Filesize true, TransferSize 1024, Timeout 1 gives the opcode bytes, name,
			// 0, octet, 0, tsize, 0, 0, 0, blksize, 0, 1024, 0.
			if(TransferSize != TFTPServerProcess.DefaultBlockSize)
			{
				
				Buffer.Add(Convert.ToByte('b'));
				Buffer.Add(Convert.ToByte('l'));
				Buffer.Add(Convert.ToByte('k'));
				Buffer.Add(Convert.ToByte('s'));
				Buffer.Add(Convert.ToByte('i'));
				Buffer.Add(Convert.ToByte('z'));
				Buffer.Add(Convert.ToByte('e'));
				Buffer.Add(Convert.ToByte(0));
				string ascSize = TransferSize.ToString();

				foreach(char c in ascSize)
				{
					Buffer.Add(Convert.ToByte(c));
				}
				Buffer.Add(Convert.ToByte(0));
			}
			if(Timeout != 1)
			{
			
				Buffer.Add(Convert.ToByte('t'));
				Buffer.Add(Convert.ToByte('i'));
				Buffer.Add(Convert.ToByte('m'));
				Buffer.Add(Convert.ToByte('e'));
				Buffer.Add(Convert.ToByte('o'));
				Buffer.Add(Convert.ToByte('u'));
				Buffer.Add(Convert.ToByte('t'));
				Buffer.Add(Convert.ToByte(0));
				string ascTimeout = Timeout.ToString();

				foreach(char c in ascTimeout)
				{
					Buffer.Add(Convert.ToByte(c));
				}
				Buffer.Add(Convert.ToByte(0));
			}
			this.AddMsg(NSpring.Logging.Level.Info, "Sending get request for file " + Filename + " to " + Host + ":" + Port);
			// The state uses the WRQ opcode because this side receives DATA and writes it, through
			// the DATA case and the ACK resend in CheckStates. It is created before sending so the
			// first reply can match it. The Timeout parameter only shapes the option sent.
			State = this.CreateNewState(RemoteEndPoint, GlobTFTPop.WRQ, Filename, "octet", TransferSize);
			this.Send(RemoteEndPoint, (byte[])Buffer.ToArray(typeof(byte)));
		}

		/// <summary>
		/// Starts an upload as client, only if the file exists; otherwise it only logs. The file's
		/// directory becomes FullPath, and only the base name goes to the server. Example: with
		/// separator /, the path /tmp/a.bin sets FullPath to /tmp and sends a.bin. A path without a
		/// separator keeps FullPath and sends the name unchanged.
		/// </summary>
		public void PutFile(string Host, int Port, string Filename, bool Filesize, int Timeout, int TransferSize)
		{
			string BaseName = Filename;
			FileInfo UploadFileInfo = new FileInfo(Filename);
			//only send files that exist
			if(UploadFileInfo.Exists)
			{	//ok find the base name and full path
				int StartOfBaseName = Filename.LastIndexOf(Path.DirectorySeparatorChar);
				if(StartOfBaseName >= 0)
				{
					this.FullPath = Filename.Substring(0, StartOfBaseName);
					BaseName = Filename.Substring(StartOfBaseName+1);
				}


				this.ClientMode = true;
				this.PutClientMode = true;
				this.ClientHost = Host;
				IPEndPoint RemoteEndPoint = new IPEndPoint(IPAddress.Parse(Host), Port);
				ArrayList Buffer = new ArrayList(20);
				Buffer.Add(Convert.ToByte(0));
				Buffer.Add(GlobTFTPop.WRQ);
				byte[] TempBaseName = System.Text.Encoding.ASCII.GetBytes(BaseName);
				foreach(byte b in TempBaseName)
				{
					Buffer.Add(b);
				}
				Buffer.Add(Convert.ToByte(0));	//terminate filename with 0
				Buffer.Add(Convert.ToByte('o'));
				Buffer.Add(Convert.ToByte('c'));
				Buffer.Add(Convert.ToByte('t'));
				Buffer.Add(Convert.ToByte('e'));
				Buffer.Add(Convert.ToByte('t'));
				Buffer.Add(Convert.ToByte(0));
				if(Filesize == true)
				{
				
					Buffer.Add(Convert.ToByte('t'));
					Buffer.Add(Convert.ToByte('s'));
					Buffer.Add(Convert.ToByte('i'));
					Buffer.Add(Convert.ToByte('z'));
					Buffer.Add(Convert.ToByte('e'));
					Buffer.Add(Convert.ToByte(0));
					// Here tsize carries the real local file length, unlike the 0 that GetFile
					// sends.
					string ascSize = UploadFileInfo.Length.ToString();

					foreach(char c in ascSize)
					{
						Buffer.Add(Convert.ToByte(c));
					}
					Buffer.Add(Convert.ToByte(0));
				}
				if(TransferSize != TFTPServerProcess.DefaultBlockSize)
				{
				
					Buffer.Add(Convert.ToByte('b'));
					Buffer.Add(Convert.ToByte('l'));
					Buffer.Add(Convert.ToByte('k'));
					Buffer.Add(Convert.ToByte('s'));
					Buffer.Add(Convert.ToByte('i'));
					Buffer.Add(Convert.ToByte('z'));
					Buffer.Add(Convert.ToByte('e'));
					Buffer.Add(Convert.ToByte(0));
					string ascSize = TransferSize.ToString();

					foreach(char c in ascSize)
					{
						Buffer.Add(Convert.ToByte(c));
					}
					Buffer.Add(Convert.ToByte(0));
				}
				if(Timeout != 1)
				{
			
					Buffer.Add(Convert.ToByte('t'));
					Buffer.Add(Convert.ToByte('i'));
					Buffer.Add(Convert.ToByte('m'));
					Buffer.Add(Convert.ToByte('e'));
					Buffer.Add(Convert.ToByte('o'));
					Buffer.Add(Convert.ToByte('u'));
					Buffer.Add(Convert.ToByte('t'));
					Buffer.Add(Convert.ToByte(0));
					string ascTimeout = Timeout.ToString();

					foreach(char c in ascTimeout)
					{
						Buffer.Add(Convert.ToByte(c));
					}
					Buffer.Add(Convert.ToByte(0));
				}
				UploadFileInfo = null;
				this.AddMsg(NSpring.Logging.Level.Info, "Sending put request for file " + BaseName + " to " + Host  );
				// The RRQ opcode fits because this side reads the file and sends DATA in reply to
				// ACKs. The upload begins when an OACK arrives, or when the server's ACK for block
				// 0 matches through the port-relaxed client check.
				State = this.CreateNewState(RemoteEndPoint, GlobTFTPop.RRQ, BaseName, "octet", TransferSize);
				this.Send(RemoteEndPoint, (byte[])Buffer.ToArray(typeof(byte)));
				return;
			}
			this.AddMsg(NSpring.Logging.Level.Info, "File " + Filename + " does not exist.");
		}
		/// <summary>
		/// Every message passes through here to the event or the logger. The level travels with the
		/// text, and no filtering happens in this class.
		/// </summary>
		private void AddMsg(NSpring.Logging.Level level, string text) 
		{
			this.OnTFTPServerEvent(	new TFTPServerProcessEventArgs(text, level));
		}		

		/// <summary>
		/// Mirrors Loop: true from a successful bind until StopListener runs or binding fails.
		/// </summary>
		public bool IsListening
		{
			get { return Loop; }
		}

		/// <summary>
		/// Returns the current state without taking CurrStatesLock. The next accepted RRQ or WRQ
		/// can replace the object.
		/// </summary>
		public TFTPState CurrState
		{
			get { return State;	}
		}
		

		/// <summary>
		/// Maps an access label to the three permission flags. Only Read and Overwrite enables
		/// overwriting, and an unrecognised label leaves every flag as it was.
		/// </summary>
		private void FileAccess(string access)
		{
			switch(access)
			{
				case "No Access":
					this.AllowRRQ = false;
					this.AllowWRQ = false;
					this.AllowWRQOverwrite = false;
					break;
				case "Read Only":
					this.AllowRRQ = true;
					this.AllowWRQ = false;
					this.AllowWRQOverwrite = false;
					break;
				case "Write":
					this.AllowRRQ = false;
					this.AllowWRQ = true;
					this.AllowWRQOverwrite = false;
					break;
				case "Read and Write":
					this.AllowRRQ = true;
					this.AllowWRQ = true;
					this.AllowWRQOverwrite = false;
					break;
				case "Read and Overwrite":
					this.AllowRRQ = true;
					this.AllowWRQ = true;
					this.AllowWRQOverwrite = true;
					break;
				default:
					break;
			}
		}
	}//end class
}//end namespace
