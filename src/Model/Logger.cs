using System;
using System.Collections.Generic;
using System.Threading;
using BelraTix.Net;

namespace BelraTix.Model
{
    /// <summary>
    /// The application's user-visible log. Messages are queued by any thread and handed to
    /// LogEvent by one dispatch thread, so a slow listener (the main window) never blocks the
    /// network threads. Every message also goes to the log4net file.
    /// </summary>
    static class Logger
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("Logger");

        /// <summary>
        /// The value doubles as the icon index of the log list, so the shown severities are 0..3
        /// and everything from DIAGNOSTIC up stays out of the list.
        /// </summary>
        public enum Severity
        {
            MESSAGE = 0,
            WARNING = 1,
            ERROR = 2,
            VERBOSE = 3,
            DIAGNOSTIC = 4
        }

        public delegate void LogHandler(DateTime time, Severity severity, string message, bool ssl);

        public static event LogHandler LogEvent;

        /// <summary>
        /// Progress of a long read is logged on the first and last item and every PROGRESSSTEP
        /// items between.
        /// </summary>
        private const int PROGRESSSTEP = 100;

        private struct LogItem
        {
            public DateTime time;
            public Severity severity;
            public string message;
            public bool ssl;
        }

        private static readonly Queue<LogItem> queue = new Queue<LogItem>();
        private static Thread thread;
        private static bool stopping;

        public static void initializeThread()
        {
            lock (queue)
            {
                if (thread != null) return;
                stopping = false;
                thread = new Thread(dispatch);
                thread.IsBackground = true;
                thread.Name = "Logger";
                thread.Start();
            }
        }

        /// <summary>
        /// Delivers what is already queued, then ends the dispatch thread.
        /// </summary>
        public static void stopThread()
        {
            Thread dispatchThread;
            lock (queue)
            {
                dispatchThread = thread;
                stopping = true;
                Monitor.PulseAll(queue);
            }
            if (dispatchThread != null) dispatchThread.Join(2000);
            lock (queue)
            {
                thread = null;
            }
        }

        /// <summary>
        /// The ssl flag is taken from the calling thread (SslServer.isSsl is thread static), so a
        /// message is marked when the request that caused it came over TLS.
        /// </summary>
        public static void logMessage(Severity severity, string message)
        {
            switch (severity)
            {
                case Severity.ERROR: log.Error(message); break;
                case Severity.WARNING: log.Warn(message); break;
                case Severity.MESSAGE: log.Info(message); break;
                default: log.Debug(message); break;
            }
            lock (queue)
            {
                queue.Enqueue(new LogItem { time = DateTime.Now, severity = severity, message = message, ssl = SslServer.isSsl });
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// False when nobody listens, so callers can skip building messages.
        /// </summary>
        public static bool shouldlogsomething()
        {
            return LogEvent != null;
        }

        public static void progress(string msg, int current, int total)
        {
            if (current == 1 || current == total || current % PROGRESSSTEP == 0)
            {
                logMessage(Severity.MESSAGE, msg + " - " + Properties.Resources.processing + " " + current + " " + Properties.Resources.of + " " + total);
            }
        }

        private static void dispatch()
        {
            while (true)
            {
                LogItem item;
                lock (queue)
                {
                    while (queue.Count == 0 && !stopping) Monitor.Wait(queue);
                    if (queue.Count == 0) return;
                    item = queue.Dequeue();
                }
                try
                {
                    LogHandler handler = LogEvent;
                    if (handler != null) handler(item.time, item.severity, item.message, item.ssl);
                }
                catch (Exception e)
                {
                    log.Error("log listener failed", e);
                }
            }
        }
    }
}
