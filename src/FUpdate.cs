/*
 * Dialog that announces an available update. On load it shows a localized heading with the version
 * and renders the supplied HTML in an embedded browser. Its button opens the download page and
 * closes the dialog.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BelraTix
{
    public class FUpdate : Form
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger("FUpdate");

        private string version;
        private string text;

        private IContainer components;
        private Label label1;
        private Button button1;
        private Panel panel1;
        private WebBrowser webBrowser1;

        public FUpdate(string version, string text)
        {
            // Stored here and applied in the Load handler, after InitializeComponent has created
            // the controls.
            this.version = version;
            this.text = text;
            InitializeComponent();
        }

        private void FUpdate_Load(object sender, EventArgs e)
        {
            label1.Text = Properties.Resources.lsupdate + " " + version;
            webBrowser1.DocumentText = text;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.downloads.example/files");
                 // Close runs only if the launch succeeds.
                 Close();
            }
            catch (Exception ex)
            {
                // If the launch throws, the error is logged and the dialog stays open.
                log.Error("process start", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sizes, positions and texts come from the form's resources.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FUpdate));
            label1 = new Label();
            button1 = new Button();
            panel1 = new Panel();
            webBrowser1 = new WebBrowser();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // button1
            // 
            resources.ApplyResources(button1, "button1");
            button1.Name = "button1";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new EventHandler(button1_Click);
            // 
            // panel1
            // 
            panel1.BorderStyle = BorderStyle.FixedSingle;
            panel1.Controls.Add(webBrowser1);
            resources.ApplyResources(panel1, "panel1");
            panel1.Name = "panel1";
            // 
            // webBrowser1
            // 
            webBrowser1.AllowNavigation = false;
            webBrowser1.AllowWebBrowserDrop = false;
            resources.ApplyResources(webBrowser1, "webBrowser1");
            webBrowser1.IsWebBrowserContextMenuEnabled = false;
            webBrowser1.MinimumSize = new Size(20, 20);
            webBrowser1.Name = "webBrowser1";
            webBrowser1.ScriptErrorsSuppressed = true;
            webBrowser1.WebBrowserShortcutsEnabled = false;
            // 
            // FUpdate
            // 
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(panel1);
            Controls.Add(button1);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FUpdate";
            ShowInTaskbar = false;
            Load += new EventHandler(FUpdate_Load);
            panel1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
