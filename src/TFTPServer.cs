/*
 * Runs a UDP listener that receives TFTP requests and hands each read or write request to a new
 * TFTPServerProcess, which it keeps in CurrStates until that process stops listening.
 * StartListener opens the logger, binds the socket, starts a one-second timer that drives
 * CheckStates, and then blocks in StartReceive until StopListener clears Loop and closes the
 * socket. The listener, the timer and the client methods change CurrStates only while holding
 * CurrStatesLock. GetFile and PutFile reuse the same process type to act as a client, and switch
 * the receive loop to accept packets only from the chosen host. Messages go through AddMsg, which
 * raises TFTPServerEvent and writes to whichever NSpring logger LoggingMethod installed.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.Threading;
using System.Collections.Generic;
using NSpring.Logging;
using System.Runtime.CompilerServices;

namespace TFTPUtil
{
    public class TFTPServer
    {
        /// <summary>
        /// Raised by AddMsg with a null sender for each message at or above EventLevel; the
        /// transfer event below is raised once for each new process, carrying that process.
        /// </summary>
        public event TFTPServerEventHandler TFTPServerEvent;
        public event TFTPServerTransferEventHandler TFTPServerTransferEvent;
        public delegate void TFTPServerProcessHandler(object o, TFTPServerProcessEventArgs e);
        private struct ProcessStruct
        {
            public Thread thread;
            public TFTPServerProcess process;
            public ThreadStart threadStart;

            public ProcessStruct(ref Thread thread_, ref ThreadStart threadStart_, ref TFTPServerProcess process_)
            {
                thread = thread_;
                process = process_;
                threadStart = threadStart_;
            }
        }

        /// <summary>
        /// Starts as the assembly name, which is also the source name given to the default
        /// WindowsEventLogger. The LoggingMethod getter returns it as the second element, and the
        /// setter replaces it only after a new logger is open. The text file case compares against
        /// it so that it does not rebuild a logger for the same path.
        /// </summary>
        private string LoggingMethodOptions =
                            System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;

        /// <summary>
        /// Both values are in seconds and are passed to every new process. After construction they
        /// change only through ResendIntervalSeconds and TimeoutSeconds, which accept only 1 to
        /// 255.
        /// </summary>
        private int ResendInterval = 1;
        private int Timeout = 10;

        public bool AllowOptions = true; // Whether the server will accept TFTP options
        public bool AllowRRQ = true;     // Whether the server accepts Read Requests

        /// <summary>
        /// SetIPAddr copies this into myEndpoint, so a later change takes effect only through
        /// ListenerPortNumber, which runs SetIPAddr again.
        /// </summary>
        private int ListenerPort = 69;
        public bool AllowWRQ;          // Whether or not the server accepts Write Requests
        public bool AllowWRQOverwrite; // Whether or not the server accepts Write Requests that would results in overwriting an existing file

        public bool RRQWRQStateCheck = true; // Whether or not to check the state of outstanding RRQ/WRQ operations for stalled transfers

        private const int MaxRecvSize = 65468; // This  is the size of the largest possible UDP datagram of 65535 (let's just go 65468 :)

        /// <summary>
        /// One container per transfer. The capacity of 10 is only an initial size; the list grows
        /// as requests arrive.
        /// </summary>
        private List<TFTPServerProcessContainer> CurrStates = new List<TFTPServerProcessContainer>(10);

        /// <summary>
        /// Set true just before StartReceive runs, and false by StopListener or by a failed start.
        /// The receive loop checks it before each wait and again after each receive returns, so a
        /// datagram that arrives while the server stops is dropped.
        /// </summary>
        private bool Loop;
        /// <summary>
        /// Replaced whenever LoggingMethod is set. AddMsg writes to it only while it is open, so
        /// messages raised before StartListener opens it reach only TFTPServerEvent.
        /// </summary>
        private NSpring.Logging.Logger logger =
                            new NSpring.Logging.Loggers.WindowsEventLogger(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);

        /// <summary>
        /// Set only by the SetIPAddr overloads. Its address is also passed to each process as the
        /// local address.
        /// </summary>
        private IPEndPoint myEndpoint; // Stores the IP and port we listen on
        private Socket mySocket; // This is the socket that listen on

        /// <summary>
        /// Defaults to the working directory at construction time. The constructors and Path
        /// replace it only with a directory that exists.
        /// </summary>
        private string FullPath = Directory.GetCurrentDirectory();

        /// <summary>
        /// Guards CurrStates across the receive thread, the timer's thread-pool callbacks and
        /// callers of GetFile or PutFile.
        /// </summary>
        private readonly object CurrStatesLock = new object();

        /// <summary>
        /// Separate thresholds: AddMsg compares each message against EventLevel to decide whether
        /// to raise TFTPServerEvent, and against LogLevel to decide whether to write to the logger.
        /// </summary>
        private Level EventLevel = Level.Info;
        private Level LogLevel = Level.Info;

        /// <summary>
        /// Created by StartCheckTimer, first firing after 1000 ms and then every 1000 ms.
        /// StopListener and the finalizer dispose of it.
        /// </summary>
        private System.Threading.Timer CheckTimer;
        /// <summary>
        /// Once GetFile or PutFile sets these, StartReceive passes on only datagrams whose source
        /// matches ClientHost, taken as an IP literal or resolved through DNS.
        /// </summary>
        private bool ClientMode = false;
        private string ClientHost;

        /// <summary>
        /// Prebuilt error datagrams that Send transmits unchanged; the trailing comment on each
        /// names its message. ProcessDatagram sends Error4 for any opcode it does not handle.
        /// Because readonly fixes only the array reference, a caller can still change the bytes
        /// that later sends use.
        /// </summary>
        public readonly byte[] Error1 = {0, 5, 0, 1, 70, 105, 108, 101, 32, 110, 111, 116, 32, 102, 111, 117, 110, 100, 46, 0 }; // File not found.
        public readonly byte[] Error2 = { 0, 5, 0, 2, 65, 99, 99, 101, 115, 115, 32, 118, 105, 111, 108, 97, 116, 105, 111, 110, 46, 0 }; // Access violation.
        public readonly byte[] Error3 = { 0, 5, 0, 3, 68, 105, 115, 107, 32, 102, 117, 108, 108, 32, 111, 114, 32, 97, 108, 108, 111, 99, 97, 116, 105, 111, 110, 32, 101, 120, 99, 101, 101, 100, 101, 100, 46, 0 }; // Disk full or allocation exceeded.
        public readonly byte[] Error4 = { 0, 5, 0, 4, 73, 108, 108, 101, 103, 97, 108, 32, 84, 70, 84, 80, 32, 111, 112, 101, 114, 97, 116, 105, 111, 110, 46, 0 }; // Illegal TFTP operation.
        public readonly byte[] Error5 = { 0, 5, 0, 5, 85, 110, 107, 110, 111, 119, 110, 32, 116, 114, 97, 110, 115, 102, 101, 114, 32, 73, 68, 46, 0 }; // Unknown transfer ID.
        public readonly byte[] Error6 = {0, 5, 0, 6, 70, 105, 108, 101, 32, 97, 108, 114, 101, 97, 100, 121, 32, 101, 120, 105, 115, 116, 115, 46, 0 }; // File already exists.
        public readonly byte[] Error7 = {0, 5, 0, 7, 78, 111, 32, 115, 117, 99, 104, 32, 117, 115, 101, 114, 46, 0 }; // No such user.
        public readonly byte[] Error8 = {0, 5, 0, 8, 84, 114, 97, 110, 115, 102, 101, 114, 32, 116, 101, 114, 109, 105, 110, 97, 116, 101, 100, 32, 100, 117, 101, 32, 116, 111, 32, 111, 112, 116, 105, 111, 110, 32, 110, 101, 116, 105, 97, 116, 105, 111, 110, 46, 0 }; // Transfer terminated due to option negotiation.
        public readonly byte[] ErrorUnknown = {0, 5, 0, 0, 65, 110, 32, 117, 110, 107, 110, 107, 110, 111, 119, 110, 32, 101, 114, 114, 111, 114, 32, 111, 99, 99, 117, 114, 114, 101, 100, 46, 0};

        /// <summary>
        /// Filled by the BlockedIPs setter. Unparsable entries leave null slots at the end of the
        /// array, and those never match a source address.
        /// </summary>
        private IPAddress[] BadIPs;

        private Thread testthread;


        #region Constructors

        // No arguments constructor
        public TFTPServer()
        {
            // Field initialisers have already set port 69, the working directory and the default
            // event logger, so SetIPAddr here builds an endpoint on port 69.
            SetIPAddr(); // Sets the endpoint based on defaults

            AddMsg(Level.Verbose, myEndpoint.ToString());
        }

        /// <summary>
        /// A path that does not exist is ignored without any message, and the working directory
        /// stays in use.
        /// </summary>
        public TFTPServer(string FilePath)
        {
            if (Directory.Exists(FilePath))
            {
                FullPath = FilePath;
            }

            SetIPAddr(); // Sets the endpoint based on defaults or previous setting

            AddMsg(Level.Verbose, myEndpoint.ToString());
        }

        public TFTPServer(int UDP_Port)
        {
            // Must be stored before SetIPAddr, which reads ListenerPort when it builds the
            // endpoint.
            ListenerPort = UDP_Port;
            SetIPAddr(); // Sets the endpoint based on defaults or previous setting
        }

        public TFTPServer(IPAddress IPAddr)
        {
            // Uses the default port 69. SetIPAddr keeps IPAddr only if it matches a local address
            // or is IPAddress.Any.
            SetIPAddr(IPAddr);
        }

        public TFTPServer(int UDP_Port, IPAddress IPAddr)
        {
            // The port is stored first so the endpoint built for IPAddr carries it.
            ListenerPort = UDP_Port;

            SetIPAddr(IPAddr);
        }

        public TFTPServer(int UDP_Port, string FilePath)
        {
            ListenerPort = UDP_Port;

            // As in the path-only constructor, a missing directory keeps the working directory,
            // while the port is still applied.
            if (Directory.Exists(FilePath))
            {
                FullPath = FilePath;
            }

            SetIPAddr(); // Sets the endpoint based on defaults or previous setting

            AddMsg(Level.Verbose, myEndpoint.ToString());
        }

        public TFTPServer(int UDP_Port, IPAddress IPAddr, string FilePath)
        {
            // Port first, then path, then the endpoint for IPAddr, so the endpoint uses the given
            // port.
            ListenerPort = UDP_Port;

            if (Directory.Exists(FilePath))
            {
                FullPath = FilePath;
            }

            SetIPAddr(IPAddr);
        }

        // Constructor used by the GUI to construct a server based on user options
        // Constructor has arguments in the following order
        // ("UDP Port", "Path", "Logging Level", "Display Level", "File Access", "TFTP Options", "RRQ/WRQ State Check", "Resend Interval", "Timeout Interval", "Logging Method", "Blocked IPs")
        public TFTPServer(int UDP_Port, string FilePath, string LoggingLevel, string DisplayLevel, string FileAccess, bool AllowTFTPOptions, bool CheckReadWriteState, int ResendInterval, int TimeoutInterval, string[] LoggingMethodInfo, string IPs)
        {
            // With the server not yet listening, the property stores the port and already runs
            // SetIPAddr. The explicit call below repeats the host lookup with the same port.
            ListenerPortNumber = UDP_Port;

            SetIPAddr();

            // The Path setter ignores a directory that does not exist.
            Path = FilePath;

            // Sets LogLevel and the filter on the default logger. LogLevel survives the logger
            // replacement below because the LoggingMethod setter copies it onto the new logger.
            this.LoggingLevel = LoggingLevel;
            this.SendEventLevel = DisplayLevel;

            AllowOptions = AllowTFTPOptions;

            // An unrecognised access string changes no flags, which leaves the defaults: reads
            // allowed, writes refused.
            this.FileAccess(FileAccess);
            RRQWRQStateCheck = CheckReadWriteState;

            // Values outside 1 to 255 are ignored, keeping the defaults of 1 and 10.
            ResendIntervalSeconds = ResendInterval;
            TimeoutSeconds = TimeoutInterval;

            // Create logger and set related information
            logger = new NSpring.Logging.Loggers.WindowsEventLogger(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
            // Must run after LoggingLevel so the setter can copy LogLevel onto the logger it
            // installs. For an unknown type name, it reopens the logger created on the line above.
            LoggingMethod = LoggingMethodInfo;

            // IPs must not be null, because the setter calls Split on it. Entries that do not
            // parse are dropped.
            BlockedIPs = IPs;
        }

        // Constructor used by the GUI to construct a server based on user options
        // Constructor has arguments in the following order
        // ("UDP Port", "Path", "Logging Level", "Display Level", "File Access", "TFTP Options", "RRQ/WRQ State Check", "Resend Interval", "Timeout Interval", "Logging Method", "Blocked IPs", "IP Address")
        public TFTPServer(int UDP_Port, string FilePath, string LoggingLevel, string DisplayLevel, string FileAccess, bool AllowTFTPOptions, bool CheckReadWriteState, int ResendInterval, int TimeoutInterval, string[] LoggingMethodInfo, string IPs, IPAddress IPAddr)
        {
            // The property's setter already runs SetIPAddr with no argument; the call below then
            // replaces that endpoint with one for IPAddr on the same port.
            ListenerPortNumber = UDP_Port;

            SetIPAddr(IPAddr);

            // Same steps as the previous GUI constructor; only the endpoint selection differs.
            Path = FilePath;

            this.LoggingLevel = LoggingLevel;
            this.SendEventLevel = DisplayLevel;

            AllowOptions = AllowTFTPOptions;

            this.FileAccess(FileAccess);
            RRQWRQStateCheck = CheckReadWriteState;

            ResendIntervalSeconds = ResendInterval;
            TimeoutSeconds = TimeoutInterval;

            // Create logger and set related information
            logger = new NSpring.Logging.Loggers.WindowsEventLogger(System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
            LoggingMethod = LoggingMethodInfo;

            BlockedIPs = IPs;
        }

        /// <summary>
        /// Shuts down only the receive side and swallows errors from a closed or failed socket. It
        /// clears CurrStates without stopping the processes in it; StopListener is the path that
        /// stops them.
        /// </summary>
        ~TFTPServer()
        {
            if (CheckTimer != null)
            {
                CheckTimer.Dispose();
            }

            try
            {
                if (mySocket != null)
                {
                    mySocket.Shutdown(SocketShutdown.Receive);
                }
            }
            catch (ObjectDisposedException)
            {
                // Ignore
            }
            catch (SocketException)
            {
                // Ignore
            }
            
            CurrStates.Clear();

            if (logger != null)
                logger.Close();
        }
        #endregion

        // This function stops the listen loop gracefully
        public void StopListener()
        {
            AddMsg(Level.Verbose, "Stopping Listening...");
            // Clearing Loop first makes StartReceive treat the exception raised by closing the
            // socket under a blocked ReceiveFrom as expected. It logs nothing for it and leaves
            // the loop.
            Loop = false; // Stop looping
            
            // Stops further timer ticks. A CheckStates pass already running is serialised with the
            // cleanup below through CurrStatesLock.
            if (CheckTimer != null)
            {
                CheckTimer.Dispose();
            }

            
            try
            {
                if (mySocket != null)
                {
                    mySocket.Shutdown(SocketShutdown.Both);
                    mySocket.Close(); // Close the socket
                }
            }
            catch (ObjectDisposedException e)
            {
                AddMsg(Level.Verbose, "Caught socket object disposed exception");
                AddMsg(Level.Debug, "Socket exception: " + e.Message);
            }
            catch (SocketException e)
            {
                mySocket.Close(); // Shutdown of an unconnected socket throws on Linux; close it all the same
                AddMsg(Level.Debug, "Socket exception: " + e.Message);
            }

            // Each tracked process is stopped and closed before the list is emptied, so no
            // transfer keeps running after the listener stops.
            lock (CurrStatesLock)
            {               
               
                for (int j = 0; j < CurrStates.Count; j++)
                {
                    CurrStates[j].process.StopListener();
                    CurrStates[j].process.MyClose();
                }
                CurrStates.Clear();
            }

            AddMsg(Level.Info, "Stopped Listening");
            // Closed here and opened again by StartListener, so the same instance can be
            // restarted.
            logger.Close();
        }

        public void StartListener()
        {
            try
            {
                // Create logger and set related information

                try
                {
                    // An open failure is ignored so the server can still listen. AddMsg checks
                    // IsOpen and skips logging while the logger is closed.
                    logger.Open();
                }
                catch
                {
                    // we didn't start the logger right away so we can't stop it 
                }

                AddMsg(Level.Verbose, "Creating Socket");
                // The socket's address family follows the endpoint, so an IPv6 endpoint from
                // SetIPAddr(IPAddr) gets an IPv6 socket.
                mySocket = new Socket(myEndpoint.Address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);

                AddMsg(Level.Verbose, "Binding Socket");
                // Throws SocketException with AddressAlreadyInUse when another socket holds the
                // port, which the handler below reports.
                mySocket.Bind(myEndpoint);

                // Started before the receive loop so stalled transfers are checked even while
                // ReceiveFrom blocks.
                StartCheckTimer();

                Loop = true;

                AddMsg(Level.Verbose, "Starting to Listen");

                AddMsg(Level.Info, "Listening for requests on IP address " + myEndpoint.Address.ToString() +
                                   " port " + myEndpoint.Port.ToString());


                // Does not return until Loop is cleared, so the caller's thread is occupied for
                // the server's lifetime.
                this.StartReceive();
            }
            catch (SocketException e)
            {
                // Only SocketException is handled here; any other exception leaves StartListener
                // with Loop unchanged.
                Loop = false;
                mySocket?.Close();

                // A port already in use is reported at Exception level; other socket errors are
                // logged at Verbose and Debug levels only.
                if (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
                {
                    AddMsg(Level.Exception, "Unable to start listening on " + myEndpoint.Address.ToString() +
                                            " port " + myEndpoint.Port.ToString() +
                                            ". There maybe another service listening on that port.");
                }
                else
                {
                    AddMsg(Level.Verbose, "Handled StartListener socket exception: " + e.Message);
                    AddMsg(Level.Debug, "Handled StartListener socket exception at: " + e.StackTrace);
                    Loop = false;
                }
            }
        }

        private void StartCheckTimer()
        {
            // Disposing of the previous timer first leaves at most one timer from this method
            // firing CheckStates. GetFile and PutFile also call this so that client transfers are
            // checked when no listener is running.
            if (CheckTimer != null)
                CheckTimer.Dispose();
            CheckTimer = new System.Threading.Timer(new TimerCallback(CheckStates), null, 1000, 1000);
        }

        /// <summary>
        /// Runs on a thread-pool thread every second. Each listening process checks its own state,
        /// and entries that are null or no longer listening are closed, interrupted and removed.
        /// </summary>
        private void CheckStates(object state)
        {
            AddMsg(Level.Debug, DateTime.Now.ToString() + " Server CheckStates timer callback started...");
            
            lock (CurrStatesLock)
            {
                
           
                if (CurrStates.Count > 0) // if we still have a process
                {
                    // Indexes are collected first and removed afterwards, because removing inside
                    // the first loop would shift the entries still to be visited.
                    var indexesToRemove = new List<int>(CurrStates.Count);
                    // Go through each process and see if it's still listening
                    for (int i = 0; i < CurrStates.Count; i++)
                    {
                        // Check the state
                        // If the process is not listening make note of the index to remove it
                        if (CurrStates[i].process != null && CurrStates[i].process.IsListening)
                        {
                            CurrStates[i].process.CheckStates();
                        }
                        else
                        {
                            indexesToRemove.Add(i);
                        }
                    }

                    
                    // Removal runs from the highest index down. With indexes 1 and 3 in a list of
                    // five, removing 3 and then 1 is correct; removing 1 first would shift the old
                    // entry 3 to index 2, and RemoveAt(3) would drop the wrong entry.
                    for (int j = indexesToRemove.Count - 1; j >= 0; j--)
                    {
                        try
                        {
                            AddMsg(Level.Verbose, "Removing state at index " + indexesToRemove[j].ToString());
                            if (CurrStates[indexesToRemove[j]].process != null)
                            {
                                // The process is closed before its thread is interrupted, and the
                                // fields are cleared so the container holds no references once
                                // removed.
                                CurrStates[indexesToRemove[j]].process.MyClose();
                            }

                            if (CurrStates[indexesToRemove[j]].thread != null)
                            {
                                CurrStates[indexesToRemove[j]].thread.Interrupt();
                            }

                            CurrStates[indexesToRemove[j]].threadStart = null;
                            CurrStates[indexesToRemove[j]].process = null;
                            CurrStates[indexesToRemove[j]].thread = null;
                            CurrStates.RemoveAt(indexesToRemove[j]);

                            AddMsg(Level.Debug, "CheckStates Count after " + CurrStates.Count);
                        }
                        catch
                        {
                            // A failure on one entry is logged and the loop moves on to the next
                            // lower index. An entry that was not removed is tried again on the
                            // next tick if it is still not listening.
                            AddMsg(Level.Verbose, "An error occurred while trying to remove a state");
                        }
                    }
                }
            }

            AddMsg(Level.Debug, "...Server CheckStates timer callback finished " + DateTime.Now.ToString());
        }

        // This function starts receiving data
        private void StartReceive()
        {
            // A new buffer for each datagram means the array handed to ProcessDatagram is never
            // overwritten by a later receive.
            while (Loop)
            {
                // Separates a real datagram from the exception path, where numBytes stays 0 and
                // nothing is processed.
                bool recved = false;

                // Declare a byte array to receive incoming bytes in to
                byte[] receivedBytes = new byte[MaxRecvSize];

                // Create an EndPoint object to capture who the request came from.
                EndPoint remote = new IPEndPoint(IPAddress.Any, 0);

                AddMsg(Level.Verbose, "Waiting for datagram...");

                int numBytes = 0;
                try
                {
                    // Blocks until a datagram arrives or the socket is closed, and fills remote
                    // with the sender's address and port.
                    numBytes = mySocket.ReceiveFrom(receivedBytes, ref remote);
                    recved = true;
                }
                catch (Exception e)
                {
                    // After StopListener closes the socket, the resulting exception arrives with
                    // Loop false and is not logged.
                    if (Loop)
                    {
                        AddMsg(Level.Info, "An error occurred while trying receive a packet");
                        AddMsg(Level.Verbose, "Handled receive packet exception: " + e.Message);
                        AddMsg(Level.Debug, "Handled receive packet exception at: " + e.StackTrace);
                    }
                }



                if (recved && Loop)
                {
                    IPEndPoint remoteIPEndPoint = (IPEndPoint)remote;
                    AddMsg(Level.Verbose, "Received datagram from " + remoteIPEndPoint.Address.ToString() + ":" + remoteIPEndPoint.Port.ToString());
                    bool continueprocessing = true; // Assume that we should process the packet

                    // In client mode, a datagram is kept only if its source matches ClientHost;
                    // outside client mode, continueprocessing stays true.
                    if (ClientMode)
                    {
                        AddMsg(Level.Debug, "Entered ClientMode");
                        continueprocessing = false;
                        bool convertable = false;
                        IPAddress tempIP;

                        // ClientHost is tried as an IP literal first. On failure TryParse leaves
                        // tempIP null, and the DNS branch below handles it.
                        convertable = IPAddress.TryParse(ClientHost, out tempIP);
                        if (tempIP != null)
                        {
                            if (convertable && remoteIPEndPoint.Address.Equals(tempIP))
                            {
                                continueprocessing = true;
                            }
                        }

                        if (!convertable)
                        {
                            // The host name is resolved again for each datagram, and the datagram
                            // is accepted if any of the returned addresses equals the source.
                            IPAddress[] addresses = Dns.GetHostAddresses(ClientHost);

                            for (int i = 0; i < addresses.Length; i++)
                            {
                                if (remoteIPEndPoint.Address.Equals(addresses[i]))
                                {
                                    continueprocessing = true;
                                }
                            }
                        }

                    }

                    bool processblocked = false;
                    // check if the IP is blocked
                    if (BadIPs != null && BadIPs.Length > 0)
                    {
                        AddMsg(Level.Debug, "Checking to see if IP is in list of bad IPs");
                        // Every entry is compared without stopping at the first match. Null slots
                        // left by the BlockedIPs setter never match.
                        for (int j = 0; j < BadIPs.Length; j++)
                        {
                            if (remoteIPEndPoint.Address.Equals(BadIPs[j]))
                            {
                                processblocked = true;
                            }
                        }
                        AddMsg(Level.Debug, "Finished bad IP check");
                    }

                    // If we should process the packet then process it
                    if (continueprocessing)
                        if (!processblocked)
                        {
                            ProcessDatagram(receivedBytes, numBytes, remoteIPEndPoint);
                        }
                        else
                        {
                            AddMsg(Level.Info, "Blocking TFTP request from " + remoteIPEndPoint.Address.ToString());
                        }
                }
            }
        }

        // This function processes the incoming datagram
        private void ProcessDatagram(byte[] ReceivedBytes, int NumBytesReceived, IPEndPoint RemoteEndPoint)
        {
            // Valid opcodes are 1 = RRQ, 2 = WRQ, 3 = Data, 4 = ACK and 5 = Error
            int opcode = ReceivedBytes[1];
            // Only byte 1 of the two-byte opcode field is read, so byte 0 is not checked.
            string endPointString = RemoteEndPoint.Address.ToString() + ":" + RemoteEndPoint.Port.ToString();

            AddMsg(Level.Verbose, "Found Opcode " + opcode.ToString() + " from " + endPointString);
            // Only read and write requests start a process here; any other opcode arriving on this
            // port is answered with Error4.
            switch (opcode)
            {
                case GlobTFTPop.RRQ:
                case GlobTFTPop.WRQ:
                    // Each request gets a new process built from the current settings. The bool
                    // and int settings are passed by value, so changing AllowWRQ or Timeout later
                    // affects only later requests.
                    TFTPServerProcessContainer state =
                        new TFTPServerProcessContainer(new TFTPServerProcess(this.FullPath, this.LogLevel, this.EventLevel,
                                                    this.AllowRRQ, this.AllowWRQ,
                                                    this.AllowWRQOverwrite, this.AllowOptions,
                                                    this.RRQWRQStateCheck, this.ResendInterval,
                                                    this.Timeout, this.logger,
                                                    this.myEndpoint.Address));

                    // The entry is added before the wait below. If the process never starts
                    // listening, CheckStates later finds it not listening and removes it.
                    lock (CurrStatesLock)
                    {
                        this.CurrStates.Add(state);
                    }

                    // Polls up to six times with 100 ms between tries, about 600 ms in all, for
                    // the process to report IsListening. Setting i to 10 ends the loop after the
                    // hand-off; if the process never listens, the datagram is not forwarded.
                    for (int i = 0; i <= 5; i++)
                    {
                        if (state.process != null && state.process.IsListening)
                        {
                            lock (CurrStatesLock)
                            {
                                // The handler is attached and the datagram forwarded under the
                                // lock, so a CheckStates pass cannot run in between.
                                state.process.TFTPServerProcessEvent += new TFTPServerProcessEventHandler(TFTPProcessEventListener);
                                state.process.ProcessDatagram(ReceivedBytes, NumBytesReceived, RemoteEndPoint);
                                OnTFTPServerTransferEvent(new TFTPServerTransferEventArgs(state.process));
                            }

                            i = 10;
                        }
                        else
                        {
                            Thread.Sleep(100);
                        }
                    }
                    break;
                default:
                    AddMsg(Level.Verbose, "Sending error4 generated in default case " + endPointString);
                    Send(RemoteEndPoint, this.Error4);
                    break;
            }
        }

        // TFTPProcess Event Listener callback process
        public void TFTPProcessEventListener(object sender, TFTPServerProcessEventArgs e)
        {
            // Process messages pass through AddMsg, so they obey the same display and logging
            // thresholds as the server's own messages.
            AddMsg(e.EventLevel, e.EventString);
        }

        // This is the base send function
        private void Send(IPEndPoint RemoteEndPoint, byte[] Data)
        {
            // The send is asynchronous and completes in SendCallback, with the socket as state.
            // Only exceptions thrown while starting the send are caught here; errors at completion
            // surface from EndSendTo in the callback.
            try
            {
                // Send the data to the requestor
                mySocket.BeginSendTo(Data, 0, Data.Length, SocketFlags.None, RemoteEndPoint, new AsyncCallback(this.SendCallback), mySocket);
            }
            catch (Exception e)
            {
                // If we are receiving data back from a client that is aborting the  connection
                // an exception is generated and we move on
                AddMsg(Level.Info, "A problem occurred while trying to send a packet to " + RemoteEndPoint.Address.ToString() + ":" + RemoteEndPoint.Port.ToString());
                AddMsg(Level.Verbose, "Handled exception in send : " + e.Message);
                AddMsg(Level.Debug, "Handled RRQ file exception: " + e.StackTrace);
            }
        }

        // Send unknown error
        private void SendUnknownError(IPEndPoint RemoteEndPoint)
        {
            this.Send(RemoteEndPoint, this.ErrorUnknown);
        }

        // The next function is for the asynchronous socket send operations
        private void SendCallback(IAsyncResult result)
        {
            // Recovers the socket handed over as state in Send. EndSendTo completes the send on
            // the callback thread and rethrows any error it met.
            Socket mysocket = (Socket)result.AsyncState;

            // Fully end the send operation
            mysocket.EndSendTo(result);
        }

        #region Client Functions
        // GetFile is used to initiate a file download from a TFTP server
        public void GetFile(string Host, int Port, string Filename, bool Filesize, int Timeout, int TransferSize)
        {
            // IPAddress.Parse throws for anything that is not an IP literal, so Host must be an
            // address; a bad value fails before any state changes.
            IPEndPoint remote = new IPEndPoint(IPAddress.Parse(Host), Port);

            // Built with the server's own settings; the caller's Timeout and TransferSize go to
            // the process's GetFile call instead.
            TFTPServerProcessContainer state =
                        new TFTPServerProcessContainer(new TFTPServerProcess(this.FullPath, this.LogLevel, this.EventLevel,
                                                    this.AllowRRQ, this.AllowWRQ,
                                                    this.AllowWRQOverwrite, this.AllowOptions,
                                                    this.RRQWRQStateCheck, this.ResendInterval,
                                                    this.Timeout, this.logger,
                                                    this.myEndpoint.Address));

            // Unlike the request path in ProcessDatagram, the transfer event is raised before the
            // process starts.
            OnTFTPServerTransferEvent(new TFTPServerTransferEventArgs(state.process));
            state.process.TFTPServerProcessEvent += new TFTPServerProcessEventHandler(TFTPProcessEventListener);

            // From here on, if the listener is running, StartReceive accepts datagrams only from
            // Host.
            ClientMode = true;
            ClientHost = Host;

            lock (CurrStatesLock)
            {
                this.CurrStates.Add(state);
            }

            // Same wait of about 600 ms as in ProcessDatagram. After the transfer starts, the
            // check timer is restarted so CheckStates drives this transfer even without a
            // listener.
            for (int i = 0; i <= 5; i++)
            {
                if (state.process.IsListening)
                {
                    state.process.GetFile(Host, Port, Filename, Filesize, Timeout, TransferSize);
                    i = 10;
                    this.StartCheckTimer();
                }
                else
                {
                    Thread.Sleep(100);
                }
            }

        }

        // PutFile is used to initiate the upload of a file to a TFTP server
        public void PutFile(string Host, int Port, string Filename, bool Filesize, int Timeout, int TransferSize)
        {
            // Host must be an IP literal, as in GetFile; the steps below mirror GetFile but start
            // an upload.
            IPEndPoint remote = new IPEndPoint(IPAddress.Parse(Host), Port);

            TFTPServerProcessContainer state =
                        new TFTPServerProcessContainer(new TFTPServerProcess(this.FullPath, this.LogLevel, this.EventLevel,
                                                    this.AllowRRQ, this.AllowWRQ,
                                                    this.AllowWRQOverwrite, this.AllowOptions,
                                                    this.RRQWRQStateCheck, this.ResendInterval,
                                                    this.Timeout, this.logger,
                                                    this.myEndpoint.Address));

            OnTFTPServerTransferEvent(new TFTPServerTransferEventArgs(state.process));
            state.process.TFTPServerProcessEvent += new TFTPServerProcessEventHandler(TFTPProcessEventListener);

            ClientMode = true;
            ClientHost = Host;

            lock (CurrStatesLock)
            {
                this.CurrStates.Add(state);
            }

            for (int i = 0; i <= 5; i++)
            {
                if (state.process.IsListening)
                {
                    // Runs only once the process reports IsListening, which is checked up to six
                    // times, 100 ms apart.
                    state.process.PutFile(Host, Port, Filename, Filesize, Timeout, TransferSize);
                    i = 10;

                    this.StartCheckTimer();
                }
                else
                {
                    Thread.Sleep(100);
                }
            }
        }
        #endregion

        #region Event Handlers & Handling Functions
        // TFTPEvent, used to show TFTP messages to the calling method
        private void OnTFTPServerEvent(TFTPServerEventArgs e)
        {
            // Events are raised with a null sender, so subscribers cannot tell which server raised
            // them from the sender argument.
            if (TFTPServerEvent != null)
                TFTPServerEvent(null, e);

        }

        // TFTPTransferEvent, used to show TFTP Transfer Information to the calling method
        private void OnTFTPServerTransferEvent(TFTPServerTransferEventArgs e)
        {
            // show event
            if (TFTPServerTransferEvent != null)
                TFTPServerTransferEvent(null, e);
        }

        // Add Messages to the event log, displays on GUI and/or Console
        private void AddMsg(Level level, string text)
        {
                // Check if we should display message to screen/gui
                if (level >= EventLevel)
                {
                    // Display and logging are filtered independently, so a message can reach the
                    // GUI without being logged, or be logged without being shown.
                    OnTFTPServerEvent(new TFTPServerEventArgs(text));
                }

                // Check if we should log the message and if the logger is open
                // Sometimes using M$ Event Log the log may be closed do to an error so
                // we need to check
                if (logger.IsOpen && level >= LogLevel)
                {
                    logger.Log(level, text);
                }

        }
        #endregion

        #region Sub Routines

        #region IP and Port functions

        // This function sets the IP endpoint to the default IP Address on default port 69 or
        // or the port specified in the property "ListenerPort"
        private void SetIPAddr()
        {
            // The loop does not stop at the first match, so the last IPv4 address in AddressList
            // wins; IPv6 entries are skipped.
            try
            {
                IPHostEntry iphostentry = Dns.GetHostEntry(Dns.GetHostName()); // Get the host information
                foreach (IPAddress ip in iphostentry.AddressList)
                {
                    // If the address is an IPv4 address assign the endpoint to listen on TFTP port
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        myEndpoint = new IPEndPoint(ip, ListenerPort);
                    }
                }
            }
            catch (SocketException)
            {
                // If the host lookup fails, the endpoint falls back to all local addresses on
                // ListenerPort.
                myEndpoint = new IPEndPoint(IPAddress.Any, ListenerPort);
            }

            AddMsg(Level.Verbose, myEndpoint.ToString());
        }

        // This function sets the IP endpoint to the specifies IP address on the port specified in
        // the property "ListenerPort"
        private void SetIPAddr(IPAddress IPAddr)
        {
            try
            {
                // IPAddress.Any binds to every local address without a DNS lookup.
                if (IPAddress.Any.Equals(IPAddr))
                {
                    myEndpoint = new IPEndPoint(IPAddress.Any, ListenerPort);
                }
                else
                {
                    IPHostEntry iphostentry = Dns.GetHostEntry(Dns.GetHostName()); // Get the host information

                    // Go thru each IP Address on the local machine and see if there is a match
                    // to the requsted IP address
                    bool IPMatch = false;
                    for (int i = 0; i < iphostentry.AddressList.Length; i++)
                    {
                        // Does the requested IP address match a local IP address
                        if (iphostentry.AddressList[i].Equals(IPAddr))
                        {
                            // If so set the endpoint to that address and indicate we found a match
                            IPMatch = true;
                            myEndpoint = new IPEndPoint(iphostentry.AddressList[i], ListenerPort);
                            AddMsg(Level.Debug, "SetIPAddr found match and setting to " + iphostentry.AddressList[i].ToString());
                        }
                    }

                    // If we couldn't find an IP match
                    // Assign to what we got back from the DNS Lookup
                    if (!IPMatch)
                    {
                        // With no local match, the first address from the lookup is used, whatever
                        // its address family.
                        myEndpoint = new IPEndPoint(iphostentry.AddressList[0], ListenerPort);
                    }
                }
            }
            catch (SocketException)
            {
                // As in the other overload, a lookup failure falls back to all local addresses.
                myEndpoint = new IPEndPoint(IPAddress.Any, ListenerPort);
            }
            AddMsg(Level.Verbose, myEndpoint.ToString());
        }

        #endregion

        #endregion

        #region Accessors - IsListening, FullPath, SendEventLevel, LoggingLevel, ListenerIPAddresses
        // Accessor for Listening...
        public bool IsListening
        {
            // Reflects Loop, so it turns true just before the receive loop starts and false as
            // soon as StopListener begins.
            get { return Loop; }
        }

        // Accessors and Mutators for full path to files
        public string Path
        {
            get { return this.FullPath; }
            set
            {
                // A path that does not exist leaves FullPath unchanged, without any message.
                if (Directory.Exists(value))
                {
                    this.FullPath = value;
                }
            }
        }

        // Accessors and Mutators for Levels
        public String SendEventLevel
        {
            get { return this.EventLevel.ToString(); }

            set
            {
                // Names match exactly and case-sensitively. Any other string leaves EventLevel
                // unchanged.
                switch (value)
                {
                    case "Debug":
                        this.EventLevel = Level.Debug;
                        break;
                    case "Verbose":
                        this.EventLevel = Level.Verbose;
                        break;
                    case "Config":
                        this.EventLevel = Level.Config;
                        break;
                    case "Info":
                        this.EventLevel = Level.Info;
                        break;
                    case "Warning":
                        this.EventLevel = Level.Warning;
                        break;
                    case "Exception":
                        this.EventLevel = Level.Exception;
                        break;

                }
            }
        }

        public String LoggingLevel
        {
            get { return this.LogLevel.ToString(); }

            set
            {
                // Each case sets both the logger's own filter and LogLevel, which AddMsg checks.
                // An unknown name changes neither.
                switch (value)
                {
                    case "Debug":
                        logger.Level = Level.Debug;
                        this.LogLevel = Level.Debug;
                        break;
                    case "Verbose":
                        logger.Level = Level.Verbose;
                        this.LogLevel = Level.Verbose;
                        break;
                    case "Config":
                        logger.Level = Level.Config;
                        this.LogLevel = Level.Config;
                        break;
                    case "Info":
                        logger.Level = Level.Info;
                        this.LogLevel = Level.Info;
                        break;
                    case "Warning":
                        logger.Level = Level.Warning;
                        this.LogLevel = Level.Warning;
                        break;
                    case "Exception":
                        logger.Level = Level.Exception;
                        this.LogLevel = Level.Exception;
                        break;

                }
            }
        }

        // Accessor and Mutators for the list of IP addresses the server should listen on
        public IPAddress[] ListenerIPAddresses
        {
            get
            {
                // Returns at most one address, the one the endpoint holds.
                if (myEndpoint != null)
                {
                    return new IPAddress[] { myEndpoint.Address };
                }
                else
                {
                    return new IPAddress[0] { };
                }
            }

            // Ignored while listening. Only value[0] is used, so the array must have at least one
            // element.
            set
            {
                if (!this.IsListening)
                {
                    this.SetIPAddr(value[0]);
                }
            }
        }
        #endregion

        #region Accessors and Mutators

        public int ListenerPortNumber
        {
            get
            {
                // Read from myEndpoint, so it reports the port actually stored in the endpoint.
                return this.myEndpoint.Port;
            }
            set
            {
                // Ignored while listening. Otherwise it stores the port and rebuilds the endpoint
                // on the default address.
                if (!this.IsListening)
                {
                    this.ListenerPort = value;
                    this.SetIPAddr();
                }
            }
        }

        public int NumberSessions
        {
            get
            {
                // Read without taking CurrStatesLock, so it is a snapshot that a running
                // CheckStates pass may change.
                return CurrStates.Count;
            }
        }

        private void FileAccess(String access)
        {
            // Each recognised name sets all three flags. Overwrite is allowed only with "Read and
            // Overwrite", and an unknown name changes nothing.
            switch (access)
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
            }
        }

        public int ResendIntervalSeconds
        {
            // Values outside 1 to 255 are ignored without a message; for example, 0 or 300 leave
            // the previous interval.
            set { if (value >= 1 && value <= 255) this.ResendInterval = value; }
            get { return this.ResendInterval; }
        }

        public int TimeoutSeconds
        {
            set { if (value >= 1 && value <= 255) this.Timeout = value; }
            get { return this.Timeout; }
        }

        public string[] LoggingMethod
        {
            get
            {
                // Returns the current logger's type name and the options string last applied.
                string[] loggingMethod = new string[2];
                loggingMethod[0] = logger.GetType().ToString();
                loggingMethod[1] = LoggingMethodOptions;

                return loggingMethod;
            }

            set
            {
                // Expects exactly two elements: a case-insensitive type name and an options string
                // whose meaning depends on that type. A null array throws inside the try and is
                // logged by the catch below.
                try
                {
                    if (value.Length == 2)
                    {
                        AddMsg(Level.Debug, "Changing logger to " + value[0] + " with options " + value[1]);

                        // The old logger is closed before the switch. Branches that keep it reopen
                        // it below.
                        if (logger.IsOpen)
                        {
                            logger.Close();
                        }

                        switch (value[0].ToLower())
                        {
                            case "windows event":
                                logger = new NSpring.Logging.Loggers.WindowsEventLogger(value[1]);
                                break;
                            case "sql":
                                // The options string is the connection string. Rows go to a table
                                // named after the assembly followed by " Log".
                                SqlConnection conn = new SqlConnection(value[1]);
                                logger = new NSpring.Logging.Loggers.DatabaseLogger(conn,
                                                                                    "INSERT INTO [" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + " Log] " +
                                                                                        "([EventDatetime], [EventLevel], [EventMessage]) " +
                                                                                        "VALUES ('{ts}', '{ln}', '{msg}')");
                                logger.EventFormatter = new NSpring.Logging.EventFormatters.PatternEventFormatter("{ts} {msg}");
                                break;
                            case "text file":
                                // A new FileLogger is built only when the current logger is not
                                // one or the path differs. Otherwise the existing logger, closed
                                // above, is reopened below.
                                if (logger.GetType().ToString() != "NSpring.Logging.Loggers.FileLogger" || LoggingMethodOptions != value[1])
                                {
                                    logger = new NSpring.Logging.Loggers.FileLogger(value[1]);
                                }
                                break;
                            case "xml file":
                                // A new stream is opened in append mode only when the current
                                // logger is not a StreamLogger. An already active StreamLogger is
                                // kept even if the path changes.
                                if (logger.GetType().ToString() != "NSpring.Logging.Loggers.StreamLogger")
                                {
                                    FileStream fs = new FileStream(value[1], FileMode.Append);
                                    logger = new NSpring.Logging.Loggers.StreamLogger(fs);
                                }
                                break;
                            case "email":
                                // Options must split on commas into exactly three parts. Otherwise
                                // the previous logger stays in place and is reopened below.
                                string[] logoptions = value[1].Split(',');
                                if(logoptions.Length == 3)
                                    logger = new NSpring.Logging.Loggers.EmailLogger(logoptions[0], logoptions[1], logoptions[2]);

                                break;
                            default:
                                // For an unknown type, the previous logger is reopened so logging
                                // continues.
                                logger.Open();
                                AddMsg(Level.Debug, "Someone tried changing the logger to some type we don't know: " + value[0]);
                                break;
                        }

                        // Copies LogLevel onto the logger now in use so its filter matches
                        // LoggingLevel.
                        logger.Level = LogLevel;

                        // Verify the logger is still opened 
                        if (!logger.IsOpen)
                        {
                            logger.Open();
                        }

                        // If we've successfully restarted the 
                        // logger then change these values
                        LoggingMethodOptions = value[1];
                    }
                    else
                    {
                        // Arrays of any length other than two change nothing.
                        AddMsg(Level.Debug, "Someone tried changing the logger and had " + value.Length.ToString() + " items in the array so we didn't do anything.");
                    }
                }
                catch (Exception e)
                {
                    // If any step throws, LoggingMethodOptions keeps its old value. The logger may
                    // be left closed, and AddMsg then skips it.
                    AddMsg(Level.Info, "An error occurred while trying to change the logging method");
                    AddMsg(Level.Verbose, "Handled exception: " + e.Message);
                    AddMsg(Level.Debug, "Handled exception at: " + e.StackTrace);
                }
            }
        }

        public string BlockedIPs
        {
            get
            {
                // Joins the addresses with semicolons and skips null slots. For three entries
                // where the middle one fails to parse, the array holds the first, the third and a
                // null, and the result is the two addresses with one semicolon between them.
                string ips = "";
                if (BadIPs != null)
                {
                    for (int i = 0; i < BadIPs.Length; i++)
                    {
                        if (BadIPs[i] != null)
                        {
                            ips += BadIPs[i].ToString();
                            // A separator is added only when a non-null address follows, so the
                            // text never ends with a semicolon.
                            if (i != BadIPs.Length - 1 && BadIPs[i + 1] != null)
                            {
                                ips += ";";
                            }
                        }
                    }
                }

                return ips;
            }

            set
            {
                int i = 0;
                // The array keeps one slot per piece. Parsed addresses are packed to the front,
                // and slots for pieces that fail TryParse stay null at the end.
                string[] splitips = value.Split(';');
                IPAddress[] ipa = new IPAddress[splitips.Length];


                foreach (string ip in splitips)
                {
                    IPAddress tempip;
                    if (IPAddress.TryParse(ip, out tempip))
                    {
                        ipa[i] = tempip;
                        i++;
                    }
                }

                BadIPs = ipa;
            }
        }
        #endregion
    }
}
