// Stand-in for the vehicle relay (peer1.vehicle-relay.example), which cannot be had here. It does
// only what MobileClient.threadConnect and readInput send and expect.
//   dotnet run --project stubs/Relay -- <records file> <id>...
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Relay
{
    /// <summary>
    /// Listens on loopback port 80 and serves each connection on its own background thread: it
    /// reads request lines up to the first empty one and keeps the last "arid: " value. It then
    /// answers with a chunked HTTP 200 and sends "err" if that id was not passed on the command
    /// line. Otherwise it sends "ok", every records line, then "ping" every ten seconds until a
    /// write fails.
    /// </summary>
    public class Program
    {
        const int PORT = 80;
        const int PING_INTERVAL_MS = 10000;
        static string[] records;
        static string[] ids;

        static void Main(string[] args)
        {
            records = File.ReadAllLines(args[0]);
            ids = args.Skip(1).ToArray();
            var listener = new TcpListener(IPAddress.Loopback, PORT);
            listener.Start();
            Console.WriteLine("Relay hört auf {0}:{1}, IDs: {2}", IPAddress.Loopback, PORT, String.Join(", ", ids));
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var reader = new StreamReader(client.GetStream(), Encoding.UTF8);
                    var writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false)) { NewLine = "\r\n", AutoFlush = true };
                    Console.WriteLine("Verbindung angenommen.");
                    string id = null;
                    string line;
                    // ReadLine accepts "\n" as well as "\r\n".
                    while (!String.IsNullOrEmpty(line = reader.ReadLine()))
                    {
                        Console.WriteLine("Request: {0}", line);
                        if (line.StartsWith("arid: "))
                        {
                            id = line.Substring("arid: ".Length);
                        }
                    }
                    writer.WriteLine("HTTP/1.1 200 OK");
                    writer.WriteLine("Transfer-Encoding: chunked");
                    writer.WriteLine();
                    if (!ids.Contains(id))
                    {
                        WriteRecord(writer, "err");
                        Console.WriteLine("ID \"{0}\" unbekannt: \"err\" gesendet, Verbindung geschlossen.", id);
                        return;
                    }
                    WriteRecord(writer, "ok");
                    foreach (string record in records)
                    {
                        WriteRecord(writer, record);
                    }
                    Console.WriteLine("{0} Datensätze gesendet.", records.Length);
                    // Keep-alives until the client goes away (a write then fails).
                    while (true)
                    {
                        Thread.Sleep(PING_INTERVAL_MS);
                        WriteRecord(writer, "ping");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Verbindung beendet: {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// A length line (the content's length in hex, as chunked encoding gives it) and a content line.
        /// </summary>
        static void WriteRecord(StreamWriter writer, string content)
        {
            writer.WriteLine(Encoding.UTF8.GetByteCount(content).ToString("x"));
            writer.WriteLine(content);
        }
    }
}
