/*
 * Checks how FileTransferSession turns management-message text into recorded events and
 * statistics, and how JobOrder and EscapeArguments build the client's arguments. The constructor
 * builds a session whose transfer id is fixed, so each parsing test can feed raw text to
 * processReadData and read what Recorder captured. The last two tests work without a running
 * client. xUnit builds a new instance for each test, so every test starts with an empty recorder
 * and a new session.
 */
using System;
using System.IO;
using Xunit;

namespace Norbenor.Transfer.Tests
{
    /// <summary>The session's parsing of management messages, and the client's command line</summary>
    public class SessionTests
    {
        private readonly Recorder recorder = new Recorder();
        private readonly Guid xferId = Guid.NewGuid();
        private readonly FileTransferSession session;
        /// <summary>
        /// Tick count taken before the session exists, the lower bound for its start time.
        /// </summary>
        private readonly int created = System.Environment.TickCount;

        public SessionTests()
        {
            JobOrder order = new JobOrder(new LocalFileLocation("/a"), new RemoteFileLocation("localhost", "u", "p", "/d"), new XferParams());
            session = new FileTransferSession(order, recorder, "id", false);
            // Fixing the id lets messages that quote this Guid be accepted and messages with
            // another Guid be refused.
            session.setXferId(xferId);
            session.setFM(new FaspManager());
        }

        [Fact]
        public void messageSplitOverTwoChunksIsProcessedWhenComplete()
        {
            // No blank line has arrived yet, so nothing is emitted until the rest of the message
            // comes.
            session.processReadData("FASPMGR 2\nType: STATS\nFile: /a\nSize: 10\nWri");
            Assert.Empty(recorder.events);
            // The blank line completes the first message; the trailing "FASPMGR 2\nType: ST" is
            // incomplete and must stay buffered, so exactly one event is expected.
            session.processReadData("tten: 4\nElapsedusec: 5000000\n\nFASPMGR 2\nType: ST");

            var (evnt, _, file) = Assert.Single(recorder.events);
            // The first STATS for a file is reported as FILE_START.
            Assert.Equal(TransferEvent.FILE_START, evnt);
            Assert.Equal("/a", file.name);
            Assert.Equal(10, file.sizeBytes);
            Assert.Equal(4, file.writtenBytes);
            // Elapsedusec is in microseconds: 5000000 / 1000 = 5000 ms.
            Assert.Equal(5000, session.getTotalElapsedMs());
            Assert.InRange(session.getStartTime(), created, System.Environment.TickCount);
        }

        [Fact]
        public void lineWithoutColonDropsItsMessage()
        {
            // The "garbage" line has no colon, so the whole first message is discarded and only
            // the message for /b yields an event.
            session.processReadData("FASPMGR 2\nType: STATS\nFile: /a\ngarbage\n\nFASPMGR 2\nType: STATS\nFile: /b\n\n");

            Assert.Equal("/b", Assert.Single(recorder.events).file.name);
        }

        [Fact]
        public void xferIdOfAnotherTransferThrows()
        {
            session.processReadData("FASPMGR 2\nType: SESSION\nXferId: " + xferId + "\n\n");
            Assert.Equal(TransferEvent.SESSION_START, Assert.Single(recorder.events).evnt);

            // A SESSION message whose XferId differs from the one set in the constructor raises
            // FaspManagerException.
            Assert.Throws<FaspManagerException>(() => session.processReadData("FASPMGR 2\nType: SESSION\nXferId: " + Guid.NewGuid() + "\n\n"));
        }

