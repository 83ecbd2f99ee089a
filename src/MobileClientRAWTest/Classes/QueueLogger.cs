/*
 * Collects log entries from any thread in a concurrent queue and lets a single BackgroundWorker
 * write them, one by one, to a file it opens in append mode. Start sets the running flag and
 * launches the worker, which writes a start marker, loops while running is true and isDisposing is
 * false, and writes an end marker when it stops. Stop waits until the queue is empty before
 * clearing running, so queued entries reach the file. Dispose only sets isDisposing, which makes
 * the worker leave its loop whether or not entries are still queued.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Threading;
using MobileClientRAWTest.DataModels;

namespace MobileClientRAWTest.Classes
{
    public class QueueLogger: IDisposable
    {
        #region Fields
        /// <summary>
        /// Producers add entries here and the worker is the only reader, so every dequeue after a
        /// positive count finds an entry.
        /// </summary>
        protected ConcurrentQueue<LogMessage> logMessagesQueue;
        protected BackgroundWorker backgroundWorker;
        protected readonly string logPath;
        protected bool isDisposing;
        /// <summary>
        /// Read by the worker on every pass through its loop; clearing it ends the loop after the
        /// current entry.
        /// </summary>
        protected bool running;
        #endregion


        #region Constructors
        public QueueLogger(String logPath)
        {
            this.logPath = logPath;
            logMessagesQueue = new ConcurrentQueue<LogMessage>();
        }
        #endregion


        #region Methodes
        #region Queue Methodes

        /// <summary>
        /// Adds a Log-Entry to the Queue with a timestamp of now
        /// </summary>
        public void AddToQueue(string message)
        {
            logMessagesQueue.Enqueue(new LogMessage(DateTime.Now, message));
        }


        /// <summary>
        /// Adds a Log-Entry to the Queue
        /// </summary>
        /// <param name="message"></param>
        public void AddToQueue(LogMessage message)
        {
            logMessagesQueue.Enqueue(message);
        }
        #endregion


        /// <summary>
        /// Starts the logger
        /// </summary>
        public void Start()
        {
            // The flag is set before the worker starts; otherwise its loop could test running
            // while it is still false and exit at once.
            running = true;
            backgroundWorker = CreateBackgroundWorker();
            backgroundWorker.RunWorkerAsync();
        }


        /// <summary>
        /// Stops the logger; Can be restarted by invoking "Start()"
        /// </summary>
        public void Stop()
        {
            // Waits until the worker has written the queued entries, then clears the flag and
            // waits until it has written the end marker and closed the file.
            while (logMessagesQueue.Count > 0 && backgroundWorker.IsBusy)
            {
                Thread.Sleep(10);
            }
            running = false;
            while (backgroundWorker.IsBusy)
            {
                Thread.Sleep(10);
            }
        }


        /// <summary>
        /// Disposes the logger
        /// </summary>
        public void Dispose()
        {
            // The worker stops after the entry it is writing, writes the end marker and closes the
            // file; entries still in the queue are not written, and this call does not wait.
            isDisposing = true;
        }
        #endregion


        #region Logger
        BackgroundWorker CreateBackgroundWorker()
        {
            BackgroundWorker backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += OnBackgroundWorkerDoWork;
            return backgroundWorker;
        }
        void OnBackgroundWorkerDoWork(object sender, DoWorkEventArgs e)
        {
            // The true argument opens the file for appending, so runs that use the same path add
            // to it, each between its own Start and Ende markers.
            using (StreamWriter writer = new StreamWriter(logPath, true))
            {
                writer.WriteLine("\r\n");
                writer.WriteLine("----------------------------------------------Start----------------------------------------------");
                while (running && !isDisposing)
                {
                    if (logMessagesQueue.Count > 0)
                    {
                        logMessagesQueue.TryDequeue(out LogMessage logMsg);
                        if (logMsg != null)
                        {
                            if (logMsg.TimeStamp != null)
                            {
                                // Only the time is written, in the current culture's long time
                                // format; the date is not part of the entry.
                                writer.WriteLine("[{0}]: {1}", logMsg.TimeStamp.Value.ToLongTimeString(), logMsg.Message);
                            }
                            else
                            {
                                // An entry with neither a timestamp nor text is reported on the
                                // console instead of being written to the file.
                                if (!String.IsNullOrEmpty(logMsg.Message))
                                {
                                    writer.WriteLine(logMsg.Message);
                                }
                                else
                                {
                                    Console.WriteLine("Es wurde versucht eine LogMessage ohne Inhalt zu schreiben (Logikfehler)!");
                                }
                            }
                        }
                    }
                }
                writer.WriteLine("----------------------------------------------Ende----------------------------------------------");
            }
        }
        #endregion
    }
}
