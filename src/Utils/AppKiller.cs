/*
 * Acts as a shutdown watchdog. initializeKill starts a thread that, unless AppEnding aborts it,
 * shows a closing window after 7 seconds, then 4 seconds later logs the last phase given to
 * setPhase and ends the process with exit code 1. The thread and the phase are guarded by lck. The
 * window is guarded by windowLock, and killwclosed stops a window that is created late from being
 * shown.
 */
using System;
using System.Threading;
using BelraTix.Properties;
using System.Windows.Forms;

namespace BelraTix.Utils
{
    /**
     * Just in case, the application cannot reach it's end, kill it
     */
    class AppKiller
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("AppKiller");

        /// <summary>
        /// Created once and never cleared, so every later initializeKill call does nothing.
        /// </summary>
        private static Thread killThread = null;
        private static object lck = new Object();
        private static FKill killw;
        private static string phase = null;
        private static object windowLock = new Object();
        private static bool killwclosed = false;

        private static void startKillW()
        {
            lock (windowLock)
            {
                if (killwclosed)
                    return;
                killw = new FKill(Resources.app_ending);
            }

            // Application.Run gives the window its own message loop on the thread that
            // killAfterTime starts.
            Application.Run(killw);
        }

        public static void closeKillW()
        {
            lock (windowLock)
            {
                // A window thread that has not yet created its window sees this and shows none.
                killwclosed = true;
                if (killw == null)
                    return;
            }

            // Invoke can throw while the window handle is not yet created, so closing is retried
            // up to three times, one second apart.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    killw.Invoke(new EventHandler(killw.KillMe));

                    lock (windowLock)
                    {
                        killw.Dispose();
                        killw = null;
                    }

                    break;
                }
                catch (Exception)
                {
                }

                Thread.Sleep(1000);
            }
        }


        public static void initializeKill()
        {
            lock (lck)
            {
                if (killThread == null)
                {
                    killThread = new Thread(killAfterTime);
                    killThread.Start();
                }
            }
        }



        public static void AppEnding()
        {
            lock (lck)
            {
                if (killThread != null)
                {
                    // Abort raises ThreadAbortException in killAfterTime; it is caught there, and
                    // its finally closes the window.
                    killThread.Abort();
                }
            }
        }

        public static void setPhase(string phase)
        {
            lock (lck)
            {
                AppKiller.phase = phase;
            }
        }

        private static void killAfterTime()
        {
            try
            {
                // Timeline: 7 s until the window appears, then 4 s more, so shutdown gets 11
                // seconds in total after initializeKill.
                Thread.Sleep(1000 * 7);
                new Thread(startKillW).Start();
                Thread.Sleep(1000 * 4);
                
                // Holding lck keeps setPhase from changing the phase while it is logged and makes
                // a concurrent AppEnding wait; Environment.Exit does not return.
                lock (lck)
                {
                    log.Error("Ending application in phase: "+ (phase == null ? "" : phase));
                    log.Debug("Good bye");
                    Environment.Exit(1);
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception e)
            {
                log.Error("Unexpected exception", e);
            }
            finally
            {
                // Also runs after an abort. A window already shown is closed, and if none exists
                // yet, killwclosed keeps it from appearing.
                closeKillW();
                log.Debug("Bye");
            }
        }
    }
}
