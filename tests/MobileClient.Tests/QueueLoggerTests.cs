/*
 * Checks QueueLogger, which writes queued entries to a file between a -Start- line and an -Ende-
 * line. A plain string gets a bracketed time prefix. A LogMessage with a null time is written
 * bare, and an empty one is dropped. Entries queued from two threads at once all arrive, each
 * thread's in its own order.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using MobileClientRAWTest.Classes;
using MobileClientRAWTest.DataModels;
using Xunit;

namespace MobileClient.Tests
{
    public class QueueLoggerTests
    {
        [Fact]
        public void WritesTimedUntimedAndSkipsEmptyBetweenStartAndEnde()
        {
            string path = Path.GetTempFileName();
            try
            {
                var logger = new QueueLogger(path);
                logger.Start();
                logger.AddToQueue("mit Zeit");
                logger.AddToQueue(new LogMessage(null, "ohne Zeit"));
                logger.AddToQueue(new LogMessage(null, ""));
                // The file is read only after Stop, when the -Ende- line and every queued entry
                // are on disk.
                logger.Stop();

                string[] lines = File.ReadAllLines(path);
                int start = Array.FindIndex(lines, l => l.Contains("-Start-"));
                Assert.Matches(@"^\[[^\]]+\]: mit Zeit$", lines[start + 1]);
                Assert.Equal("ohne Zeit", lines[start + 2]);
                Assert.Contains("-Ende-", lines[start + 3]);
                // Four lines from -Start- to the end show that the empty message wrote no line and
                // that nothing follows -Ende-.
                Assert.Equal(start + 4, lines.Length);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void WritesEveryEntryQueuedFromTwoThreadsInItsOrder()
        {
            string path = Path.GetTempFileName();
            try
            {
                var logger = new QueueLogger(path);
                logger.Start();
                // Like the client's thread and the main thread in the program.
                var threads = Enumerable.Range(0, 2).Select(t => new Thread(() => { for (int i = 0; i < 100000; i++) logger.AddToQueue(t + ":" + i); })).ToList();
                threads.ForEach(thread => thread.Start());
                threads.ForEach(thread => thread.Join());
                logger.Stop();

                // Keeps only the time-stamped lines and cuts the prefix up to "]: ", leaving the
                // bare "thread:index" text.
                string[] entries = File.ReadAllLines(path).Where(l => l.StartsWith("[")).Select(l => l.Substring(l.IndexOf("]: ") + 3)).ToArray();
                Assert.Equal(200000, entries.Length);
                for (int t = 0; t < 2; t++)
                    Assert.Equal(Enumerable.Range(0, 100000).Select(i => t + ":" + i), entries.Where(e => e.StartsWith(t + ":")));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
