/*
 * Runs a hand-written HTTP GET over a plain TCP connection on a thread of its own, then keeps
 * reading the open stream for records and hands each one to subscribers through CarReceived.
 * threadConnect sends the request headers, skips the response headers and checks the first content
 * line: "ok" (or text containing "ok") moves on to readInput's read loop, "err" raises
 * ClientException with an IDException, and any other text ends the thread. Any exception in
 * connecting or reading closes the socket and starts a new thread after a one-second pause, unless
 * disposedValue is set. Dispose sets that flag and closes the socket, which also makes a blocked
 * read fail. Every step is reported as a string through MessageRecived.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Microsoft.VisualBasic;

namespace ARClientMobileRAW
{
    public class MobileClient : IDisposable
    {
        /// <summary>
        /// The record string is passed by ref, so a handler can replace the variable's value.
        /// </summary>
        public delegate void CarReceivedEventHandler(ref String c);
        public event CarReceivedEventHandler CarReceived;
        public delegate void ClientExceptionEventHandler(Exception ex);
        public event ClientExceptionEventHandler ClientException;
        /// <summary>
        /// RaiseMessage passes the message text as the sender argument and EventArgs.Empty as e, so
        /// subscribers get the text by converting the sender to a string.
        /// </summary>
        public event EventHandler MessageRecived;

        /// <summary>
        /// Applied as the socket's ReceiveTimeout: a read that waits longer than 20 000 ms (20 s)
        /// throws, and threadConnect's catch then reconnects.
        /// </summary>
        const int TIME_OUT_MS = 20000;
        const int PORT = 80;
        private String myID;
        private Version myVersion;
        private String myHost = "";
        private TcpClient myTcp;
        private StreamReader myReader;
        /// <summary>
        /// Sent as the alle_Fahrzeuge header: true becomes "-1" and false becomes "0".
        /// </summary>
        private bool myalle_Fahrzeuge;
        /// <summary>
        /// Set by Dispose and read by the connection thread to stop both the read loop and the
        /// reconnect.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Setting from the constructor: when true, each connection logs its per-record messages
        /// only for the first record.
        /// </summary>
        private bool raiseDataRecivedMessageOnce;
        /// <summary>
        /// State flag that readInput clears at its start and sets after each record;
        /// RaiseDataRecivedMessage stays silent while it is true.
        /// </summary>
        private bool isDataRecivedMessageRaisedOnce;

        public MobileClient(string id, Version clientVersion, string host, bool alle_Fahrzeuge, bool raiseDataRecivedMessageOnce)
        {
            myID = id;
            myVersion = clientVersion;
            myHost = host;
            myalle_Fahrzeuge = alle_Fahrzeuge;

            this.raiseDataRecivedMessageOnce = raiseDataRecivedMessageOnce;
            isDataRecivedMessageRaisedOnce = false;
        }


        /// <summary>
        /// Each call starts a new foreground thread, which keeps the process alive until the thread
        /// ends; threadConnect's catch calls this again to reconnect.
        /// </summary>
        public void StartThread()
        {
            RaiseMessage("Thread wird gestartet...");
            new Thread(threadConnect).Start();
            RaiseMessage("Thread wurde gestartet.");
        }
        
        private void threadConnect()
        {
            RaiseMessage("Versuche Verbindung herzustellen und Daten zu beziehen...");
            try
            {               
                RaiseMessage("Instanziiere TCP-Client...");
                // A new TcpClient is created for every attempt, and the myTcp field is
                // overwritten, so Dispose closes only the latest one.
                myTcp = new TcpClient();
                RaiseMessage("TCP-Client instanziiert.");
                myTcp.ReceiveTimeout = TIME_OUT_MS;
                RaiseMessage(String.Format("Timeout gesetzt ({0}s).", TIME_OUT_MS / 1000));
                RaiseMessage(String.Format("Führe Connect auf \"{0}\" auf Port \"{1}\"...", myHost, PORT));
                myTcp.Connect(myHost, PORT);
                RaiseMessage("Connect durchgeführt.");
                
                RaiseMessage("Instanziiere StreamWriter...");
                // The writer and the reader wrap the same network stream: the request goes out
                // through the writer and the response comes in through the reader.
                StreamWriter writer = new StreamWriter(myTcp.GetStream());
                RaiseMessage("Streamwriter instanziiert.");

                RaiseMessage("Instanziiere StreamReader...");
                myReader = new StreamReader(myTcp.GetStream(), System.Text.Encoding.UTF8);
                RaiseMessage("StreamReader instanziiert.");
                RaiseMessage("Schreibe Request Header...");
                // Each WriteLine ends the line with Environment.NewLine, and the blank line
                // written last ends the header block.
                var row = "GET / HTTP/1.1";
                writer.WriteLine(row);
                RaiseMessage(String.Format("\t1.{0}", row));
                row = String.Format("Host: {0}", myHost);
                writer.WriteLine(row);
                RaiseMessage(String.Format("\t2.{0}", row));
                row = String.Format("arid: {0}", myID);
                writer.WriteLine(row);
                row = String.Format("cversion: {0}", myVersion.ToString());
                writer.WriteLine(row);
                RaiseMessage(String.Format("\t3.{0}", row));
                row = "srvtype: 1";
                writer.WriteLine(row);
                RaiseMessage(String.Format("\t4.{0}", row));
                // The boolean becomes 1 or 0 and is then negated, so true is sent as "-1" and
                // false as "0".
                row = String.Format("alle_Fahrzeuge: {0}", -(myalle_Fahrzeuge ? 1 : 0));
                writer.WriteLine(row);
                RaiseMessage(String.Format("\t5.{0}", row));
                row = "Connection: keep-alive";
                writer.WriteLine(row);
                RaiseMessage(String.Format("\t6.{0}", row));
                row = "";
                RaiseMessage("Leere Zeile schreiben...");
                writer.WriteLine(row);
                RaiseMessage("Leere Zeile geschrieben.");

                RaiseMessage("Flushe StreamWriter...");
                // Without the flush the request would stay in the writer's buffer, no reply would
                // come, and the first ReadLine would time out after 20 s and trigger a reconnect.
                writer.Flush();
                RaiseMessage("StreamWriter geflusht.");

                RaiseMessage("Lese erste Zeile...");
                // The status line is only logged; its status code is not checked.
                var line = myReader.ReadLine();
                RaiseMessage(String.Format("Erste Zeile gelesen:\"{0}\"", line));

                var count = 0;
                var text = string.Empty;

                RaiseMessage(String.Format("do-while Loop Variablen deklariert -> count: \"{0}\" text: \"{1}\"", count, text != string.Empty ? text : "string.empty"));

                RaiseMessage("Beginne do-while Loop (Lese Response Header)...");
                // Reads header lines until a blank line, or until null at the end of the stream.
                // The text logged in each iteration is the line read in the one before, so
                // iteration 0 logs an empty string; three header lines give four iterations.
                do
                {
                    RaiseMessage(String.Format("\t{0}. Iteration:\"{1}\"", count, text));
                    count++;
                    text = myReader.ReadLine();
                } while (!String.IsNullOrEmpty(text));
                RaiseMessage("do-while Loop beendet.");

                RaiseMessage("Lese nächste Zeile (erwarte länge des Contents)...");
                // This line is only logged and its value is not parsed; the content is taken to be
                // the single line that follows.
                line = myReader.ReadLine();
                RaiseMessage(String.Format("Zeile gelesen: \"{0}\"", line));

                RaiseMessage("Lese Zeile (erwarte Content)...");
                // If the stream has ended, ReadLine returns null and ret.Equals below throws,
                // which leads into the catch and a reconnect.
                var ret = myReader.ReadLine();
                RaiseMessage(String.Format("Zeile gelesen: \"{0}\"", ret));

                RaiseMessage("Antwort wird verarbeitet...");
                // An exact "ok" and any text that contains "ok" both lead into readInput; the
                // second case only adds warning messages first.
                if (ret.Equals("ok"))
                {
                    RaiseMessage("Antwort \"ok\" lese als nächstes Datensätze...");
                    readInput();
                }
                else if (ret.Contains("ok"))
                {
                    RaiseMessage("ACHTUNG: Antwort ENTHÄLT \"ok\"!");
                    RaiseMessage("Das ist nicht normal!");
                    RaiseMessage("Versuche trotzdem als nächstes Datensätze zu lesen...");
                    readInput();
                }
                else
                {
                    RaiseMessage("Antwort nicht \"ok\"!");
                    // Any reply other than "ok" or "err" ends the thread without a reconnect and
                    // without an event.
                    if (!ret.Equals("err"))
                    {
                        RaiseMessage("Antwort ist nicht \"err\", steige hiermit aus (return)...");
                        return;
                    }
                    RaiseMessage("Führe ClientException-Event mit einer neuen Instanz einer IDException aus...");
                    // Copying the delegate to a local first means a handler removed by another
                    // thread between the null check and the call cannot cause a null call.
                    ClientExceptionEventHandler clientExceptionHandler = ClientException;
                    if (clientExceptionHandler == null)
                    {
                        RaiseMessage("Kein Eventhandler wurde an das ClientException-Event angehangen.");
                        RaiseMessage("Steige aus (return)...");
                        return;
                    }
                    // After the handler returns, the thread ends; an "err" reply starts no
                    // reconnect.
                    clientExceptionHandler(new IDException());
                    RaiseMessage("ClientException-Event mit einer neuen Instanz einer IDException ausgeführt.");
                }

            }
            catch (Exception ex)
            {
                // Any failure, including a read timeout, leads to a 1 s pause. Unless Dispose has
                // run by then, the failed connection is closed and a fresh thread started. The
                // handler is told only after the new thread has started.
                RaiseExceptionMessage(ex);
                RaiseMessage("Versuche den Thread neu zu starten (Reconnect)...");
                RaiseMessage("Führe Thread.Sleep von 1s aus...");
                Thread.Sleep(1000);
                RaiseMessage("hread.Sleep durchgeführt.");
                // Dispose on another thread may have set the flag while this thread slept;
                // checking it here keeps a disposed client from reconnecting.
                if (!disposedValue)
                {
                    myTcp?.Close();
                    RaiseMessage("Starte den Thread erneut...");
                    // The new thread starts before ClientException is raised, so the handler runs
                    // on this thread while the next attempt is already underway.
                    this.StartThread();
                    RaiseMessage("Führe ClientException-Event aus...");
                    ClientExceptionEventHandler clientExceptionHandler = ClientException;
                    if (clientExceptionHandler != null)
                    {
                        clientExceptionHandler(ex);
                        RaiseMessage("ClientException-Event ausgeführt.");
                    }
                    else
                    {
                        RaiseMessage("Kein Eventhandler wurde an das ClientException-Event angehangen.");
                    }
                }
                else
                {
                    RaiseMessage("Thread wird NICHT neugestartet, weil der MobileClient disposed wird!");
                }
            }
        }
        
        /// <summary>
        /// Loops over pairs of lines for as long as the socket reports a connection and the client
        /// is not disposed. A content line longer than 50 characters goes to CarReceived; a shorter
        /// one is only logged. Exceptions thrown by the handler are caught and reported, and the
        /// loop keeps going. Exceptions from ReadLine, such as the 20 s timeout, leave this method
        /// and reach threadConnect's catch, which reconnects.
        /// </summary>
        private void readInput()
        {
            string line = "";

            // Cleared on each new connection, so that connection's first record is logged in full
            // again.
            isDataRecivedMessageRaisedOnce = false;
            RaiseMessage("Lese Datensatz (Loop solange Verbindung besteht oder nicht diposed wurde)...");

            if (raiseDataRecivedMessageOnce)
            {
                RaiseMessage("raiseDataRecivedMessageOnce Flag wurde gesetzt.");
                RaiseMessage("Datensatz wird einmalig protokolliert.");
            }

            // Dispose closes the socket while ReadLine may be waiting; the read then fails instead
            // of this condition ending the loop.
            while (myTcp.Connected && !disposedValue)
            {
                RaiseDataRecivedMessage("Lese nächste Zeile (erwarte länge des Contents)...");
                line = myReader.ReadLine();
                RaiseDataRecivedMessage(String.Format("Zeile gelesen:\r\n{0}", line));

                RaiseDataRecivedMessage("Lese nächste Zeile (erwarte Content)...");
                string ret = myReader.ReadLine();
                RaiseDataRecivedMessage(String.Format("Zeile gelesen:\r\n{0}", ret));

                RaiseDataRecivedMessage("Prüfe länge des Contents (handelt es sich um einen Datensatz?)...");
                // The content must be 51 characters or more to count as a record; a 4-character
                // line, for example, is only logged.
                if (ret.Length > 50)
                {
                    RaiseDataRecivedMessage("Länge des Contents valide.");
                    RaiseDataRecivedMessage("Versuche CarReceived-Event auszuführen (gibt den Content nach außen)...");
                    try
                    {
                        CarReceivedEventHandler carReceivedHandler = CarReceived;
                        if (carReceivedHandler != null)
                        {
                            RaiseDataRecivedMessage("Führe CarReceived-Event aus...");
                            // The handler runs on this connection thread, and no further lines are
                            // read until it returns.
                            carReceivedHandler(ref ret);
                            RaiseDataRecivedMessage("CarReceived-Event ausgeführt.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // The handler's failure is logged with its message and reported through
                        // ClientException, but the connection stays open.
                        RaiseExceptionMessage(ex, "Unerwarteter Fehler aufgetreten (Exception)!");
                        RaiseMessage("Führe ClientException-Event aus...");
                        ClientExceptionEventHandler clientExceptionHandler = ClientException;
                        if (clientExceptionHandler != null)
                        {
                            clientExceptionHandler(ex);
                            RaiseMessage("ClientException-Event ausgeführt.");
                        }
                        else
                        {
                            RaiseMessage("ClientException-Event wurde nicht ausgeführt!");
                            RaiseMessage("Kein Eventhandler wurde an das ClientException-Event angehangen.");
                        }
                    }
                }
                else
                {
                    RaiseDataRecivedMessage("Länge des Contents invalid (PING?)!");
                }

                // With raiseDataRecivedMessageOnce set, RaiseDataRecivedMessage drops the
                // per-record messages from the second record on.
                isDataRecivedMessageRaisedOnce = raiseDataRecivedMessageOnce;
            }
        }
        
        #region IDisposable Support
        // This code added by Visual Basic to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            RaiseMessage("Dispose wurde aufgerufen!");
            RaiseMessage("Client wird disposed...");
            // A second call returns here, so the socket is closed at most once.
            if (disposedValue)
            {
                RaiseMessage("Client wurde bereits disposed!");
                RaiseMessage("Steige aus (return)...");
                return;
            }

            // The flag is set before the socket is closed, so when the blocked read fails, the
            // connection thread finds it set and does not reconnect.
            disposedValue = true;
            // With disposing false, only the flag is set and the socket is left open.
            if (!disposing)
            {
                RaiseMessage("Client wird bereits disposed!");
                return;
            }

            RaiseMessage("Versuche TCP-Client zu schließen...");
            try
            {
                RaiseMessage("TCP-Client wird geschlossen...");
                // If Dispose runs before the thread has created myTcp, this throws a
                // NullReferenceException, which is caught and only logged.
                myTcp.Close();
                RaiseMessage("TCP-Client wurde geschlossen.");
            }
            catch (Exception ex)
            {
                RaiseExceptionMessage(ex);
            }
        }

        // This code added by Visual Basic to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
        }
        #endregion

        #region Properties
        #endregion

        #region Events
        /// <summary>
        /// Forwards messages for every record, or, with raiseDataRecivedMessageOnce set, only
        /// until the first record of the current connection has been handled.
        /// </summary>
        private void RaiseDataRecivedMessage(string message)
        {
            if (!isDataRecivedMessageRaisedOnce)
            {
                RaiseMessage(message);
            }
        }
        /// <summary>
        /// The message string itself is sent as the event's sender.
        /// </summary>
        private void RaiseMessage(string message)
        {
            if (MessageRecived != null)
            {
                MessageRecived(message, EventArgs.Empty);
            }
        }
        /// <summary>
        /// With no custom text, a fixed German heading is logged first; in both cases a second
        /// message carries exception.Message.
        /// </summary>
        private void RaiseExceptionMessage(Exception exception, string customMessage = null)
        {
            if (customMessage != null)
            {
                RaiseMessage(customMessage);
                RaiseMessage(string.Format("ExceptionMessage: {0}", exception.Message));
            }
            else
            {
                RaiseMessage("Unerwarteter Fehler aufgetreten (Exception)!");
                RaiseMessage(string.Format("ExceptionMessage: {0}", exception.Message));
            }
        }
        #endregion
    }
}
