// Stand-in for the transfer client "ascp", which cannot be had here. The "remote" host it logs in
// to is this machine: it copies the files itself, and reports what it did over the management
// port in the messages that Norbenor.Transfer's sessions parse. It reads the arguments that
// FileTransferSession.start and JobOrder.buildCommand write, and the NORBENOR_SCP_* variables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Norbenor.Transfer.Stubs
{
    /// <summary>One file to copy, and the byte range to copy (end -1: to the end of the file)</summary>
    internal class Item
    {
        public string source;
        public string target;
        public long startByte;
        public long endByte = -1;
    }

    internal static class Program
    {
        private const int ERR_SOURCE = 2;
        private const int ERR_CANCELLED = 3;
        private const int ERR_FILES_FAILED = 4;
        private const int ERR_LOGIN = 5;
        private const int ERR_HOST = 6;
        private const int ERR_CONNECTION = 7;

        private static readonly object sync = new object();
        private static readonly Queue<Item> queue = new Queue<Item>();
        private static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        private static Socket mgmt;
        private static Thread reader;
        private static volatile bool finishing;
        private static bool debug;

        // Shared with the thread that reads the management port, under sync
        private static long rateKbps = 10000;
        private static long minRateKbps;
        private static string adaptive = "Adaptive";
        private static long pacedBytes;
        private static TimeSpan pacedSince;
        private static bool cancelled;
        private static bool done;
        private static bool keepalive;

        private static long transferBytes;
        private static int passed;
        private static int failed;
        private static int skipped;

        private static int Main(string[] args)
        {
            int index = 1, count = 1, port = 0;
            string userStr = "", host = "", user = "", fileList = null, xferId = "", xferRetry = "0", destination = null;
            bool send = true;
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                string value = arg.Substring(arg.IndexOf('=') + 1);
                if (arg == "-C")
                {
                    string[] part = args[++i].Split(':');
                    index = int.Parse(part[0]);
                    count = int.Parse(part[1]);
                }
                else if (arg.StartsWith("-M")) port = int.Parse(arg.Substring(2));
                else if (arg == "-DD") debug = true;
                else if (arg == "-u") userStr = args[++i];
                else if (arg.StartsWith("--mode=")) send = value == "send";
                else if (arg.StartsWith("--host=")) host = value;
                else if (arg.StartsWith("--user=")) user = value;
                else if (arg.StartsWith("--file-list=")) fileList = value;
                else if (arg == "--keepalive") keepalive = true;
                else if (arg.StartsWith("--xfer-id=")) xferId = value;
                else if (arg.StartsWith("--xfer-retry=")) xferRetry = value;
                else destination = arg;
            }
            string[] listed = File.ReadAllLines(fileList).Where(line => line.Length > 0).ToArray();

            mgmt = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                mgmt.Connect(IPAddress.Loopback, port);
            }
            catch (SocketException e)
            {
                Console.Error.WriteLine("ascp: cannot connect to the management port " + port + ": " + e.Message);
                return ERR_CONNECTION;
            }
            reader = new Thread(readMgmt) { IsBackground = true };
            reader.Start();
            sendMessage("INIT");

            // Any host other than localhost or a loopback address ends the session with ERR_HOST
            // here, whereas the real client connects to the remote host.
            if (host != "localhost" && !(IPAddress.TryParse(host, out IPAddress address) && IPAddress.IsLoopback(address)))
            {
                return finish(ERR_HOST, "Host " + host + " cannot be reached: this stand-in serves this machine only");
            }
            // Any non-empty NORBENOR_SCP_PASS passes as a login, and the user name is never
            // checked, whereas the real client has the remote host authenticate the user.
            if (string.IsNullOrEmpty(System.Environment.GetEnvironmentVariable("NORBENOR_SCP_PASS")))
            {
                return finish(ERR_LOGIN, "Authentication failed for user " + user + ": no password");
            }

            List<Item> all = listed.SelectMany(path => expand(path, destination)).ToList();
            long preTransferBytes = 0;
            for (int k = index - 1; k < all.Count; k += count)
            {
                queue.Enqueue(all[k]);
                FileInfo info = new FileInfo(all[k].source);
                preTransferBytes += info.Exists ? info.Length : 0;
            }
            sendMessage("SESSION", "SessionId", Guid.NewGuid(), "UserStr", userStr, "XferId", xferId, "XferRetry", xferRetry,
                "Host", host, "User", user, "Direction", send ? "Send" : "Receive",
                "Source", string.Join(", ", listed), "Destination", destination,
                "Rate", rateKbps, "MinRate", minRateKbps, "Adaptive", adaptive,
                "Cookie", System.Environment.GetEnvironmentVariable("NORBENOR_SCP_COOKIE"),
                "Token", System.Environment.GetEnvironmentVariable("NORBENOR_SCP_TOKEN"),
                "PreTransferFiles", queue.Count, "PreTransferBytes", preTransferBytes);

            while (true)
            {
                Item item;
                lock (sync)
                {
                    while (queue.Count == 0 && keepalive && !done && !cancelled)
                    {
                        Monitor.Wait(sync);
                    }
                    if (cancelled)
                    {
                        return finish(ERR_CANCELLED, "Transfer cancelled by the user");
                    }
                    if (queue.Count == 0)
                    {
                        break;
                    }
                    item = queue.Dequeue();
                }
                copy(item);
            }
            if (failed > 0)
            {
                return finish(ERR_FILES_FAILED, failed + " of " + (passed + failed) + " files failed");
            }
            return finish(0, null);
        }

        /// <summary>The files of a source path, a directory's recursively, each with its place under destDir</summary>
        private static IEnumerable<Item> expand(string path, string destDir)
        {
            string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            if (!Directory.Exists(full))
            {
                return new[] { new Item { source = path, target = Path.Combine(destDir, Path.GetFileName(full)) } };
            }
            string parent = Path.GetDirectoryName(full);
            return Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories).OrderBy(file => file, StringComparer.Ordinal)
                .Select(file => new Item { source = file, target = Path.Combine(destDir, Path.GetRelativePath(parent, file)) });
        }

        /// <summary>Copies one file, or its range, in chunks no faster than the target rate</summary>
        private static void copy(Item item)
        {
            long written = 0;
            try
            {
                using (FileStream input = File.OpenRead(item.source))
                {
                    long size = input.Length;
                    long start = Math.Min(item.startByte, size);
                    long end = item.endByte < 0 ? size : Math.Max(start, Math.Min(item.endByte, size));
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(item.target)));
                    using (FileStream output = new FileStream(item.target, item.endByte < 0 && item.startByte == 0 ? FileMode.Create : FileMode.OpenOrCreate, FileAccess.Write))
                    {
                        input.Position = start;
                        output.Position = start;
                        sendStats("STATS", item, size, start, end, written);
                        byte[] buffer = new byte[65536];
                        while (start + written < end)
                        {
                            int read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, end - start - written));
                            output.Write(buffer, 0, read);
                            written += read;
                            lock (sync)
                            {
                                transferBytes += read;
                                pacedBytes += read;
                                // One kbps is one bit a millisecond.
                                double aheadMs;
                                while (!cancelled && rateKbps > 0 && (aheadMs = pacedBytes * 8.0 / rateKbps - (clock.Elapsed - pacedSince).TotalMilliseconds) > 0)
                                {
                                    Monitor.Wait(sync, TimeSpan.FromMilliseconds(aheadMs));
                                }
                                if (cancelled)
                                {
                                    return;
                                }
                            }
                            sendStats("STATS", item, size, start, end, written);
                        }
                        passed++;
                        sendStats("STOP", item, size, start, end, written);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                failed++;
                Console.Error.WriteLine(e.Message);
                sendMessage("FILEERROR", "File", item.source, "Code", ERR_SOURCE, "Description", e.Message);
            }
        }

        private static void sendStats(string type, Item item, long size, long start, long end, long written)
        {
            sendMessage(type, "File", item.source, "Size", size, "Written", written, "Bytescont", start == 0 ? written : 0,
                "StartByte", start, "EndByte", end, "TransferBytes", transferBytes, "FileBytes", transferBytes,
                "Elapsedusec", clock.Elapsed.Ticks / 10);
        }

        /// <summary>
        /// Ends the session: DONE with code 0, else ERROR with the code and description, which also
        /// goes to standard error. Then it closes its side of the connection and waits for the
        /// session to close the other, so that the session has read every message before the
        /// client exits.
        /// </summary>
        private static int finish(int code, string description)
        {
            object[] totals = { "TransferBytes", transferBytes, "FileBytes", transferBytes, "Elapsedusec", clock.Elapsed.Ticks / 10,
                "TransfersAttempted", passed + failed, "TransfersPassed", passed, "TransfersFailed", failed, "TransfersSkipped", skipped };
            if (code == 0)
            {
                sendMessage("DONE", totals);
            }
            else
            {
                sendMessage("ERROR", new object[] { "Code", code, "Description", description }.Concat(totals).ToArray());
                Console.Error.WriteLine(description);
            }
            finishing = true;
            mgmt.Shutdown(SocketShutdown.Send);
            reader.Join(TimeSpan.FromSeconds(10));
            return code;
        }

        /// <summary>Writes a management message: FASPMGR 2, the Type, then one Key: Value line a field pair, and an empty line</summary>
        private static void sendMessage(string type, params object[] fields)
        {
            StringBuilder text = new StringBuilder("FASPMGR 2\nType: ").Append(type).Append('\n');
            for (int i = 0; i < fields.Length; i += 2)
            {
                text.Append(fields[i]).Append(": ").Append(fields[i + 1]).Append('\n');
            }
            text.Append('\n');
            if (debug)
            {
                Console.Write("ascp: sending\n" + text);
            }
            lock (mgmt)
            {
                try
                {
                    mgmt.Send(new UTF8Encoding(false).GetBytes(text.ToString()));
                }
                catch (SocketException)
                {
                    connectionLost();
                }
            }
        }

        /// <summary>Reads the management messages of the session until the connection is lost</summary>
        private static void readMgmt()
        {
            Decoder decoder = new UTF8Encoding(false).GetDecoder();
            byte[] bytes = new byte[8192];
            char[] chars = new char[8193];
            string buffer = "";
            try
            {
                int read;
                while ((read = mgmt.Receive(bytes)) > 0)
                {
                    buffer += new string(chars, 0, decoder.GetChars(bytes, 0, read, chars, 0));
                    int end;
                    while ((end = buffer.IndexOf("\n\n")) != -1)
                    {
                        if (debug)
                        {
                            Console.Write("ascp: received\n" + buffer.Substring(0, end + 2));
                        }
                        handle(buffer.Substring(0, end).Split('\n').Where(line => line.Contains(':'))
                            .ToDictionary(line => line.Substring(0, line.IndexOf(':')).Trim(), line => line.Substring(line.IndexOf(':') + 1).Trim()));
                        buffer = buffer.Substring(end + 2);
                    }
                }
            }
            catch (SocketException)
            {
            }
            if (!finishing)
            {
                connectionLost();
            }
        }

        private static void connectionLost()
        {
            Console.Error.WriteLine("ascp: the management connection was lost");
            System.Environment.Exit(ERR_CONNECTION);
        }

        private static void handle(Dictionary<string, string> fields)
        {
            switch (fields["Type"])
            {
                case "RATE":
                    lock (sync)
                    {
                        rateKbps = long.Parse(fields["Rate"]);
                        minRateKbps = long.Parse(fields["MinRate"]);
                        adaptive = fields["Adaptive"];
                        pacedBytes = 0;
                        pacedSince = clock.Elapsed;
                        Monitor.PulseAll(sync);
                    }
                    sendMessage("NOTIFICATION", "Rate", rateKbps, "MinRate", minRateKbps, "Adaptive", adaptive);
                    break;
                case "CANCEL":
                    lock (sync)
                    {
                        cancelled = true;
                        Monitor.PulseAll(sync);
                    }
                    break;
                case "START":
                    List<Item> items = expand(fields["Source"], fields["Destination"]).ToList();
                    if (fields.TryGetValue("FileBytes", out string range))
                    {
                        string[] bounds = range.Split(':');
                        items.ForEach(item =>
                        {
                            item.startByte = bounds[0].Length == 0 ? 0 : long.Parse(bounds[0]);
                            item.endByte = bounds[1].Length == 0 ? -1 : long.Parse(bounds[1]);
                        });
                    }
                    lock (sync)
                    {
                        items.ForEach(queue.Enqueue);
                        Monitor.PulseAll(sync);
                    }
                    break;
                case "DONE":
                    lock (sync)
                    {
                        done = true;
                        if (!fields.TryGetValue("Operation", out string operation) || operation != "Linger")
                        {
                            skipped += queue.Count;
                            queue.Clear();
                        }
                        Monitor.PulseAll(sync);
                    }
                    break;
            }
        }
    }
}
