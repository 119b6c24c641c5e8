using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BelraTix.Tests.Support
{
    /// <summary>
    /// Runs the program itself (Program.Main) once for the tests of the "App" collection, with a
    /// fresh application folder, and ends it as a user would, by closing the main window.
    /// </summary>
    public class AppHost : IDisposable
    {
        public static readonly string ConfigHome;

        private readonly Thread main;

        static AppHost()
        {
            // Mono takes ApplicationData from XDG_CONFIG_HOME, so settings, database, log and
            // the Outlook stand-in's file all start empty.
            ConfigHome = Path.Combine(Path.GetTempPath(), "localsync-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigHome);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            // The Outlook stand-in's current user, whom the organizer and attendee paths compare with.
            Directory.CreateDirectory(Path.Combine(ConfigHome, "Local Sync Outlook"));
            File.WriteAllText(Path.Combine(ConfigHome, "Local Sync Outlook", "outlook.xml"), "<outlook userName=\"Test User\" userAddress=\"me@example.com\"/>");
        }

        public static string AppFolder { get { return Path.Combine(ConfigHome, "Local Sync"); } }

        public AppHost()
        {
            main = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            waitFor(() => FMain.Instance != null && FMain.Instance.IsHandleCreated && portOpen(8889), 60);
        }

        public FMain Main { get { return FMain.Instance; } }

        /// <summary>
        /// Runs on the UI thread, as a user's action would.
        /// </summary>
        public T ui<T>(Func<T> f)
        {
            return (T)Main.Invoke(f);
        }

        public void ui(Action a)
        {
            Main.Invoke(a);
        }

        public static void waitFor(Func<bool> cond, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!cond())
            {
                if (DateTime.Now > end) throw new TimeoutException("condition not met in " + seconds + " s");
                Thread.Sleep(100);
            }
        }

        public static bool portOpen(int port)
        {
            try
            {
                using (new TcpClient("127.0.0.1", port)) return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            try
            {
                ui(() => Main.Close());
            }
            catch (Exception) { }
            // Under Mono the main loop can lose its quit message to the Application.DoEvents of
            // the log list (FMain) while the main window closes; Exit ends it.
            if (!main.Join(5000))
            {
                Application.Exit();
                main.Join(30000);
            }
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<AppHost>
    {
    }
}
