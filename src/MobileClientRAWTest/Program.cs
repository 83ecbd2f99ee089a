/*
 * Console harness that logs everything MobileClient reports to the console and to a daily log
 * file. Main sets the window title, creates and starts the logger, queues a system information
 * block, reads the id and "many" arguments, and then starts the client with its three events
 * already subscribed. It waits for a line of input, disposes the client so the connection thread
 * stops without reconnecting, and stops the logger so that queued messages reach the file.
 * Initialize has to run before anything is logged, since the logging helpers depend on the static
 * logger.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;
using ARClientMobileRAW;
using MobileClientRAWTest.Classes;
using MobileClientRAWTest.DataModels;

namespace MobileClientRAWTest
{
    public class Program
    {
        #region Fields

        /// <summary>
        /// Used both as the Connect target and as the Host header value.
        /// </summary>
        const string HOST = "peer1.vehicle-relay.example";
        /// <summary>
        /// Sent to the server as the header "alle_Fahrzeuge: -1".
        /// </summary>
        const bool READ_ALL_VEHICLES = true;
        static string clientId = "";
        /// <summary>
        /// Stays null unless "many" is passed; MobileClient gets false in that case.
        /// </summary>
        static bool? showOnlyOneVehicle = null;
        static MobileClient mobileClient;
        static Version clientVersion;
        static string appDirectory;
        static string logFileName;
        static QueueLogger logger;
        static String logPath;
        #endregion


        #region Methodes

        static void Main(string[] args)
        {
            Console.Title = BuildTitle();
            Initialize();
            TryLogSystemInformations();

            clientId = GetClientIdFromArgs(args);
            showOnlyOneVehicle = GetManyParameterFromArgs(args);

            // Without "many", every record's messages are logged. With "many", the true value
            // means only the first record of each connection is logged in full.
            mobileClient = new MobileClient(clientId, clientVersion, HOST, READ_ALL_VEHICLES, showOnlyOneVehicle ?? false);
            // All handlers are attached before StartThread, so no early message or record is
            // missed.
            mobileClient.MessageRecived += OnMobileClientMessageRecived;
            mobileClient.ClientException += OnMobileClientClientException;
            mobileClient.CarReceived += OnMobileClientCarReceived;
            mobileClient.StartThread();

            // Ends on Enter (or at the end of a piped standard input).
            Console.ReadLine();
            mobileClient.Dispose();
            // The logger's worker runs on a background thread: Stop lets it write what is queued
            // and the end marker before the process ends.
            logger.Stop();
        }

        #region Args

        /// <summary>
        /// Returns the text after the first argument that starts with "id=" (case-sensitive):
        /// "id=42" gives "42". With no match, it returns "", which is then sent as the arid header.
        /// </summary>
        static string GetClientIdFromArgs(string[] args)
        {
            string returnValue = "";

            //On each bootvehicle for arg in args
            foreach (string arg in args)
            {
                //If arg startswith id=
                if (arg.StartsWith("id="))
                {
                    // Then delete the "id="
                    returnValue = arg.Substring(3, arg.Length - 3);
                    // break because The id was found store the id
                    break;
                }
            }
            return returnValue;
        }
        
        /// <summary>
        /// Any argument equal to "many", ignoring case, gives true; otherwise the result is null,
        /// not false.
        /// </summary>
        static bool? GetManyParameterFromArgs(string[] args)
        {
            bool? returnValue = null;
            for (int i = 0; i < args.Length; i++)
            {   
                // When ther is a parameter named "many" then execute the many vehicle comand.
                if (args[i].ToLower() == "many")
                {
                    // then set singleVehicle to true because the only car is not serched.
                    returnValue = true;
                    break;
                }
            }
            return returnValue;
        }
        #endregion
        
        static String BuildTitle()
        {
            string textResult = "MobileClientAnalyzes: ";
            try
            {
                textResult += "[" + System.Reflection.Assembly.GetEntryAssembly().GetName().Version + "]";
            }
            catch (Exception ex)
            {
                textResult = "MobileClientAnalyzes";
            }
            return textResult;
        }


        #region Logging

        static void Initialize()
        {
            // Version(2, 92).ToString() yields "2.92", the value sent in the cversion header.
            clientVersion = new Version(2, 92);
            Console.WriteLine("Ermittle Programmverzeichnis...");
            appDirectory = GetApplicationDirectory();
            Console.WriteLine("Programmverzeichnis ermittelt.");

            logFileName = GetLogFileNameWithExtension();

            Console.WriteLine("Baue Log Pfad zusammen...");
            logPath = appDirectory + @"\" + logFileName;
            Console.WriteLine("Log Pfad zusammen gebaut.");

            Console.WriteLine("Initialisiere Logger...");
            logger = new QueueLogger(logPath);
            Console.WriteLine("Logger initialisiert.");

            Console.WriteLine("Starte Logger...");
            // The logger is running from here on, before any log entry is queued.
            logger.Start();
            Console.WriteLine("Logger gestartet.");
        }

        static string GetApplicationDirectory()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        static string GetLogFileNameWithExtension()
        {
            // The date is written as dd.MM.yyyy under every culture, so no culture's date
            // separator (such as "/") ends up in the file name.
            string fileName = "{0} Log.txt";
            DateTime now = DateTime.Now;
            // All runs started on the same day write to one file, because QueueLogger appends to
            // it.
            return String.Format(fileName, now.ToString("dd.MM.yyyy"));
        }

        /// <summary>
        /// Every message goes to the console; it is also queued for the log file unless logMessage
        /// is false.
        /// </summary>
        static void WriteMessage(string message, bool logMessage = true)
        {
            Console.WriteLine(message);
            if (logMessage)
            {
                WriteLogMessage(message);
            }
        }
        static void WriteLogMessage(string message)
        {
            if (logger != null)
            {
                logger.AddToQueue(message);
            }
            else
            {
                Console.WriteLine("Es wurde versucht einen Log-Eintrag in die Logger-Queue hinzuzufügen, doch der Logger ist null!");
            }
        }

        #region Log System Informations

        /// <summary>
        /// Returns false only when building or queuing the block throws; the error then goes to
        /// both the console and the log.
        /// </summary>
        static bool TryLogSystemInformations()
        {
            try
            {
                // A null timestamp makes the worker write the multi-line block without a time
                // prefix.
                logger.AddToQueue(new LogMessage(null, GetSystemInformation()));
                return true;
            }
            catch (Exception ex)
            {
                WriteMessage(String.Format("Fehler beim Loggen der Systeminformationen!\r\nException: {0}", ex.Message));
                return false;
            }
        }
        private static string GetSystemInformation()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("Systeminformationen:");
            stringBuilder.AppendLine("");
            stringBuilder.AppendLine(String.Format("Betriebssystem: {0}", GetFriendlyOSName()));
            stringBuilder.AppendLine(String.Format("Service-Pack: {0}", Environment.OSVersion.ServicePack));
            stringBuilder.AppendLine(String.Format("Version: {0}", Environment.OSVersion.Version));
            stringBuilder.AppendLine(String.Format("Computername: {0}", Environment.MachineName));
            // Only the root of the system directory is shown, for example "C:\".
            stringBuilder.AppendLine(String.Format("Systemverzeichnis: {0}", Path.GetPathRoot(Environment.SystemDirectory)));
            return stringBuilder.ToString();
        }
        /// <summary>
        /// Returns null when the subkey or the value is missing. Read failures are also logged and
        /// return null, so callers only need to check for null.
        /// </summary>
        private static Object GetRegistryKeyValue(String path, String key)
        {
            Object value = null;
            try
            {
                using RegistryKey rk = Registry.LocalMachine.OpenSubKey(path);
                if (rk != null)
                {
                    value = rk.GetValue(key);
                }
            }
            catch
            {
                WriteLogMessage(String.Format("Fehler beim ermitteln des RegistryKey-Values für den Key \"{0}\" im Pfad \"{1}\"!", key, path));
            }
            return value;
        }

        private static String GetFriendlyOSName()
        {
            String value = null;

            String productName = String.Empty;
            String csdVersion = String.Empty;

            Object productNameObj = GetRegistryKeyValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            Object csdVersionObj = GetRegistryKeyValue(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");

            if (productNameObj != null)
            {
                productName = productNameObj.ToString();

                if (csdVersionObj != null)
                {
                    csdVersion = csdVersionObj.ToString();
                }

                // A ProductName of "Windows 10 Pro" with no CSDVersion gives "Microsoft Windows 10
                // Pro". A name that already starts with "Microsoft" gets no prefix, and a
                // non-empty CSDVersion is added after a space.
                value = (productName.StartsWith("Microsoft") ? "" : "Microsoft ") + productName + (String.IsNullOrEmpty(csdVersion) ? String.Empty : " " + csdVersion);
            }

            // Null when ProductName could not be read, which leaves the Betriebssystem line empty.
            return value;
        }
        #endregion
        #endregion

        #region Events

        static void OnMobileClientClientException(Exception ex)
        {
            WriteMessage(String.Format("MobileClientException: {0}", ex.Message));
        }
        /// <summary>
        /// Records are not processed here. Subscribing only makes MobileClient log its handler-call
        /// messages for each record.
        /// </summary>
        static void OnMobileClientCarReceived(ref String c)
        {
        }
        /// <summary>
        /// MobileClient puts the message text in sender and passes EventArgs.Empty, so e carries
        /// nothing.
        /// </summary>
        static void OnMobileClientMessageRecived(object sender, EventArgs e)
        {
            if (sender != null)
            {
                WriteMessage(sender.ToString());
            }
            else
            {
                WriteMessage("Eine Message wurde erhalten, aber die Message ist null. Wtf?");
            }

        }
        #endregion


        #endregion
    }

}
