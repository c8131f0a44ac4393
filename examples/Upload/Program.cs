/*
 * Uploads the source files named on the command line to one remote directory, prints a line for
 * each transfer event, and exits with 0 after SESSION_STOP or 1 after SESSION_ERROR. Main builds
 * the order, starts it through FaspManager with this object as the listener, then blocks on ended.
 * fileSessionEvent sets exitCode before it sets ended, so Main reads the final code once Wait
 * returns.
 */
using System;
using System.Linq;
using System.Threading;
using Norbenor.Transfer;

namespace UploadExample
{
    /// <summary>Uploads files and prints each event of the transfer</summary>
    internal class Upload : FileTransferListener
    {
        private readonly ManualResetEventSlim ended = new ManualResetEventSlim();
        private int exitCode;

        /// <summary>Arguments: client path, host, user, password, destination directory, source files</summary>
        private static int Main(string[] args)
        {
            // Five fixed arguments plus at least one source are needed; fewer gives the usage text
            // and exit code 2.
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: Upload CLIENT-PATH HOST USER PASSWORD DESTINATION-DIR SOURCE...");
                return 2;
            }
            Norbenor.Transfer.Environment.NorbenorScpPath = args[0];
            // Every argument from the sixth on is a source path, and args[4] is the only remote
            // path; the default XferParams asks for a single process.
            JobOrder order = new JobOrder(new LocalFileLocation(args.Skip(5).ToArray()),
                new RemoteFileLocation(args[1], args[2], args[3], args[4]), new XferParams());

            Upload listener = new Upload();
            new FaspManager().startTransfer(order, listener);
            // ended is set only on SESSION_ERROR or SESSION_STOP, so Main returns only after one
            // of them.
            listener.ended.Wait();
            return listener.exitCode;
        }

        public void fileSessionEvent(TransferEvent evnt, SessionStats sessionStats, FileStats fileStats)
        {
            // Events after the end are dropped, so a SESSION_STOP that follows a SESSION_ERROR
            // neither prints nor matters, and exitCode stays 1.
            if (ended.IsSet)
            {
                return;
            }
            Console.WriteLine(evnt + " " + (fileStats == null ? "-" : fileStats.name + " " + fileStats.writtenBytes + "/" + fileStats.sizeBytes + " bytes")
                + " session " + sessionStats.State);
            if (evnt == TransferEvent.SESSION_ERROR)
            {
                Console.WriteLine("error " + sessionStats.ErrorCode + ": " + sessionStats.ErrorDescription);
                exitCode = 1;
                ended.Set();
            }
            else if (evnt == TransferEvent.SESSION_STOP)
            {
                ended.Set();
            }
        }
    }
}
