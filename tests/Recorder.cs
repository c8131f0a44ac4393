/*
 * Records each event handed to this listener in arrival order, so tests can wait for one and then
 * inspect it. Every read and write of the list takes its lock, and waitFor polls through waitUntil
 * until enough matching events exist.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace Norbenor.Transfer.Tests
{
    /// <summary>A listener that keeps every event, for the tests to wait on</summary>
    internal class Recorder : FileTransferListener
    {
        public readonly List<(TransferEvent evnt, SessionStats stats, FileStats file)> events = new List<(TransferEvent, SessionStats, FileStats)>();

        public void fileSessionEvent(TransferEvent evnt, SessionStats sessionStats, FileStats fileStats)
        {
            lock (events)
            {
                events.Add((evnt, sessionStats, fileStats));
            }
        }

        /// <summary>The events of these kinds, in order</summary>
        public List<(TransferEvent evnt, SessionStats stats, FileStats file)> of(params TransferEvent[] kinds)
        {
            lock (events)
            {
                // ToList runs inside the lock, so callers get a snapshot they can iterate while
                // more events keep arriving.
                return events.Where(e => kinds.Contains(e.evnt)).ToList();
            }
        }

        /// <summary>Waits for the count-th event of this kind and returns it</summary>
        public (TransferEvent evnt, SessionStats stats, FileStats file) waitFor(TransferEvent evnt, int count = 1)
        {
            waitUntil(() => of(evnt).Count >= count);
            // count is 1-based: count 2 returns the second matching event, at index 1.
            return of(evnt)[count - 1];
        }

        public static void waitUntil(Func<bool> condition)
        {
            Stopwatch clock = Stopwatch.StartNew();
            // Checks every 20 ms and gives up after 30 seconds.
            while (!condition() && clock.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(20);
            }
            // A last check means a timeout fails the test instead of returning silently.
            Assert.True(condition(), "timed out");
        }
    }
}
