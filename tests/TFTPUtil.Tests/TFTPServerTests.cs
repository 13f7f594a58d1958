/*
 * Tests TFTPServer as a listening server. Each test starts a ServedFolder and talks to it through
 * a raw TftpPeer packet by packet. The tests cover block sizes, retransmission, access modes,
 * option answers, error codes, blocking, timeouts, event and log levels, and stopping. Packets
 * sent to peer.LastFrom go to the endpoint of the process that answered. Packets sent to
 * served.Port go to the listener.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace TFTPUtil.Tests
{
    public class TFTPServerTests
    {
        [Fact]
        public void Download_ServesFileBlockByBlock_AndEndsAnExactMultipleWithAnEmptyBlock()
        {
            using (ServedFolder served = new ServedFolder())
            using (TftpPeer peer = new TftpPeer())
            {
                byte[] several = served.AddFile("bin1300.dat", 1300);
                byte[] multiple = served.AddFile("bin1024.dat", 1024);

                Assert.Equal(several, peer.Download(served.Port, "bin1300.dat"));
                // 1300 bytes split as 512, 512 and 276, and each block carries a 4-byte header.
                Assert.Equal(new[] { 516, 516, 280 }, peer.Blocks.Select(b => b.Length));

                peer.Blocks.Clear();
                Assert.Equal(multiple, peer.Download(served.Port, "bin1024.dat"));
                // 1024 is an exact multiple of 512, so a third DATA packet with only its header,
                // block 3, ends the transfer.
                Assert.Equal(new byte[] { 0, 3, 0, 3 }, peer.Blocks.Last());

                // The final block is lost: the ACK of the block before it gets the final block again.
                peer.Send(TftpPeer.Request(1, "bin1300.dat", "octet"), served.Port);
                byte[] last = null;
                // Block 1 is acked with 1 and block 2 with 2. After the final block 3 arrives, the
                // peer acks 2 again, so the server must send block 3 once more.
                foreach (byte acked in new byte[] { 1, 2, 2 })
                {
                    last = peer.Receive();
                    peer.Udp.Send(new byte[] { 0, 4, 0, acked }, 4, peer.LastFrom);
                }
                Assert.Equal(last, peer.Receive());
            }
        }

        [Fact]
        public void Upload_WritesFile_AndOverwritesOnlyWithReadAndOverwrite()
        {
            using (ServedFolder served = new ServedFolder("Read and Write"))
            using (TftpPeer peer = new TftpPeer())
            {
                byte[] content = new byte[1300];
                new System.Random(7).NextBytes(content);
                // Upload returns 0 when every block was acknowledged.
                Assert.Equal(0, peer.Upload(served.Port, "up.dat", content));
                TftpPeer.WaitFor(() => served.HasEvent("Successfully received file up.dat"));
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(served.Folder, "up.dat")));
                Assert.Contains(served.Events, e => e.StartsWith("Successfully received file up.dat (1300 bytes) from 127.0.0.1 in 0 seconds"));

                byte[] old = served.AddFile("kept.dat", 100);
                // Under "Read and Write" an existing file is refused with a nonzero error code and
                // left as it was.
                Assert.NotEqual(0, peer.Upload(served.Port, "kept.dat", content));
                Assert.Equal(old, File.ReadAllBytes(Path.Combine(served.Folder, "kept.dat")));
            }
            using (ServedFolder served = new ServedFolder("Read and Overwrite"))
            using (TftpPeer peer = new TftpPeer())
            {
                served.AddFile("old.dat", 2000);
                byte[] content = new byte[700];
                Assert.Equal(0, peer.Upload(served.Port, "old.dat", content));
                // The 2000-byte file shrinks to 700, so an overwrite replaces the whole file
                // rather than its start.
                TftpPeer.WaitFor(() => new FileInfo(Path.Combine(served.Folder, "old.dat")).Length == 700);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(served.Folder, "old.dat")));
            }
        }

        [Fact]
        public void FileAccessModes_RefuseWithAccessViolation()
        {
            // Each tuple gives an access mode, whether a read is allowed and whether a write of a
            // new file is allowed.
            var modes = new[] { ("No Access", false, false), ("Read Only", true, false), ("Write", false, true),
                                ("Read and Write", true, true), ("Read and Overwrite", true, true) };
            foreach (var (access, read, write) in modes)
            {
                using (ServedFolder served = new ServedFolder(access))
                using (TftpPeer peer = new TftpPeer())
                {
                    served.AddFile("a.dat", 10);
                    peer.Send(TftpPeer.Request(1, "a.dat", "octet"), served.Port);
                    // -1 means a non-error reply (DATA or ACK). 2 is the TFTP access violation
                    // code.
                    Assert.True(TftpPeer.ErrorCode(peer.Receive()) == (read ? -1 : 2), access + " read");
                    peer.Send(TftpPeer.Request(2, "b.dat", "octet"), served.Port);
                    Assert.True(TftpPeer.ErrorCode(peer.Receive()) == (write ? -1 : 2), access + " write");
                }
            }
        }

        [Fact]
        public void Options_AreAnsweredWithAnOack_AndIgnoredWhenNotAllowed()
        {
            using (ServedFolder served = new ServedFolder())
            using (TftpPeer peer = new TftpPeer())
            {
                served.AddFile("bin1300.dat", 1300);
                // The server answers three options with an OACK (opcode 6). It gives tsize as the
                // file's real length and accepts blksize 1024 and timeout 3.
                peer.Send(TftpPeer.Request(1, "bin1300.dat", "octet", "tsize", "0", "blksize", "1024", "timeout", "3"), served.Port);
                byte[] oack = peer.Receive();
                Assert.Equal(6, oack[1]);
                var options = TftpPeer.OackOptions(oack);
                Assert.Equal("1300", options["tsize"]);
                Assert.Equal("1024", options["blksize"]);
                Assert.Equal("3", options["timeout"]);
                // After the OACK, the first DATA block carries 1024 bytes plus the header.
                Assert.Equal(1028, peer.Receive().Length);

                // A write request whose only option is tsize gets the client's size back.
                peer.Send(TftpPeer.Request(2, "new.dat", "octet", "tsize", "700"), served.Port);
                oack = peer.Receive();
                Assert.Equal(6, oack[1]);
                Assert.Equal("700", TftpPeer.OackOptions(oack)["tsize"]);

                // Options the server does not support are ignored, not refused.
                peer.Send(TftpPeer.Request(1, "bin1300.dat", "octet", "multicast", ""), served.Port);
                // The unsupported option gets no OACK; the first reply is a plain 512-byte DATA
                // block.
                Assert.Equal(516, peer.Receive().Length);
            }
            using (ServedFolder served = new ServedFolder(options: false))
            using (TftpPeer peer = new TftpPeer())
            {
                byte[] content = served.AddFile("bin1300.dat", 1300);
                // With options turned off, blksize 1024 is ignored. Download is told to expect
                // 512-byte blocks, so it ends on the short third block.
                Assert.Equal(content, peer.Download(served.Port, "bin1300.dat", 512, "blksize", "1024"));
                Assert.Equal(516, peer.Blocks[0].Length);
            }
        }

        [Fact]
        public void ErrorReplies_AndTheServerGoesOnServing()
        {
            using (ServedFolder served = new ServedFolder())
            using (TftpPeer peer = new TftpPeer())
            {
                byte[] content = served.AddFile("small.txt", 100);
                // The file sits in the parent of the served folder, to be reached with
                // "../outside.txt" below.
                File.WriteAllText(Path.Combine(served.Folder, "..", "outside.txt"), "secret");

                // With an option the OACK comes first; the client's ACK of it must not end the program.
                peer.Send(TftpPeer.Request(1, "missing.txt", "octet", "blksize", "512"), served.Port);
                Assert.Equal(6, peer.Receive()[1]);
                peer.Udp.Send(new byte[] { 0, 4, 0, 0 }, 4, peer.LastFrom);
                // After the ACK of block 0, the server reports file not found (1) and then sends a
                // reply with code 5.
                Assert.Equal(1, TftpPeer.ErrorCode(peer.Receive()));
                Assert.Equal(5, TftpPeer.ErrorCode(peer.Receive()));
                peer.Send(TftpPeer.Request(1, "../outside.txt", "octet"), served.Port);
                Assert.Equal(2, TftpPeer.ErrorCode(peer.Receive()));
                // Opcode 9 is no TFTP opcode, so the server answers code 4, illegal operation.
                peer.Send(new byte[] { 0, 9, 0, 0 }, served.Port);
                Assert.Equal(4, TftpPeer.ErrorCode(peer.Receive()));
                // The test expects the upper-case mode "NETASCII" to be answered with code 0.
                peer.Send(TftpPeer.Request(1, "small.txt", "NETASCII"), served.Port);
                Assert.Equal(0, TftpPeer.ErrorCode(peer.Receive()));
                peer.Send(TftpPeer.Request(2, "", "octet"), served.Port);
                Assert.Equal(0, TftpPeer.ErrorCode(peer.Receive()));
                // An error packet to the process that answered, then a read request for "s" with no mode.
                peer.Udp.Send(new byte[] { 0, 5, 0, 0, 0 }, 5, peer.LastFrom);
                peer.Send(new byte[] { 0, 1, 115, 0 }, served.Port);
                Assert.Equal(0, TftpPeer.ErrorCode(peer.Receive()));

                // After all these refusals the listener still runs and still serves a good
                // request.
                Assert.True(served.Server.IsListening);
                Assert.Equal(content, peer.Download(served.Port, "small.txt"));
                Assert.Contains(served.Transfers, t => t.CurrState != null && t.CurrState.ErrorOccurred);
            }
        }

        [Fact]
        public void BlockedAddress_GetsNoAnswer_AndIsReported()
        {
            using (ServedFolder served = new ServedFolder(blocked: "127.0.0.2"))
            using (TftpPeer blocked = new TftpPeer("127.0.0.2"))
            using (TftpPeer peer = new TftpPeer())
            {
                byte[] content = served.AddFile("small.txt", 100);
                blocked.Send(TftpPeer.Request(1, "small.txt", "octet"), served.Port);
                // The blocked address gets no reply at all within 500 ms.
                Assert.Null(blocked.Receive(500));
                Assert.True(served.HasEvent("Blocking TFTP request from 127.0.0.2"));
                Assert.Equal(content, peer.Download(served.Port, "small.txt"));
            }
        }

        [Fact]
        public void StalledTransfer_IsClosedAfterTimeout_WithAnError()
        {
            // A timeout of 1 second lets the unacknowledged first block end the transfer quickly.
            using (ServedFolder served = new ServedFolder(timeout: 1))
            using (TftpPeer peer = new TftpPeer())
            {
                served.AddFile("bin1300.dat", 1300);
                peer.Send(TftpPeer.Request(1, "bin1300.dat", "octet"), served.Port);
                Assert.Equal(3, peer.Receive()[1]);

                TFTPServerProcess transfer = served.FirstTransfer;
                // The peer never acks block 1, so the process must stop by itself within 6
                // seconds.
                TftpPeer.WaitFor(() => !transfer.IsListening, 6000);
                Assert.False(transfer.IsListening);
                Assert.True(transfer.CurrState.ErrorOccurred);
                Assert.Contains("Timeout", transfer.CurrState.ErrorMsg);
                Assert.True(transfer.CurrState.TransferState.Closed);
            }
        }

        [Fact]
        public void SilentUploader_GetsTheLastAckAgainBeforeTheTimeout()
        {
            using (ServedFolder served = new ServedFolder(timeout: 10))
            using (TftpPeer peer = new TftpPeer())
            {
                peer.Send(TftpPeer.Request(2, "late.dat", "octet"), served.Port);
                // A write request is accepted with ACK 0. The peer then sends nothing, and the
                // server repeats ACK 0 within 4 seconds, well before its 10-second timeout.
                Assert.Equal(new byte[] { 0, 4, 0, 0 }, peer.Receive());
                Assert.Equal(new byte[] { 0, 4, 0, 0 }, peer.Receive(4000));

                // One byte is shorter than 512, so block 1 alone completes the file.
                peer.Udp.Send(new byte[] { 0, 3, 0, 1, 42 }, 5, peer.LastFrom);
                Assert.Equal(new byte[] { 0, 4, 0, 1 }, peer.Receive());
                TftpPeer.WaitFor(() => served.HasEvent("Successfully received file late.dat"));
                Assert.Equal(new byte[] { 42 }, File.ReadAllBytes(Path.Combine(served.Folder, "late.dat")));
            }
        }

        [Fact]
        public void Events_CarryMessagesAtOrAboveSendEventLevel_AndTheTransferState()
        {
            using (ServedFolder served = new ServedFolder(display: "Info"))
            using (TftpPeer peer = new TftpPeer())
            {
                served.AddFile("small.txt", 100);
                peer.Download(served.Port, "small.txt");
                TftpPeer.WaitFor(() => served.HasEvent("Successfully sent file small.txt (100 bytes)"));
                Assert.True(served.HasEvent("Successfully sent file small.txt (100 bytes)"));
                // The "Info" event level keeps lower messages such as "Waiting for datagram" out
                // of the events.
                Assert.False(served.HasEvent("Waiting for datagram"));

                // A message made while the first datagram is handled reaches the event as well.
                peer.Send(TftpPeer.Request(1, "missing.txt", "octet"), served.Port);
                Assert.Equal(1, TftpPeer.ErrorCode(peer.Receive()));
                Assert.True(served.HasEvent("Could not find file"));

                // The first transfer is the small.txt download, so its state shows all 100 bytes
                // sent and a closed transfer without error.
                TFTPTransferState state = served.FirstTransfer.CurrState.TransferState;
                Assert.Equal(100, state.FileLength);
                Assert.Equal(100, state.BytesTransfered);
                Assert.True(state.Closed);
                Assert.False(state.ErrorOccurred);
            }
        }

        [Fact]
        public void TextFileLogging_WritesMessagesAtOrAboveLoggingLevel()
        {
            ServedFolder debug = new ServedFolder(logLevel: "Debug");
            // The Debug level lets the timer callback's message into the log file. Dispose stops
            // the server before the file is read.
            TftpPeer.WaitFor(() => File.Exists(debug.LogFile) && File.ReadAllText(debug.LogFile).Contains("CheckStates timer callback"), 3000);
            debug.Dispose();
            Assert.Contains("CheckStates timer callback", File.ReadAllText(debug.LogFile));

            ServedFolder warning = new ServedFolder(logLevel: "Warning");
            using (TftpPeer peer = new TftpPeer())
            {
                warning.AddFile("small.txt", 100);
                // The value "big" is no number, so the server answers code 8, the TFTP option
                // negotiation error.
                peer.Send(TftpPeer.Request(1, "small.txt", "octet", "blksize", "big"), warning.Port);
                Assert.Equal(8, TftpPeer.ErrorCode(peer.Receive()));
            }
            warning.Dispose();
            string log = File.ReadAllText(warning.LogFile);
            // The parse problem reaches the Warning-level log, while "Listening for requests"
            // stays out.
            Assert.Contains("A problem occurred when parsing the received packet", log);
            Assert.DoesNotContain("Listening for requests", log);
        }

        [Fact]
        public void StopListener_StopsEveryTransfer_AndFreesThePort()
        {
            // No using block here, because the test calls StopListener itself.
            ServedFolder served = new ServedFolder();
            using (TftpPeer peer = new TftpPeer())
            {
                served.AddFile("bin1300.dat", 1300);
                peer.Send(TftpPeer.Request(1, "bin1300.dat", "octet"), served.Port);
                Assert.Equal(3, peer.Receive()[1]);
                TFTPServerProcess transfer = served.FirstTransfer;

                served.Server.StopListener();

                Assert.False(served.Server.IsListening);
                Assert.False(transfer.IsListening);
                Assert.True(transfer.CurrState.TransferState.Closed);
                // Binding the same port succeeds only if the server released it; otherwise the
                // constructor throws and the test fails.
                using (new UdpClient(new IPEndPoint(IPAddress.Loopback, served.Port)))
                {
                }
            }
        }

        [Fact]
        public void PortInUse_IsReportedAtExceptionLevel()
        {
            // start is false so StartListener runs on the test thread and returns when it cannot
            // bind. The "Exception" event level shows the bind failure is reported at that level.
            using (ServedFolder served = new ServedFolder(display: "Exception", start: false))
            using (new UdpClient(new IPEndPoint(IPAddress.Loopback, served.Port)))
            {
                served.Server.StartListener();
                Assert.False(served.Server.IsListening);
                Assert.Contains(served.Events, e => e.StartsWith("Unable to start listening on 127.0.0.1 port " + served.Port));
            }
        }
    }
}
