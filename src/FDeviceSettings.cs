/*
 * Shows one paired device's details and lets the user change the PC folder used for its file sync.
 * DeviceObj must be set before the window is shown, because it fills the labels and keeps the
 * device that OK writes back to both the object and the DEVICES table. Cancel closes without
 * writing anything.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BelraTix.Db;
using BelraTix.Model;

namespace BelraTix
{
    /// <summary>
    /// Shows a paired device and keeps its one setting, the PC folder that file sync uses for it.
    /// Opened after pairing and on a double-click in the device list.
    /// </summary>
    public class FDeviceSettings : Form
    {
        private Device device;

        private IContainer components;
        private Label label1;
        private Label l_info;
        private Label label2;
        private TextBox t_syncdir;
        private Button b_browse;
        private Button b_ok;
        private Button b_cancel;

        public FDeviceSettings()
        {
            InitializeComponent();
        }

        public Device DeviceObj
        {
            set
            {
                device = value;
                // An MTime of zero ticks means the device has not synced yet and shows as blank.
                // The five lines line up with label1's captions.
                l_info.Text = value.Brand + "\n" + value.Model + "\n" + value.SDevice + "\n" + value.Uid + "\n" + (value.MTime.Ticks == 0 ? "" : value.MTime.ToShortDateString() + " " + value.MTime.ToShortTimeString());
                t_syncdir.Text = value.SyncDir;
            }
        }

        private void b_browse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                // Starts the folder browser at the current text, so a folder already set is
                // preselected.
                fbd.SelectedPath = t_syncdir.Text;
                if (fbd.ShowDialog(this) == DialogResult.OK)
                    t_syncdir.Text = fbd.SelectedPath;
            }
        }

        private void b_ok_Click(object sender, EventArgs e)
        {
            // The device is the one MModel holds, so file sync reads the new folder at once.
            device.SyncDir = t_syncdir.Text;
            // Runs even when the folder is unchanged; an empty text box stores an empty folder.
            Dao.Instance.updateDeviceSyncDir(device.Id, device.SyncDir);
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
            l_info = new Label();
            label2 = new Label();
            t_syncdir = new TextBox();
            b_browse = new Button();
            b_ok = new Button();
            b_cancel = new Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.Location = new Point(12, 12);
            label1.Name = "label1";
            label1.Size = new Size(70, 80);
            label1.Text = "Brand:\nModel:\nDevice:\nUid:\nLast sync:";
            // 
            // l_info
            // 
            l_info.Location = new Point(82, 12);
            l_info.Name = "l_info";
            l_info.Size = new Size(290, 80);
            // 
            // label2
            // 
            label2.Location = new Point(12, 100);
            label2.Name = "label2";
            label2.Size = new Size(360, 16);
            label2.Text = "Folder synced with this device:";
            // 
            // t_syncdir
            // 
            t_syncdir.Location = new Point(12, 120);
            t_syncdir.Name = "t_syncdir";
            t_syncdir.Size = new Size(320, 20);
            // 
            // b_browse
            // 
            b_browse.Location = new Point(338, 118);
            b_browse.Name = "b_browse";
            b_browse.Size = new Size(34, 24);
            b_browse.Text = "...";
            b_browse.UseVisualStyleBackColor = true;
            b_browse.Click += new EventHandler(b_browse_Click);
            // 
            // b_ok
            // 
            b_ok.DialogResult = DialogResult.OK;
            b_ok.Location = new Point(212, 154);
            b_ok.Name = "b_ok";
            b_ok.Size = new Size(75, 24);
            b_ok.Text = "OK";
            b_ok.UseVisualStyleBackColor = true;
            b_ok.Click += new EventHandler(b_ok_Click);
            // 
            // b_cancel
            // 
            b_cancel.DialogResult = DialogResult.Cancel;
            b_cancel.Location = new Point(297, 154);
            b_cancel.Name = "b_cancel";
            b_cancel.Size = new Size(75, 24);
            b_cancel.Text = "Cancel";
            b_cancel.UseVisualStyleBackColor = true;
            // 
            // FDeviceSettings
            // 
            AcceptButton = b_ok;
            CancelButton = b_cancel;
            ClientSize = new Size(384, 190);
            Controls.Add(b_cancel);
            Controls.Add(b_ok);
            Controls.Add(b_browse);
            Controls.Add(t_syncdir);
            Controls.Add(label2);
            Controls.Add(l_info);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FDeviceSettings";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            Text = "Device settings";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