        [Fact]
        public void codeAndDescriptionGoToTheFileInFileErrorAndToTheSessionInError()
        {
            session.processReadData("FASPMGR 2\nType: STATS\nFile: /a\nSize: 10\n\n");
            session.processReadData("FASPMGR 2\nType: FILEERROR\nFile: /a\nCode: 2\nDescription: gone\n\n");
            session.processReadData("FASPMGR 2\nType: ERROR\nCode: 5\nDescription: denied\n\n");

            // Event 0 is the FILE_START from the STATS message, so the FILEERROR is event 1 and
            // the ERROR is event 2.
            var fileError = recorder.events[1];
            Assert.Equal(TransferEvent.FILE_ERROR, fileError.evnt);
            Assert.Equal(FileState.FAILED, fileError.file.state);
            Assert.Equal(2, fileError.file.errCode);
            Assert.Equal("gone", fileError.file.errDescription);
            // The file's code does not reach the session statistics.
            Assert.Equal(0, fileError.stats.ErrorCode);
            var error = recorder.events[2];
            Assert.Equal(TransferEvent.SESSION_ERROR, error.evnt);
            Assert.Equal(SessionState.FAILED, error.stats.State);
            Assert.Equal(5, error.stats.ErrorCode);
            Assert.Equal("denied", error.stats.ErrorDescription);
            // The session error event still carries the last file's stats, including its
            // description.
            Assert.Equal("gone", error.file.errDescription);
        }

        [Fact]
        public void tagsReachSessionStats()
        {
            session.processReadData("FASPMGR 2\nType: SESSION\nTags: {\"job\": {\"n\": 7}}\n\n");

            // The Tags value is parsed as JSON and can be indexed by key.
            Assert.Equal(7, (int)session.getSessionStats().Tags["job"]["n"]);
        }

        [Fact]
        public void escapeArgumentsQuotesWhatTheCommandLineWouldSplit()
        {
            // Arguments with a space or a quote are wrapped in quotes and inner quotes become \";
            // a trailing backslash inside quotes is doubled so it cannot escape the closing quote;
            // "a\" has no space and stays as is; the empty string becomes "".
            Assert.Equal("plain \"two words\" \"say \\\"hi\\\"\" \"dir name\\\\\" a\\ \"\"",
                FileTransferSession.EscapeArguments("plain", "two words", "say \"hi\"", "dir name\\", "a\\", ""));
            Assert.Throws<ArgumentNullException>(() => FileTransferSession.EscapeArguments("a", null));
            // Line breaks cannot be carried in one argument, so \n and \r are refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => FileTransferSession.EscapeArguments("a\nb"));
            Assert.Throws<ArgumentOutOfRangeException>(() => FileTransferSession.EscapeArguments("a\rb"));
        }

        [Fact]
        public void buildCommandListsTheSourcesAndNamesTheRemoteSide()
        {
            Guid id = Guid.NewGuid();
            JobOrder upload = new JobOrder(new LocalFileLocation("/x/a", "/x/b c"), new RemoteFileLocation("h", "u", "p", "/dest"),
                new XferParams { persist = true });
            // The password "p" does not appear in the arguments; persist adds --keepalive, and the
            // destination path comes last.
            var uploadArgs = upload.buildCommand(id, 3);
            string uploadList = upload.getSource().TempFileName;
            Assert.Equal(new[] { "--mode=send", "--host=h", "--user=u", "--file-list=" + uploadList, "--keepalive",
                "--xfer-id=" + id, "--xfer-retry=3", "/dest" }, uploadArgs);
            // The file list holds one source per line, unquoted even when it contains a space.
            Assert.Equal(new[] { "/x/a", "/x/b c" }, File.ReadAllLines(uploadList));
            upload.cleanup();
            Assert.False(File.Exists(uploadList));

            JobOrder download = new JobOrder(new RemoteFileLocation("h2", "u2", "p2", "/r/a"), new LocalFileLocation("/local"), new XferParams());
            Assert.False(download.isUpload());
            // A download switches the mode to recv and lists the remote path; without persist
            // there is no --keepalive.
            var downloadArgs = download.buildCommand(id, 0);
            Assert.Equal(new[] { "--mode=recv", "--host=h2", "--user=u2", "--file-list=" + download.getSource().TempFileName,
                "--xfer-id=" + id, "--xfer-retry=0", "/local" }, downloadArgs);
            Assert.Equal(new[] { "/r/a" }, File.ReadAllLines(download.getSource().TempFileName));
            download.cleanup();
        }
    }
}
