/*
 * Tests the client side of TFTPServer against a ServedFolder server on 127.0.0.1. Each test runs
 * GetFile or PutFile through the Transfer helper. That helper takes the transfer's process from
 * TFTPServerTransferEvent, waits for it to stop, then compares bytes or the error it ended with.
 */
using System.IO;
using System.Net;
using Xunit;

namespace TFTPUtil.Tests
{
    public class TFTPClientTests
    {
        // Runs one client transfer through a TFTPServer on 127.0.0.1 and waits until its process stops.
        private static TFTPServerProcess Transfer(string folder, bool get, int port, string name, bool tsize, int timeout, int blksize, int timeoutSeconds = 10)
        {
            // Port 0 and a folder give a client rather than a listening server.
            TFTPServer client = new TFTPServer(0, IPAddress.Loopback, folder);
            client.TimeoutSeconds = timeoutSeconds;
            TFTPServerProcess transfer = null;
            client.TFTPServerTransferEvent += (o, e) => transfer = e.NewProcess;
            if (get)
                client.GetFile("127.0.0.1", port, name, tsize, timeout, blksize);
            else
                client.PutFile("127.0.0.1", port, name, tsize, timeout, blksize);
            // The process comes from the event, so it is read only after GetFile or PutFile has
            // returned. The wait ends after 8 seconds even if the transfer still runs.
            TftpPeer.WaitFor(() => !transfer.IsListening, 8000);
            // Stops the client so its socket is released before the next test.
            client.StopListener();
            return transfer;
        }

        private static string ClientFolder() => Directory.CreateTempSubdirectory("tftpclient").FullName;

        [Fact]
        public void GetFile_WritesTheFileIntoPath()
        {
            using (ServedFolder served = new ServedFolder())
            {
                byte[] content = served.AddFile("bin1300.dat", 1300);
                string folder = ClientFolder();
                TFTPServerProcess transfer = Transfer(folder, true, served.Port, "bin1300.dat", false, 1, 512);
                Assert.False(transfer.CurrState.ErrorOccurred);
                Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "bin1300.dat")));

                // A host name is refused before any transfer is started.
                TFTPServer client = new TFTPServer(0, IPAddress.Loopback, folder);
                // Any transfer event here fails the test, so the FormatException must come before
                // a transfer is created.
                client.TFTPServerTransferEvent += (o, e) => Assert.Fail("a transfer was started");
                Assert.Throws<System.FormatException>(() => client.GetFile("localhost", served.Port, "bin1300.dat", false, 1, 512));
            }
        }

        [Fact]
        public void PutFile_SendsTheFileUnderItsBaseName()
        {
            using (ServedFolder served = new ServedFolder())
            {
                string local = Path.Combine(ClientFolder(), "up1300.dat");
                byte[] content = new byte[1300];
                new System.Random(3).NextBytes(content);
                File.WriteAllBytes(local, content);
                // PutFile gets the full local path, and the server stores the file under the base
                // name only. The client folder passed here is only the temp path.
                TFTPServerProcess transfer = Transfer(Path.GetTempPath(), false, served.Port, local, false, 1, 512);
                Assert.False(transfer.CurrState.ErrorOccurred);
                string stored = Path.Combine(served.Folder, "up1300.dat");
                // The server finishes writing on its own thread, so the test waits until the whole
                // 1300 bytes are there.
                TftpPeer.WaitFor(() => File.Exists(stored) && new FileInfo(stored).Length == 1300);
                Assert.Equal(content, File.ReadAllBytes(stored));
            }
        }

        [Fact]
        public void OackFirstOption_Counts_ForBlksizeAloneAndWithTsizeAndTimeout()
        {
            using (ServedFolder served = new ServedFolder())
            {
                byte[] content = served.AddFile("bin3000.dat", 3000);
                // The first pass asks for blksize 1024 alone with timeout 1. The second adds tsize
                // and timeout 3. With 1024-byte blocks, 3000 bytes go as 1024, 1024 and 952.
                foreach (bool tsize in new[] { false, true })
                {
                    string folder = ClientFolder();
                    Transfer(folder, true, served.Port, "bin3000.dat", tsize, tsize ? 3 : 1, 1024);
                    Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "bin3000.dat")));

                    string local = Path.Combine(folder, "up" + tsize + ".dat");
                    File.WriteAllBytes(local, content);
                    Transfer(folder, false, served.Port, local, tsize, tsize ? 3 : 1, 1024);
                    string stored = Path.Combine(served.Folder, "up" + tsize + ".dat");
                    TftpPeer.WaitFor(() => File.Exists(stored) && new FileInfo(stored).Length == 3000);
                    Assert.Equal(content, File.ReadAllBytes(stored));
                }
            }
        }

        [Fact]
        public void GetFile_FromASilentPort_EndsWithAnErrorAfterTimeoutSeconds()
        {
            // FreePort's probe socket is closed again, so nothing answers on that port. With
            // TimeoutSeconds set to 1 the client gives up and records an error containing
            // "Timeout".
            TFTPServerProcess transfer = Transfer(ClientFolder(), true, TftpPeer.FreePort(), "none.dat", false, 1, 512, 1);
            Assert.False(transfer.IsListening);
            Assert.True(transfer.CurrState.ErrorOccurred);
            Assert.Contains("Timeout", transfer.CurrState.ErrorMsg);
        }
    }
}
