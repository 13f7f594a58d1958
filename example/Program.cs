/*
 * Runs the TFTPUtil server or client from the command line, with usage in the comment above
 * Program. `serve` starts a TFTPServer's listener on a background thread and stops it when Enter
 * is pressed. `get` and `put` build a client-side TFTPServer and start one transfer. They then
 * poll the TFTPServerProcess handed on by TFTPServerTransferEvent until it stops listening. Its
 * state sets the exit code.
 */
using System;
using System.Net;
using System.Threading;
using TFTPUtil;

// serve <folder> <port>: serves the folder on 127.0.0.1 until Enter is pressed.
// get <host> <port> <file> <folder>: downloads the file into the folder.
// put <host> <port> <file>: uploads the file under its base name.
class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 3 && args[0] == "serve")
        {
            // The arguments follow the order ServedFolder in the tests uses: port, folder, logging
            // level, event level, access mode, options allowed, two further values, timeout 10, a
            // "text file" log written to tftputil.log, no blocked address, and the loopback
            // address.
            TFTPServer server = new TFTPServer(int.Parse(args[2]), args[1], "Info", "Info", "Read and Write", true, true, 1, 10,
                                               new string[] { "text file", "tftputil.log" }, "", IPAddress.Loopback);
            server.TFTPServerEvent += (o, e) => Console.WriteLine(e.EventString);
            // StartListener runs on its own thread so the main thread can wait in ReadLine. The
            // thread is a background one, so it does not keep the process alive.
            Thread listener = new Thread(server.StartListener);
            listener.IsBackground = true;
            listener.Start();
            Console.ReadLine();
            server.StopListener();
            return 0;
        }

        if ((args.Length == 5 && args[0] == "get") || (args.Length == 4 && args[0] == "put"))
        {
            // Port 0 with the three-argument constructor makes a client. For `get` the folder is
            // where the file lands. `put` passes "." as the folder.
            TFTPServer client = new TFTPServer(0, IPAddress.Loopback, args.Length == 5 ? args[4] : ".");
            TFTPServerProcess transfer = null;
            client.TFTPServerEvent += (o, e) => Console.WriteLine(e.EventString);
            // The transfer runs on its own process object, and this handler is the only way the
            // program obtains it.
            client.TFTPServerTransferEvent += (o, e) => transfer = e.NewProcess;
            // The flags after the file name request tsize, a timeout of 1 and a block size of 512.
            // The host must be an IP address, since the tests show a host name throws
            // FormatException.
            if (args[0] == "get")
                client.GetFile(args[1], int.Parse(args[2]), args[3], true, 1, 512);
            else
                client.PutFile(args[1], int.Parse(args[2]), args[3], true, 1, 512);
            while (transfer.IsListening)
                Thread.Sleep(100);
            // A missing state or an error gives exit code 1; a clean transfer gives 0.
            return transfer.CurrState == null || transfer.CurrState.ErrorOccurred ? 1 : 0;
        }

        Console.WriteLine("usage: serve <folder> <port> | get <host> <port> <file> <folder> | put <host> <port> <file>");
        return 1;
    }
}
