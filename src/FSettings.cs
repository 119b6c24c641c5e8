/*
 * Loads the stored program settings into the check boxes and certificate fields when the window
 * opens, and writes them all back through AppSettings when OK is pressed. Each control maps to one
 * named key, so the key names and defaults here must match those used wherever the settings are
 * read. Cancel closes without touching the settings.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BelraTix.Utils;

namespace BelraTix
{
    /// <summary>
    /// Edits the program settings. OK stores and saves them; FMain applies them once the window
    /// has closed.
    /// </summary>
    public class FSettings : Form
    {
        private IContainer components;
        private CheckBox ch_showsplash;
        private CheckBox ch_nooutlstart;
        private CheckBox ch_usbauto;
        private CheckBox ch_minimizetotray;
        private CheckBox ch_minimizeonclose;
        private CheckBox ch_noappointemail;
        private Label l_cert;
        private TextBox t_certpath;
        private Button b_browse;
        private Label l_certpwd;
        private TextBox t_certpwd;
        private Button b_ok;
        private Button b_cancel;
        /// <summary>
        /// Filters for .pfx and .p12 certificate files, with a fallback that shows all files.
        /// </summary>
        private OpenFileDialog openFileDialog1;

        public FSettings()
        {
            InitializeComponent();
        }

        private void FSettings_Load(object sender, EventArgs e)
        {
            AppSettings s = AppSettings.Instance;
            // The second argument is the default for a missing key; only showsplash starts
            // checked.
            ch_showsplash.Checked = s.getBool("showsplash", true);
            ch_nooutlstart.Checked = s.getBool("nooutlstart", false);
            ch_usbauto.Checked = s.getBool("usbauto", false);
            ch_minimizetotray.Checked = s.getBool("minimizetotray", false);
            ch_minimizeonclose.Checked = s.getBool("minimizeonclose", false);
            ch_noappointemail.Checked = s.getBool("noappointemail", false);
            t_certpath.Text = s.getString("custcertpath", "");
            t_certpwd.Text = s.getString("certpwd", "");
            // TextChanged does not fire when the loaded text equals the current empty text, so the
            // label is refreshed by hand.
            t_certpath_TextChanged(null, null);
        }

        private void t_certpath_TextChanged(object sender, EventArgs e)
        {
            // An empty path means the built-in certificate.
            l_cert.Text = t_certpath.Text.Trim().Length == 0 ? Properties.Resources.built_in_cert : Properties.Resources.cert_selected;
        }

        private void b_browse_Click(object sender, EventArgs e)
        {
            if (openFileDialog1.ShowDialog(this) == DialogResult.OK)
            {
                t_certpath.Text = openFileDialog1.FileName;
            }
        }

        private void b_ok_Click(object sender, EventArgs e)
        {
            AppSettings s = AppSettings.Instance;
            s.setSettings("showsplash", ch_showsplash.Checked);
            s.setSettings("nooutlstart", ch_nooutlstart.Checked);
            s.setSettings("usbauto", ch_usbauto.Checked);
            s.setSettings("minimizetotray", ch_minimizetotray.Checked);
            s.setSettings("minimizeonclose", ch_minimizeonclose.Checked);
            s.setSettings("noappointemail", ch_noappointemail.Checked);
            // The path is trimmed before saving, which matches the empty-path test in
            // t_certpath_TextChanged; the password is stored as typed.
            s.setSettings("custcertpath", t_certpath.Text.Trim());
            s.setSettings("certpwd", t_certpwd.Text);
            // Saved once after all eight keys are set. b_ok has no DialogResult, so the Close that
            // follows is what ends the dialog.
            AppSettings.save();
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
            ch_showsplash = new CheckBox();
            ch_nooutlstart = new CheckBox();
            ch_usbauto = new CheckBox();
            ch_minimizetotray = new CheckBox();
            ch_minimizeonclose = new CheckBox();
            ch_noappointemail = new CheckBox();
            l_cert = new Label();
            t_certpath = new TextBox();
            b_browse = new Button();
            l_certpwd = new Label();
            t_certpwd = new TextBox();
            b_ok = new Button();
            b_cancel = new Button();
            openFileDialog1 = new OpenFileDialog();
            SuspendLayout();
            // 
            // ch_showsplash
            // 
            ch_showsplash.Location = new Point(12, 12);
            ch_showsplash.Name = "ch_showsplash";
            ch_showsplash.Size = new Size(360, 20);
            ch_showsplash.Text = "Show the splash screen at start";
            // 
            // ch_nooutlstart
            // 
            ch_nooutlstart.Location = new Point(12, 36);
            ch_nooutlstart.Name = "ch_nooutlstart";
            ch_nooutlstart.Size = new Size(360, 20);
            ch_nooutlstart.Text = "Do not start Outlook";
            // 
            // ch_usbauto
            // 
            ch_usbauto.Location = new Point(12, 60);
            ch_usbauto.Name = "ch_usbauto";
            ch_usbauto.Size = new Size(360, 20);
            ch_usbauto.Text = "Connect over USB when a phone is plugged in";
            // 
            // ch_minimizetotray
            // 
            ch_minimizetotray.Location = new Point(12, 84);
            ch_minimizetotray.Name = "ch_minimizetotray";
            ch_minimizetotray.Size = new Size(360, 20);
            ch_minimizetotray.Text = "Minimize to the tray";
            // 
            // ch_minimizeonclose
            // 
            ch_minimizeonclose.Location = new Point(12, 108);
            ch_minimizeonclose.Name = "ch_minimizeonclose";
            ch_minimizeonclose.Size = new Size(360, 20);
            ch_minimizeonclose.Text = "Minimize to the tray when the window is closed";
            // 
            // ch_noappointemail
            // 
            ch_noappointemail.Location = new Point(12, 132);
            ch_noappointemail.Name = "ch_noappointemail";
            ch_noappointemail.Size = new Size(360, 20);
            ch_noappointemail.Text = "Do not send meeting e-mails to attendees";
            // 
            // l_cert
            // 
            l_cert.Location = new Point(12, 164);
            l_cert.Name = "l_cert";
            l_cert.Size = new Size(360, 18);
            // 
            // t_certpath
            // 
            t_certpath.Location = new Point(12, 184);
            t_certpath.Name = "t_certpath";
            t_certpath.Size = new Size(324, 20);
            t_certpath.TextChanged += new EventHandler(t_certpath_TextChanged);
            // 
            // b_browse
            // 
            b_browse.Location = new Point(342, 183);
            b_browse.Name = "b_browse";
            b_browse.Size = new Size(30, 22);
            b_browse.Text = "...";
            b_browse.Click += new EventHandler(b_browse_Click);
            // 
            // l_certpwd
            // 
            l_certpwd.Location = new Point(12, 214);
            l_certpwd.Name = "l_certpwd";
            l_certpwd.Size = new Size(140, 18);
            l_certpwd.Text = "Certificate password:";
            // 
            // t_certpwd
            // 
            t_certpwd.Location = new Point(152, 212);
            t_certpwd.Name = "t_certpwd";
            t_certpwd.PasswordChar = '*';
            t_certpwd.Size = new Size(220, 20);
            // 
            // b_ok
            // 
            b_ok.Location = new Point(216, 248);
            b_ok.Name = "b_ok";
            b_ok.Size = new Size(75, 23);
            b_ok.Text = "OK";
            b_ok.Click += new EventHandler(b_ok_Click);
            // 
            // b_cancel
            // 
            b_cancel.DialogResult = DialogResult.Cancel;
            b_cancel.Location = new Point(297, 248);
            b_cancel.Name = "b_cancel";
            b_cancel.Size = new Size(75, 23);
            b_cancel.Text = "Cancel";
            // 
            // openFileDialog1
            // 
            openFileDialog1.Filter = "PFX (*.pfx;*.p12)|*.pfx;*.p12|*.*|*.*";
            // 
            // FSettings
            // 
            AcceptButton = b_ok;
            CancelButton = b_cancel;
            ClientSize = new Size(384, 283);
            Controls.Add(ch_showsplash);
            Controls.Add(ch_nooutlstart);
            Controls.Add(ch_usbauto);
            Controls.Add(ch_minimizetotray);
            Controls.Add(ch_minimizeonclose);
            Controls.Add(ch_noappointemail);
            Controls.Add(l_cert);
            Controls.Add(t_certpath);
            Controls.Add(b_browse);
            Controls.Add(l_certpwd);
            Controls.Add(t_certpwd);
            Controls.Add(b_ok);
            Controls.Add(b_cancel);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FSettings";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Settings";
            Load += new EventHandler(FSettings_Load);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
