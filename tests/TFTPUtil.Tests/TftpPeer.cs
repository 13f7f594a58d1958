/*
 * Helpers for the TFTPServer tests. ServedFolder starts a server over a fresh temp folder and
 * records the event strings and transfer processes its events hand on. TftpPeer is a UDP socket
 * that builds and reads raw TFTP packets. It also runs whole downloads and uploads one block at a
 * time. Its static FreePort and WaitFor serve both classes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TFTPUtil.Tests
{
    // A served folder with a TFTPServer on 127.0.0.1, built with the GUI's 12-argument constructor,
    // and the messages and transfers its events hand on.
    public sealed class ServedFolder : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory("tftputil").FullName;
        /// <summary>
        /// The port is free when probed and bound by the server afterwards.
        /// </summary>
        public readonly int Port = TftpPeer.FreePort();
        public TFTPServer Server;
        private readonly List<string> events = new List<string>();
        private readonly List<TFTPServerProcess> transfers = new List<TFTPServerProcess>();

        public ServedFolder(string access = "Read and Write", bool options = true, string display = "Info", string logLevel = "Info",
                            string blocked = "", int timeout = 10, bool start = true)
        {
            // Arguments in order: port, folder, logging level, event level, access mode, options
            // allowed, two further values, timeout, log target, blocked address, listening
            // address.
            Server = new TFTPServer(Port, Folder, logLevel, display, access, options, true, 1, timeout,
                                    new string[] { "text file", LogFile }, blocked, IPAddress.Loopback);
            // Both lists are locked because the test thread reads them while handlers add to them.
            Server.TFTPServerEvent += (o, e) => { lock (events) events.Add(e.EventString); };
            Server.TFTPServerTransferEvent += (o, e) => { lock (transfers) transfers.Add(e.NewProcess); };
            if (start)
            {
                Thread listener = new Thread(Server.StartListener) { IsBackground = true };
                listener.Start();
                // Waits up to 5 seconds, so tests start only once the server listens.
                TftpPeer.WaitFor(() => Server.IsListening);
            }
        }

        /// <summary>
        /// The log file sits beside the folder, outside it. For a folder /tmp/tftputilX this gives
        /// /tmp/tftputilX/../tftputilX.log.
        /// </summary>
        public string LogFile => Path.Combine(Folder, "..", Path.GetFileName(Folder) + ".log");

        public string[] Events { get { lock (events) return events.ToArray(); } }

        public TFTPServerProcess[] Transfers { get { lock (transfers) return transfers.ToArray(); } }

        // The first transfer the server handed on, once it has.
        public TFTPServerProcess FirstTransfer
        {
            get
            {
                // If no transfer arrives within 5 seconds, Transfers[0] throws.
                TftpPeer.WaitFor(() => Transfers.Length > 0);
                return Transfers[0];
            }
        }

        public bool HasEvent(string text) => Events.Any(e => e.Contains(text));

        public byte[] AddFile(string name, int length)
        {
            byte[] content = new byte[length];
            // The length seeds Random, so files of the same length get the same bytes.
            new Random(length).NextBytes(content);
            File.WriteAllBytes(Path.Combine(Folder, name), content);
            return content;
        }

        public void Dispose()
        {
            Server.StopListener();
        }
    }

    // A raw UDP peer on a 127.x address that speaks TFTP packet by packet.
    public sealed class TftpPeer : IDisposable
    {
        public readonly UdpClient Udp;
        public IPEndPoint LastFrom;
        public List<byte[]> Blocks = new List<byte[]>(); // the DATA packets Download received

        public TftpPeer(string address = "127.0.0.1")
        {
            Udp = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 0));
            Udp.Client.ReceiveTimeout = 2000;
        }

        public static int FreePort()
        {
            // Port 0 makes the system choose a free port. The probe is closed before the port is
            // used.
            using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                return ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            // WaitFor returns silently when time runs out, and the caller's assertion reports the
            // failure.
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition() && DateTime.Now < end)
                Thread.Sleep(20);
        }

        public static byte[] Request(byte opcode, string name, string mode, params string[] options)
        {
            // A request is two opcode bytes, then each field in ASCII followed by a zero byte. For
            // example, Request(1, "a", "octet") gives 0 1 'a' 0 'o' 'c' 't' 'e' 't' 0.
            List<byte> packet = new List<byte> { 0, opcode };
            foreach (string field in new[] { name, mode }.Concat(options))
            {
                packet.AddRange(Encoding.ASCII.GetBytes(field));
                packet.Add(0);
            }
            return packet.ToArray();
        }

        public void Send(byte[] packet, int port)
        {
            Udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        // The next packet, or null when none comes within the timeout.
        public byte[] Receive(int milliseconds = 2000)
        {
            Udp.Client.ReceiveTimeout = milliseconds;
            try
            {
                IPEndPoint from = null;
                byte[] packet = Udp.Receive(ref from);
                LastFrom = from;
                return packet;
            }
            catch (SocketException)
            {
                // A receive timeout raises SocketException, which turns into null.
                return null;
            }
        }

        // Error code of an ERROR packet, or -1 for any other packet.
        public static int ErrorCode(byte[] packet) => packet != null && packet[1] == 5 ? packet[3] : -1;

        public static Dictionary<string, string> OackOptions(byte[] packet)
        {
            // Skips the opcode and the final zero byte, then pairs names with values. For example,
            // "tsize\01300" becomes tsize = 1300.
            string[] fields = Encoding.ASCII.GetString(packet, 2, packet.Length - 3).Split('\0');
            Dictionary<string, string> options = new Dictionary<string, string>();
            for (int i = 0; i + 1 < fields.Length; i += 2)
                options[fields[i]] = fields[i + 1];
            return options;
        }

        // Reads a file as a client does: acknowledges each DATA block until a short one ends it.
        public byte[] Download(int port, string name, int blockSize = 512, params string[] options)
        {
            Send(Request(1, name, "octet", options), port);
            MemoryStream content = new MemoryStream();
            while (true)
            {
                byte[] packet = Receive();
                // An error packet or silence ends the download with null.
                if (packet == null || packet[1] == 5)
                    return null;
                Blocks.Add(packet);
                content.Write(packet, 4, packet.Length - 4);
                // The ACK echoes the block number to the endpoint that sent the block.
                Udp.Send(new byte[] { 0, 4, packet[2], packet[3] }, 4, LastFrom);
                // A block shorter than blockSize ends the file. An exact multiple therefore ends
                // on an empty block.
                if (packet.Length - 4 < blockSize)
                    return content.ToArray();
            }
        }

        // Writes a file as a client does; returns the error code of a refusal, else 0.
        public int Upload(int port, string name, byte[] content)
        {
            Send(Request(2, name, "octet"), port);
            // block counts acknowledged blocks: the reply to the request is ACK 0, and each pass
            // sends block + 1. ACK numbers are not checked.
            for (int block = 0; ; block++)
            {
                byte[] reply = Receive();
                if (reply == null)
                    return -1;
                if (reply[1] == 5)
                    return reply[3];
                // True only after the short last block was acknowledged. For 1300 bytes, blocks of
                // 512, 512 and 276 go out, and at block 3, 1536 > 1300 ends it. For 1024 bytes an
                // empty block 3 is sent first.
                if (block * 512 > content.Length)
                    return 0;
                int length = Math.Min(512, content.Length - block * 512);
                byte[] data = new byte[length + 4];
                data[1] = 3;
                data[2] = (byte)((block + 1) >> 8);
                data[3] = (byte)(block + 1);
                Array.Copy(content, block * 512, data, 4, length);
                Udp.Send(data, data.Length, LastFrom);
            }
        }

        public void Dispose()
        {
            Udp.Dispose();
        }
    }
}
