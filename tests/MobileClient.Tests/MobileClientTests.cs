/*
 * Runs a MobileClient end to end against a relay process that RelayRun starts for each test.
 * RelayRun writes a record file, waits until the relay reports that it listens, then builds the
 * client, feeds its events into concurrent queues and starts its thread. Tests poll those queues,
 * or the relay's echoed output, through WaitFor. They then assert on the records passed on, the
 * request headers, the rejected-id exception, how often the relay accepted a connection, and which
 * records raise a message.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ARClientMobileRAW;
using Xunit;

namespace MobileClient.Tests
{
    /// <summary>
    /// Each test starts the stand-in relay (stubs/Relay) on loopback port 80 and runs a MobileClient against it.
    /// </summary>
    [Collection("Port 80")]
    public class MobileClientTests
    {
        static readonly string Car1 = "4711;B-MC 1234;52.520008;13.404954;2026-12-14T09:15:00;47;Tour 12";
        static readonly string Car2 = "4712;HH-AR 2092;53.551086;9.993682;2026-12-14T09:15:02;0;Pause Nord";

        /// <summary>
        /// The queues are filled from the relay's output-reader thread and the client's thread
        /// while the test thread reads them, so they are concurrent collections.
        /// </summary>
        sealed class RelayRun : IDisposable
        {
            readonly Process relay;
            readonly string records = Path.GetTempFileName();
            public readonly ConcurrentQueue<string> RelayOutput = new();
            public readonly ConcurrentQueue<string> Cars = new();
            public readonly ConcurrentQueue<string> Messages = new();
            /// <summary>
            /// TrySetResult keeps only the first exception the client raises; later ones are
            /// ignored.
            /// </summary>
            public readonly TaskCompletionSource<Exception> ClientException = new();
            public readonly ARClientMobileRAW.MobileClient Client;

            public RelayRun(string id, bool alleFahrzeuge, bool raiseDataRecivedMessageOnce)
            {
                // The short line stands between the records as a keep-alive would.
                File.WriteAllLines(records, new[] { Car1, "ping", Car2 });
                // The relay gets the record file path and the id it accepts; the tests pass "XYZ"
                // to the client to get a refusal.
                var info = new ProcessStartInfo("dotnet", $"Relay.dll \"{records}\" ABC") { WorkingDirectory = AppContext.BaseDirectory, RedirectStandardOutput = true };
                relay = Process.Start(info);
                var listening = new TaskCompletionSource();
                // The handler is attached before BeginOutputReadLine, so no relay line is missed,
                // including the listening line.
                relay.OutputDataReceived += (s, e) => { if (e.Data == null) return; RelayOutput.Enqueue(e.Data); if (e.Data.StartsWith("Relay hört auf")) listening.TrySetResult(); };
                relay.BeginOutputReadLine();
                // The client is built only after this line, so its first connect finds a listener.
                Assert.True(listening.Task.Wait(TimeSpan.FromSeconds(20)), "Relay started");

                // The version 2.92 given here comes back in the relay output as the header
                // "cversion: 2.92".
                Client = new ARClientMobileRAW.MobileClient(id, new Version(2, 92), "127.0.0.1", alleFahrzeuge, raiseDataRecivedMessageOnce);
                Client.MessageRecived += (s, e) => Messages.Enqueue(s.ToString());
                Client.CarReceived += (ref string c) => Cars.Enqueue(c);
                Client.ClientException += ex => ClientException.TrySetResult(ex);
                Client.StartThread();
            }

            /// <summary>
            /// Polls every 20 ms for up to 25 s, then asserts once more, so a timeout fails the
            /// test instead of hanging it.
            /// </summary>
            public void WaitFor(Func<bool> condition)
            {
                var watch = Stopwatch.StartNew();
                while (!condition() && watch.ElapsedMilliseconds < 25000) Thread.Sleep(20);
                Assert.True(condition());
            }

            /// <summary>
            /// Each accepted connection prints this line once, so a count above 1 means the client
            /// reconnected.
            /// </summary>
            public int Connections => RelayOutput.Count(l => l == "Verbindung angenommen.");

            public void Dispose()
            {
                Client.Dispose();
                relay.Kill();
                // The relay has exited before its record file is deleted.
                relay.WaitForExit();
                File.Delete(records);
            }
        }

        /// <summary>
        /// The alleFahrzeuge flag reaches the relay as "-1" for true and "0" for false.
        /// </summary>
        [Theory]
        [InlineData(true, "-1")]
        [InlineData(false, "0")]
        public void SendsRequestHeadersAndPassesOnRecordsInOrder(bool alleFahrzeuge, string sent)
        {
            using var run = new RelayRun("ABC", alleFahrzeuge, false);
            run.WaitFor(() => run.Cars.Count == 2);

            // Only the two records arrive, in file order; the short line between them is not
            // passed on as a car.
            Assert.Equal(new[] { Car1, Car2 }, run.Cars);
            Assert.Contains("Request: arid: ABC", run.RelayOutput);
            Assert.Contains("Request: cversion: 2.92", run.RelayOutput);
            Assert.Contains("Request: srvtype: 1", run.RelayOutput);
            Assert.Contains("Request: alle_Fahrzeuge: " + sent, run.RelayOutput);
        }

        [Fact]
        public async Task UnknownIdGivesIDExceptionAndNoReconnect()
        {
            using var run = new RelayRun("XYZ", true, false);
            Exception exception = await run.ClientException.Task.WaitAsync(TimeSpan.FromSeconds(20));
            // Gives the client 1.5 s in which a reconnect would show up; one connection proves it
            // did not retry.
            await Task.Delay(1500);

            Assert.IsType<IDException>(exception);
            Assert.Equal(1, run.Connections);
        }

        [Fact]
        public void DisposeWhileReadingEndsWithoutReconnect()
        {
            using var run = new RelayRun("ABC", true, false);
            run.WaitFor(() => run.Cars.Count == 2);
            run.Client.Dispose();
            run.WaitFor(() => run.Messages.Contains("Thread wird NICHT neugestartet, weil der MobileClient disposed wird!"));
            Thread.Sleep(1500);

            Assert.Equal(1, run.Connections);
        }

        [Fact]
        public void RecordMessagesStopAfterFirstRecordOnlyWithFlag()
        {
            // Both cases run one after another, and each run is disposed before the next binds
            // port 80; with the flag only the first record raises a message.
            foreach (bool once in new[] { false, true })
            {
                using var run = new RelayRun("ABC", true, once);
                run.WaitFor(() => run.Cars.Count == 2);

                Assert.Contains("Zeile gelesen:\r\n" + Car1, run.Messages);
                Assert.Equal(!once, run.Messages.Contains("Zeile gelesen:\r\n" + Car2));
            }
        }
    }
}
