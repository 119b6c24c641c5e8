/*
 * Starts the desktop application: it takes a lock file, sets up rolling-file logging, optionally
 * shows a splash screen on its own thread, tries to attach to Outlook, then brings up the
 * database, the optional USB watcher and the main window. When the main window closes, everything
 * is torn down in order. The splash form is shared between the splash thread and the main thread
 * through splash, guarded by splashLock. The splashclosed flag lets a late splash thread skip
 * showing itself. Shutdown runs under the AppKiller watchdog, and setPhase names each step so that
 * a hang is logged by phase before the process is forced to end.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using BelraTix.Outl;
using System.Runtime.InteropServices;
using BelraTix.Model;
using System.IO;
using BelraTix.Net;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using BelraTix.Utils;
using BelraTix.Db;
using BelraTix.Futil;

namespace BelraTix
{
    static class Program
    {
        /// <summary>
        /// Created and run on the splash thread, closed from the main thread; read and cleared only
        /// under splashLock.
        /// </summary>
        private static FSplash splash;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("Program");
        private static object splashLock = new Object();
        /// <summary>
        /// Becomes true once closing is requested and is never reset, so at most one splash appears
        /// per run.
        /// </summary>
        private static bool splashclosed = false;

        private static void startSplash()
        {
            lock (splashLock)
            {
                if (splashclosed)
                    return;
                splash = new FSplash();
            }

            // Application.Run gives the splash thread its own message loop and blocks until the
            // form closes; it runs outside the lock so closeSplash can take the lock meanwhile.
            Application.Run(splash);
        }

        public static void closeSplash()
        {
            lock(splashLock)
            {
                // A splash thread that has not yet created its form sees this and shows none.
                splashclosed = true;
                if (splash == null) 
                    return;
            }

            // Invoke runs KillMe on the splash thread and can throw while the form has no handle
            // yet, so closing is tried up to three times, one second apart; after three failures
            // the splash is left as it is.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    splash.Invoke(new EventHandler(splash.KillMe));

                    lock (splashLock)
                    {
                        // Disposed and cleared under the lock, so a second closeSplash finds null
                        // and returns at once.
                        splash.Dispose();
                        splash = null;
                    }

                    break;
                }
                catch (Exception e)
                {
                    Logger.logMessage(Logger.Severity.ERROR, e.Message);
                }

                Thread.Sleep(1000);
            }
        }



        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Non-null only while a splash may still be showing; each path that closes the splash
            // resets it, so closeSplash runs once.
            Thread splashThread = null;
            FileStream flock = null;

            try
            {
                bool goOn = true;
                try
                {
                    // The stream stays open for the whole run and is closed in finally. An
                    // IOException asks the user whether to continue anyway; any other failure is
                    // ignored and leaves flock null.
                    flock = FileUtils.getLockFile();
                }
                catch (IOException)
                {
                    if (MessageBox.Show(Properties.Resources.lsan_running, "Local Sync - " + Properties.Resources.warning, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.No) goOn = false;
                }
                catch (Exception)
                {
                }
                // Returning here still runs the finally block, which saves settings and tears down
                // the singletons.
                if (!goOn) return;

                // Logging
                var appender = new log4net.Appender.RollingFileAppender()
                {
                    MaxFileSize = 3000000,
                    RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size,
                    AppendToFile = true,
                    MaxSizeRollBackups = 5,
                    Encoding = System.Text.Encoding.UTF8,
                    Layout = new log4net.Layout.PatternLayout("%date [%thread] %-5level %logger - %message%newline"),
                    File = Path.Combine(FileUtils.getApplicationFolder(), "localsync.txt"),
                    StaticLogFileName = true
                };
                // Files roll at 3,000,000 bytes with five backups, so at most six files, about 18
                // MB in total, sit in the application folder; ActivateOptions must follow the
                // property settings and precede Configure.
                appender.ActivateOptions();
                log4net.Config.BasicConfigurator.Configure(appender);
                log.Info("====================================");

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);



                // The splash runs on its own thread so its message loop keeps working while the
                // main thread goes on starting up.
                if (AppSettings.Instance.getBool("showsplash", true))
                {
                    // *** Splash screeen
                    splashThread = new Thread(startSplash);
                    splashThread.Start();
                    // ***
                }

                Logger.initializeThread();

                lock (splashLock) { Logger.logMessage(Logger.Severity.VERBOSE, "Outlook start"); }

                // Outlook is attached unless nooutlstart is on; when it is skipped, or Outlook is
                // missing and the user declines help, LessMode is set.
                if (!AppSettings.Instance.getBool("nooutlstart", false))
                {
                    // At most two attempts (i = 1 and 2). A generic failure is logged and retried
                    // after one second the first time and rethrown the second time. A COMException
                    // without that code leaves outlook null and moves to the next attempt, or past
                    // the loop.
                    for (int i = 1; i < 3; i++)
                    {
                        bool outlookMissing = false;
                        OController outlook = null;
                        try
                        {
                            outlook = OController.Instance;
                        }
                        catch (FileNotFoundException e)
                        {
                            // A FileNotFoundException that mentions Outlook counts as Outlook
                            // missing; any other one is rethrown and aborts startup.
                            if (e != null && e.Message.Contains("Outlook"))
                            {
                                outlookMissing = true;
                            }
                            else throw e;
                        }
                        catch (COMException e)
                        {
                            if(e.Message.Contains("80040154")) {
                                outlookMissing = true;
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error("failed to instantiate Outlook", e);
                            if (i > 1) throw e;
                            else Thread.Sleep(1000);
                        }

                        // The splash is closed after the first attempt, before any message box
                        // below can appear alongside it.
                        if (splashThread != null)
                        {
                            closeSplash();
                            splashThread = null;
                        }

                        if (outlookMissing)
                        {
                            // Yes opens a help page and ends startup through finally; if the page
                            // can't be opened, the exception reaches the outer handler. No
                            // continues with LessMode set.
                            if (MessageBox.Show(Properties.Resources.nooutl, Properties.Resources.error, MessageBoxButtons.YesNo, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                            {
                                try
                                {
                                    Process.Start(@"http://www.vendor.example/local-sync/how-to-install-outlook-pia");
                                    return;
                                }
                                catch (Exception e)
                                {
                                    i = 100;
                                    throw e;
                                }
                            }
                            else OController.LessMode = true;
                        }

                        // An instance or a decided "Outlook missing" ends the attempts.
                        if (outlook != null || outlookMissing) break;
                    }
                }
                else
                {
                    OController.LessMode = true;
                }

                Logger.logMessage(Logger.Severity.VERBOSE, "Database start");

                var dao = Dao.Instance;

                Logger.logMessage(Logger.Severity.VERBOSE, "Log start");

                try
                {
                    // Returns null unless the usbauto setting is on; otherwise it starts a WMI
                    // watcher. Failures are swallowed, so USB support cannot stop startup.
                    var usb = UsbWatcher.Instance;
                }
                catch (Exception)
                {
                }

                log.Info("Application version: " + Ut.AssemblyVersion());

                Logger.logMessage(Logger.Severity.VERBOSE, "UI start");

                // Blocks until the main window closes; the watchdog starts right after, so the
                // shutdown that follows is bounded in time.
                Application.Run(new FMain());
                AppKiller.initializeKill();
                AppKiller.setPhase("Nominal end");
            }
            catch (Exception e)
            {
                log.Error("could not initialize application", e);
                // The splash is closed before the error box so the two are not shown together.
                if (splashThread != null)
                {
                    closeSplash();
                    splashThread = null;
                }
                MessageBox.Show(string.Format(Properties.Resources.appiniterror, e.Message), String.Format(Properties.Resources.appiniterror, ""), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Also reached after an early return or a startup error. initializeKill creates
                // its thread only once, so the earlier call is not doubled. Each setPhase names
                // the step the watchdog logs if shutdown hangs.
                AppKiller.initializeKill();
                AppKiller.setPhase("Closing locking file");
                if (flock != null) try
                    {
                        flock.Close();
                    }
                    catch (Exception) { }
                if (splashThread != null)
                {
                    AppKiller.setPhase("Closing splash");
                    closeSplash();
                    splashThread = null;
                }

                AppKiller.setPhase("Save settings");
                // Saved outside the try blocks below, so settings are written before any teardown
                // step can throw.
                AppSettings.save();

                // These steps share one try, so an exception in one skips the rest; the file cache
                // has its own block and is destroyed regardless.
                try {
                    AppKiller.setPhase("Logger stop");
                    Logger.stopThread();
                    AppKiller.setPhase("Destroying Outlook");
                    OController.DestroyInstance();
                    AppKiller.setPhase("Destroying net");
                    NetInit.destroy();
                    AppKiller.setPhase("Destroying protocols");
                    ProtHandler.Instance.destroyInstance();
                    AppKiller.setPhase("Destroying USB");
                    UsbWatcher.destroyInstance();
                } catch (Exception) { }

                try
                {
                    AppKiller.setPhase("Destroying file cache");
                    FileCache.destroyInstance();
                }
                catch (Exception) { }

                // Aborts the watchdog once everything is released, so the process ends normally
                // instead of through Environment.Exit(1).
                AppKiller.AppEnding();
            }
        }
    }
}
