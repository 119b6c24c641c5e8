using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BelraTix
{
    /// <summary>
    /// Shown by the AppKiller watchdog when shutdown takes too long, just before it ends the
    /// process.
    /// </summary>
    public class FKill : Form
    {
        private IContainer components;
        private Label label1;

        public FKill(string message)
        {
            InitializeComponent();
            label1.Text = message;
        }

        /// <summary>
        /// Closes the window; invoked on the window's own thread.
        /// </summary>
        public void KillMe(object sender, EventArgs e)
        {
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            label1 = new Label();
            SuspendLayout();
            // 
            // label1
            // 
            label1.Dock = DockStyle.Fill;
            label1.Name = "label1";
            label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // FKill
            // 
            ClientSize = new Size(320, 80);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            Name = "FKill";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Local Sync";
            TopMost = true;
            ResumeLayout(false);
        }
    }
}
