using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using BelraTix.Model;

namespace BelraTix.Tests.Support
{
    /// <summary>
    /// The settings window as a user works it (menu, controls, OK), and the UI log as a user reads
    /// it (each line with its ssl flag).
    /// </summary>
    public class Ui : IDisposable
    {
        public static void settings(AppHost app, Action<FSettings> edit)
        {
            bool done = false;
            var item = ((ToolStripMenuItem)app.Main.MainMenuStrip.Items["menuToolStripMenuItem"]).DropDownItems["settingsToolStripMenuItem"];
            // The window is modal, so it is opened without waiting; FMain applies the settings
            // after it has closed.
            app.Main.BeginInvoke((Action)(() => { item.PerformClick(); done = true; }));
            FSettings fs = null;
            AppHost.waitFor(() => (fs = app.ui(() => Application.OpenForms.OfType<FSettings>().FirstOrDefault(f => f.Visible))) != null);
            app.ui(() =>
            {
                edit(fs);
                ((Button)fs.Controls["b_ok"]).PerformClick();
            });
            AppHost.waitFor(() => done);
        }

        public static T control<T>(Control c, string name) where T : Control
        {
            return (T)c.Controls.Find(name, true)[0];
        }

        private readonly List<KeyValuePair<string, bool>> lines = new List<KeyValuePair<string, bool>>();

        private readonly DateTime since = DateTime.Now;

        public Ui()
        {
            Logger.LogEvent += onLog;
        }

        private void onLog(DateTime t, Logger.Severity s, string m, bool ssl)
        {
            // Lines logged before this listener came can still be on their way; they don't count.
            if (t < since) return;
            lock (lines) lines.Add(new KeyValuePair<string, bool>(m, ssl));
        }

        /// <summary>
        /// Waits for a log line containing text and gives its ssl flag.
        /// </summary>
        public bool logged(string text)
        {
            KeyValuePair<string, bool> l = default(KeyValuePair<string, bool>);
            AppHost.waitFor(() => { lock (lines) return (l = lines.FirstOrDefault(x => x.Key.Contains(text))).Key != null; });
            return l.Value;
        }

        public void Dispose()
        {
            Logger.LogEvent -= onLog;
        }
    }
}
