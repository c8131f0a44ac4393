/*
 * Runs complete transfers through FaspManager against a client executable found next to the test
 * binaries and checks files, events and statistics. Each test makes its own temporary directory
 * holding both the source files and the destination, so results can be compared byte for byte and
 * Dispose removes everything. Recorder collects events from the background session, and its
 * waitFor and waitUntil block the test until the expected event or condition appears. Tests cover
 * upload, download, per-file and session failures, several processes, and control calls (setRate,
 * addSource, stop, stopWhenIdle, cancel, close) on a running session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Norbenor.Transfer.Tests
{
    /// <summary>Each transfer job, end to end, through FaspManager and the stand-in client</summary>
    public class TransferJobTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory("norbenor-").FullName;
        private readonly string dest;
        private readonly Recorder recorder = new Recorder();

        public TransferJobTests()
        {
            dest = Path.Combine(dir, "dest");
            // Every transfer started afterwards runs this client, unless a test overrides the
            // path, as missingClientThrowsAndDeletesTheFileList does.
            Environment.NorbenorScpPath = Path.Combine(AppContext.BaseDirectory, "ascp");
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        private string source(string name, int size)
        {
            string path = Path.Combine(dir, name);
            byte[] bytes = new byte[size];
            // Seeding with the size makes the content repeatable, so equal sizes give equal bytes.
            new Random(size).NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private JobOrder upload(XferParams xferParams, params string[] sources)
        {
            return new JobOrder(new LocalFileLocation(sources), new RemoteFileLocation("localhost", "me", "secret", dest), xferParams);
        }

        private void assertCopied(string path)
        {
            // Compares the source with the file of the same name directly under dest.
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(dest, Path.GetFileName(path))));
        }

        private List<FileTransferSession> start(JobOrder order)
        {
            return new FaspManager().startTransfer(order, recorder);
        }

        [Fact]
        public void uploadCopiesEachFile()
        {
            string a = source("a.bin", 100000), b = source("two words.bin", 3000);
            JobOrder order = upload(new XferParams(), a, b);
            start(order);

            SessionStats stats = recorder.waitFor(TransferEvent.SESSION_STOP).stats;
            assertCopied(a);
            assertCopied(b);
            // Only the listed kinds are kept, so any other events do not affect the expected
            // order: connect, start, then a start/stop pair for each file, then stop.
            Assert.Equal(new[] { TransferEvent.CONNECTING, TransferEvent.SESSION_START, TransferEvent.FILE_START, TransferEvent.FILE_STOP,
                TransferEvent.FILE_START, TransferEvent.FILE_STOP, TransferEvent.SESSION_STOP },
                recorder.of(TransferEvent.CONNECTING, TransferEvent.SESSION_START, TransferEvent.FILE_START, TransferEvent.FILE_STOP,
                    TransferEvent.SESSION_STOP).Select(e => e.evnt));
            // Files finish in the order they were given.
            Assert.Equal(new[] { a, b }, recorder.of(TransferEvent.FILE_STOP).Select(e => e.file.name));
            Assert.Equal(2UL, stats.FilesComplete);
            // 100000 + 3000 = 103000 bytes.
            Assert.Equal(103000UL, stats.TotalTransferredBytes);
            Assert.Equal(SessionState.FINISHED, stats.State);
            // The file list is deleted after the session ends and not necessarily before
            // SESSION_STOP is seen, hence the polling.
            Recorder.waitUntil(() => !File.Exists(order.getSource().TempFileName));
        }

        [Fact]
        public void downloadCopiesWithCookieAndToken()
        {
            string a = source("a.bin", 5000);
            // For a download the remote path is the source file itself, and the local location is
            // the destination directory.
            JobOrder order = new JobOrder(new RemoteFileLocation("127.0.0.1", "me", "secret", a), new LocalFileLocation(dest),
                new XferParams { cookie = "cookie-1", token = "token-1" });
            FileTransferSession session = Assert.Single(start(order));

            SessionStats stats = recorder.waitFor(TransferEvent.SESSION_STOP).stats;
            assertCopied(a);
            Assert.Equal("Receive", stats.Direction);
            Assert.False(session.isUpload());
            Assert.Equal("cookie-1", stats.Cookie);
            Assert.Equal("token-1", stats.Token);
        }

        [Fact]
        public void missingSourceFailsItsFile()
        {
            // The client writes a line to standard error for each file, more than a pipe holds.
            string[] missing = Enumerable.Range(0, 2000).Select(i => Path.Combine(dir, "missing-" + i + ".bin")).ToArray();
            // The destination is never needed, because every source is missing.
            JobOrder order = upload(new XferParams(), missing);
            start(order);

            FileStats file = recorder.waitFor(TransferEvent.FILE_ERROR).file;
            Assert.Equal(missing[0], file.name);
            // Each missing file fails with code 2, and the description names the file.
            Assert.Equal(2, file.errCode);
            Assert.Contains("missing-0.bin", file.errDescription);
            SessionStats stats = recorder.waitFor(TransferEvent.SESSION_ERROR).stats;
            // All 2000 files are counted as failed, both in FilesFailed and TransfersFailed.
            Assert.Equal(2000UL, stats.FilesFailed);
            Assert.Equal(2000, stats.TransfersFailed);
            Assert.Equal(0, stats.TransfersPassed);
            // The client's exit after its ERROR message raises no second SESSION_ERROR.
            Recorder.waitUntil(() => !File.Exists(order.getSource().TempFileName));
            // Gives any second SESSION_ERROR time to arrive before asserting that there is only
            // one.
            Thread.Sleep(500);
            Assert.Single(recorder.of(TransferEvent.SESSION_ERROR));
        }

        [Fact]
        public void emptyPasswordEndsTheSession()
        {
            // An empty password makes the client fail authentication before it creates the
            // destination directory.
            JobOrder order = new JobOrder(new LocalFileLocation(source("a.bin", 10)), new RemoteFileLocation("localhost", "me", "", dest), new XferParams());
            FileTransferSession session = Assert.Single(start(order));

            SessionStats stats = recorder.waitFor(TransferEvent.SESSION_ERROR).stats;
            Assert.Equal(SessionState.FAILED, stats.State);
            Assert.Contains("Authentication failed", stats.ErrorDescription);
            Assert.False(Directory.Exists(dest));
        }

        [Fact]
        public void missingClientThrowsAndDeletesTheFileList()
        {
            // The path points to no executable, so starting the process fails.
            Environment.NorbenorScpPath = Path.Combine(dir, "no-client");
            JobOrder order = upload(new XferParams(), source("a.bin", 10));

            Assert.Throws<FaspManagerException>(() => start(order));
            // The file list written before the launch is removed even though startTransfer threw.
            Assert.False(File.Exists(order.getSource().TempFileName));
        }

        [Fact]
        public void twoProcessesShareTheFiles()
        {
            string[] sources = { source("a.bin", 1000), source("b.bin", 2000), source("c.bin", 3000) };
            // Two processes give two sessions that split the three sources.
            List<FileTransferSession> sessions = start(upload(new XferParams { nbProcesses = 2 }, sources));

            Assert.Equal(2, sessions.Count);
            recorder.waitFor(TransferEvent.SESSION_STOP, 2);
            Array.ForEach(sources, assertCopied);
            // The first session takes two files and the second takes one.
            Assert.Equal(new[] { 2UL, 1UL }, sessions.Select(s => s.getSessionStats().FilesComplete));
            // Both sessions share one transfer id.
            Assert.Equal(1, sessions.Select(s => s.getXferId()).Distinct().Count());
        }

        [Fact]
        public void setRateChangesTheRunningTransfer()
        {
            FileTransferSession session = Assert.Single(start(upload(new XferParams(), source("a.bin", 1000000))));
            // Waiting for FILE_START makes sure the transfer is running before the rate changes.
            recorder.waitFor(TransferEvent.FILE_START);

            session.setRate(40000, 100, Policy.FIXED);
            // The change is confirmed by a RATE_MODIFICATION event carrying the new target,
            // minimum and policy.
            SessionStats stats = recorder.waitFor(TransferEvent.RATE_MODIFICATION).stats;
            Assert.Equal(40000UL, stats.TargetRateKbps);
            Assert.Equal(100UL, stats.MinRateKbps);
            Assert.Equal(Policy.FIXED, stats.Policy);
            recorder.waitFor(TransferEvent.SESSION_STOP);
        }

        [Fact]
        public void sessionRefusesWhatItCannotDoNow()
        {
            FileTransferSession session = Assert.Single(start(upload(new XferParams(), source("a.bin", 1000))));

            // Called at once after start, without waiting for any event; setRate, addSource and
            // stop are all refused here, while a session with persist accepts stop in
            // stopEndsPersistentSession.
            Assert.Throws<FaspManagerException>(() => session.setRate(100, 0, Policy.FAIR));
            Assert.Throws<FaspManagerException>(() => session.addSource(source("b.bin", 10), dest, 0, 0));
            Assert.Throws<FaspManagerException>(() => session.stop());
            recorder.waitFor(TransferEvent.SESSION_STOP);
            // Once the session has stopped, setRate is still refused.
            Assert.Throws<FaspManagerException>(() => session.setRate(100, 0, Policy.FAIR));
        }

        [Fact]
        public void cancelEndsTheRunningTransfer()
        {
            FileTransferSession session = Assert.Single(start(upload(new XferParams(), source("a.bin", 2000000))));
            recorder.waitFor(TransferEvent.FILE_START);

            // The 2000000-byte file is still in flight, so it never reaches FILE_STOP.
            session.cancel();
            SessionStats stats = recorder.waitFor(TransferEvent.SESSION_ERROR).stats;
            Assert.Equal(SessionState.FAILED, stats.State);
            Assert.Contains("cancelled", stats.ErrorDescription);
            Assert.Empty(recorder.of(TransferEvent.FILE_STOP));
        }

        [Fact]
        public void persistentSessionTakesAddedSourcesUntilIdle()
        {
            string a = source("a.bin", 3000), b = source("b.bin", 1000);
            // A persistent session starts with no sources; added files only go in after
            // SESSION_START.
            FileTransferSession session = Assert.Single(start(upload(new XferParams { persist = true })));
            session.setPersistent(true);
            recorder.waitFor(TransferEvent.SESSION_START);

            session.addSource(a, dest, 0, 0);
            // Sends bytes 100 up to 600 of b, which is 500 bytes written at offset 100 of the
            // destination file.
            session.addSource(b, dest, 100, 600);
            // The session ends by itself once both queued files are done.
            session.stopWhenIdle();
            recorder.waitFor(TransferEvent.SESSION_STOP);
            assertCopied(a);
            Assert.Equal(File.ReadAllBytes(b).Skip(100).Take(500), File.ReadAllBytes(Path.Combine(dest, "b.bin")).Skip(100));
            FileStats range = recorder.of(TransferEvent.FILE_STOP)[1].file;
            // The second FILE_STOP belongs to b and records the requested range.
            Assert.Equal((b, 100L, 600L), (range.name, range.startByte, range.endByte));
        }

        [Fact]
        public void stopEndsPersistentSession()
        {
            FileTransferSession session = Assert.Single(start(upload(new XferParams { persist = true })));
            recorder.waitFor(TransferEvent.SESSION_START);

            session.stop();
            // An explicit stop of a persistent session ends it as FINISHED, not FAILED.
            Assert.Equal(SessionState.FINISHED, recorder.waitFor(TransferEvent.SESSION_STOP).stats.State);
        }

        [Fact]
        public void closeFailsTheRunningTransfer()
        {
            FileTransferSession session = Assert.Single(start(upload(new XferParams(), source("a.bin", 2000000))));
            recorder.waitFor(TransferEvent.FILE_START);

            // Closing while the file is still being sent ends the session with an error and fails
            // the file.
            session.close();
            var closed = recorder.waitFor(TransferEvent.SESSION_ERROR);
            Assert.Equal(FileState.FAILED, closed.file.state);
            // The session's own state turns FAILED after the event has arrived, so it is polled.
            Recorder.waitUntil(() => session.getState() == SessionState.FAILED);
            Assert.Contains("management connection was lost", session.getErrDescription());
        }
    }
}
