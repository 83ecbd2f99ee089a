using System;
using System.IO;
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
                logger.Stop();

                string[] lines = File.ReadAllLines(path);
                int start = Array.FindIndex(lines, l => l.Contains("-Start-"));
                Assert.Matches(@"^\[[^\]]+\]: mit Zeit$", lines[start + 1]);
                Assert.Equal("ohne Zeit", lines[start + 2]);
                Assert.Contains("-Ende-", lines[start + 3]);
                Assert.Equal(start + 4, lines.Length);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
