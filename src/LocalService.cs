/*
 * Runs a Windows service that reports its own start state to the service control manager and then,
 * from a 6-second timer, loads its settings and starts one of two front ends: a Kafka consumer or
 * a blocking HTTP loop. A shared running flag makes later timer ticks do nothing once startup has
 * begun. An exception during startup clears the flag, so the next tick retries. OnStop clears the
 * flag and shuts down whichever front end exists. The HTTP loop hands each request body to an
 * ApiListener and always replies with JSON, either a result or an error object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Timers;
using FiscalPrint.Config;
using FiscalPrint.DataBases;
using FiscalPrint.Logger;
using KafkaQueue.Clients;
using KafkaQueue.Config;
using KafkaQueue.Implementations;
using LocalPrinting.Clients;
using FiscalPrint.Wrappers;
using Newtonsoft.Json;

namespace PrintingService
{
    public partial class LocalService : ServiceBase
    {
        private const string KafkaStart = "kafka";
        private const string HttpStart = "http";

        /// <summary>
        /// Builds a fresh EventLog after the designer setup and creates the source under its own
        /// log if it is not yet registered, so later WriteEntry calls have a target.
        /// </summary>
        public LocalService()
        {
            InitializeComponent();

            eventLog = new EventLog();

            if (!EventLog.SourceExists("ERP_App_Service"))
            {
                EventLog.CreateEventSource("ERP_App_Service", "ERP_App_Log");
            }

            eventLog.Source = "ERP_App_Service";
            eventLog.Log = "ERP_App_Log";
        }

        protected override void OnStart(string[] args)
        {
            // Update the service state to Start Pending.  
            ServiceStatus serviceStatus = new ServiceStatus();
            // A wait hint of 100000 ms tells the service control manager to allow up to 100
            // seconds before treating the pending start as hung.
            serviceStatus.dwCurrentState = ServiceState.SERVICE_START_PENDING;
            serviceStatus.dwWaitHint = 100000;
            SetServiceStatus(ServiceHandle, ref serviceStatus);

            // The real startup work happens on timer ticks, so OnStart returns quickly. The timer
            // is never stopped and keeps firing every 6 seconds.
            Timer timer = new Timer();
            timer.Interval = 6000; // 6 seconds  
            timer.Elapsed += new ElapsedEventHandler(this.OnTimer);
            timer.Start();

            // Write to the Application event log  
            eventLog.WriteEntry("In OnStart.");

            // Update the service state to Running.  
            serviceStatus.dwCurrentState = ServiceState.SERVICE_RUNNING;
            SetServiceStatus(ServiceHandle, ref serviceStatus);
        }

        /// <summary>
        /// Once running is true, later ticks return at once. On a thrown exception the flag is
        /// reset, so startup is retried about 6 seconds later.
        /// </summary>
        public void OnTimer(object sender, ElapsedEventArgs args)
        {
            if (IsRunning()) return;
            running = true;

            try
            {
                LoggerManager.GetInstance().InitializeServiceLog(eventLog);
                DatabaseManager.GetInstance().InitializeDatabase();

                // Reads the config file path from a machine-level environment variable, not a
                // user-level one.
                string envVarPath = Environment.GetEnvironmentVariable("ERP_APP_FILE", EnvironmentVariableTarget.Machine);
                ConfigLoader<LocalPrintingConfigValues> cLoader = new ConfigLoader<LocalPrintingConfigValues>(envVarPath);
                LocalPrintingConfigValues configValues = cLoader.GetConfigValues();

                string startMode = configValues.start_mode;
                // A null or whitespace-only start_mode falls back to Kafka. The matches are exact
                // and case-sensitive, so "Kafka" or "HTTP" would be rejected.
                if (startMode == null || startMode.Trim().Length == 0) startMode = KafkaStart;

                if (startMode.Equals(KafkaStart))
                {
                    eventLog.WriteEntry("Starting Kafka Client", EventLogEntryType.Information, 1);
                    StartWithKafka(configValues);
                }
                else if(startMode.Equals(HttpStart))
                {
                    eventLog.WriteEntry("Starting Http Server", EventLogEntryType.Information, 2);
                    StartWithAPI(configValues);
                }
                else
                {
                    // This branch leaves running true, so the timer will not retry startup after
                    // an unsupported mode.
                    eventLog.WriteEntry("Unsupported start mode \"" + startMode + "\"", EventLogEntryType.Error, 3);
                }

            }
            catch (Exception e)
            {
                eventLog.WriteEntry("Start Error: " + e.ToString(), EventLogEntryType.Error, 4);
                running = false;
                // Also reached when OnStop closes the listener, because closing it ends a blocked
                // GetContext with an exception.
                httpListener?.Close();
            }
        }

        protected override void OnStop()
        {
            eventLog.WriteEntry("In OnStop.");
            running = false;
            if (kafkaService != null)
            {
                kafkaService.Stop();
            }
            httpListener?.Close();
        }

        protected override void OnContinue()
        {
            eventLog.WriteEntry("In OnContinue.");
        }

        /// <summary>
        /// Config is set on the listener before Start, so it is in place when consuming begins.
        /// </summary>
        private void StartWithKafka(LocalPrintingConfigValues configValues)
        {
            KafkaListener kafkaListener = new KafkaListener();
            this.kafkaService = new KafkaConsumerService(configValues, kafkaListener);
            kafkaListener.SetPrinterConfigValues(configValues);
            kafkaService.Start();
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceStatus(IntPtr handle, ref ServiceStatus serviceStatus);

        private int eventId = 1;
        private bool running;
        private KafkaConsumerService kafkaService;
        private HttpListener httpListener;

        /// <summary>
        /// Re-read on every pass of the HTTP loop, so clearing running in OnStop ends the loop
        /// after the current request.
        /// </summary>
        private bool IsRunning()
        {
            return running;
        }
        /// <summary>
        /// Runs on the timer thread and blocks there, serving requests one at a time until running
        /// is cleared or the listener is closed.
        /// </summary>
        private void StartWithAPI(LocalPrintingConfigValues configValues)
        {
            string hostServer = configValues.server_host;

            if (hostServer == null || hostServer.Length == 0)
                throw new Exception("Server Host (server_host) is mandatory");

            httpListener = new HttpListener();
            // server_host is used directly as an HttpListener prefix, which must be a full URL
            // ending in "/".
            httpListener.Prefixes.Add(hostServer);
            httpListener.Start();

            LoggerManager.GetInstance().InitializeServiceLog(eventLog);
            eventLog.WriteEntry("Listening on: " + hostServer);

            ApiListener apiListener = new ApiListener();
            apiListener.SetPrinterConfigValues(configValues);

            while (IsRunning())
            {
                // Blocks until a request arrives.
                HttpListenerContext context = httpListener.GetContext();

                HttpListenerRequest request = context.Request;
                string userAgent = request.Headers.Get("User-Agent");

                HttpListenerResponse response = context.Response;
                response.Headers.Set("Content-Type", "application/json");

                Stream output = response.OutputStream;
                StringBuilder reqBuilder = new StringBuilder("****New Request****\n");
                reqBuilder.Append("Remote EndPoint: " + request.RemoteEndPoint?.ToString()).Append("\n");
                reqBuilder.Append("Local EndPoint: " + request.LocalEndPoint?.ToString()).Append("\n");
                reqBuilder.Append("URL: " + request.Url?.ToString()).Append("\n");
                reqBuilder.Append("HTTP Method: " + request.HttpMethod).Append("\n");
                reqBuilder.Append("Host Name: " + request.UserHostName).Append("\n");
                reqBuilder.Append("Host Address: " + request.UserHostAddress).Append("\n");
                reqBuilder.Append("User Agent: " + request.UserAgent).Append("\n");
                eventLog.WriteEntry(reqBuilder.ToString());

                byte[] data = null;

                try
                {
                    MemoryStream ms = new MemoryStream();
                    request.InputStream.CopyTo(ms);
                    // Removes every slash from the raw URL to pick the wrapper. For example,
                    // "/print/" becomes "print" and "/a/b" becomes "ab".
                    IReceiverWrapper receiverContent = apiListener.GetWrapper(request.RawUrl.Replace("/", ""), ms.ToArray());
                    var sendMessage = JsonConvert.SerializeObject(apiListener.ProcessDocument(receiverContent).GetValues());
                    data = Encoding.UTF8.GetBytes(sendMessage);
                }
                catch (Exception e)
                {
                    // Any failure while reading or processing the request is turned into a JSON
                    // error body instead of ending the loop.
                    ErrorSender error = new ErrorSender();
                    error.SetError(e.Message);
                    data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(error.GetValues()));
                }

                // The content length is set before writing, and closing the output stream sends
                // the response.
                response.ContentLength64 = data.Length;
                output.Write(data, 0, data.Length);
                output.Close();
            }
        }
    }

    internal static class Starter
    {
        /// <summary>  
        /// The main entry point for the application.  
        /// </summary>  
        private static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new LocalService()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }

    public enum ServiceState
    {
        /// <summary>
        /// These values match the Win32 service state constants expected by SetServiceStatus.
        /// </summary>
        SERVICE_STOPPED = 0x00000001,
        SERVICE_START_PENDING = 0x00000002,
        SERVICE_STOP_PENDING = 0x00000003,
        SERVICE_RUNNING = 0x00000004,
        SERVICE_CONTINUE_PENDING = 0x00000005,
        SERVICE_PAUSE_PENDING = 0x00000006,
        SERVICE_PAUSED = 0x00000007,
    }

    /// <summary>
    /// Sequential layout keeps the field order of the native SERVICE_STATUS structure for the
    /// SetServiceStatus call. Fields not set in OnStart stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ServiceStatus
    {
        public int dwServiceType;
        public ServiceState dwCurrentState;
        public int dwControlsAccepted;
        public int dwWin32ExitCode;
        public int dwServiceSpecificExitCode;
        public int dwCheckPoint;
        public int dwWaitHint;
    };
}
