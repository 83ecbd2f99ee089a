/*
 * Starts the built console program as a child process with id ABC while no relay is reachable, and
 * waits until it prints a MobileClientException line. It then sends Enter to end it and checks the
 * dated log file it wrote.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace MobileClient.Tests
{
    [Collection("Port 80")]
    public class ProgramTests
    {
        [Fact]
        public async Task RunsWithoutRelayEndsOnEnterAndWritesDatedLog()
        {
            // The log name is today's date as dd.MM.yyyy in the app directory; it is deleted first
            // so that only this run's lines are checked.
            string logPath = AppContext.BaseDirectory + @"\" + DateTime.Now.ToString("dd.MM.yyyy") + " Log.txt";
            File.Delete(logPath);
            var info = new ProcessStartInfo("dotnet", "MobileClientRAWTest.dll id=ABC")
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The invariant culture's short date holds slashes.
            info.Environment["DOTNET_SYSTEM_GLOBALIZATION_INVARIANT"] = "1";
            using var program = Process.Start(info);
            var exceptionShown = new TaskCompletionSource();
            program.OutputDataReceived += (s, e) => { if (e.Data?.StartsWith("MobileClientException: ") == true) exceptionShown.TrySetResult(); };
            program.BeginOutputReadLine();
            // After 30 s WaitAsync throws a TimeoutException, which fails the test.
            await exceptionShown.Task.WaitAsync(TimeSpan.FromSeconds(30));
            // An empty input line makes the program end.
            program.StandardInput.WriteLine();
            Assert.True(program.WaitForExit(30000));

            string log = File.ReadAllText(logPath);
            Assert.Contains("-Start-", log);
            // \r? lets each anchored line match whether the log uses CRLF or LF endings.
            Assert.Matches(@"(?m)^Systeminformationen:\r?$", log);
            Assert.Matches(@"(?m)^\[[^\]]+\]: Führe Connect auf ""peer1.vehicle-relay.example"" auf Port ""80""\.\.\.\r?$", log);
            Assert.Matches(@"(?m)^\[[^\]]+\]: MobileClientException: .+$", log);
            Assert.Contains("]: TCP-Client wurde geschlossen.", log);
            // The log must end with the -Ende- line of dashes and its newline, so nothing is
            // written after it.
            Assert.Matches(@"-Ende-+\r?\n$", log);
        }
    }
}
