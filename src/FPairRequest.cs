/*
 * Presents a pending pairing request and records the user's answer on the shared PairReqProtItem.
 * setItem links the item and the window to each other and fills the labels. Accept sets
 * Progression to 1; closing the window any other way while Progression is still 0 sets it to
 * aborted.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BelraTix.Model;
using BelraTix.Net;

namespace BelraTix
{
    /// <summary>
    /// Asks the user to accept a phone's pairing request. The phone polls GetRequestStatus until
    /// Progression turns positive (accepted) or STATUS_ABORTED (refused, or the window closed).
    /// </summary>
    public class FPairRequest : Form
    {
        private PairReqProtItem prqpi;

        private IContainer components;
        private Label label1;
        private Label l_info;
        private Button b_accept;
        private Button b_refuse;

        public FPairRequest()
        {
            InitializeComponent();
        }

        public void setItem(PairReqProtItem prqpi)
        {
            this.prqpi = prqpi;
            prqpi.fprq = this;
            l_info.Text = prqpi.prq.brand + "\n" + prqpi.prq.model + "\n" + prqpi.prq.device + "\n" + prqpi.prq.uid;
        }

        private void b_accept_Click(object sender, EventArgs e)
        {
            // A uid that is already paired is registered again on commit, replacing its record.
            prqpi.prereset = MModel.Instance.getDevice(prqpi.prq.uid) != null;
            // Set before Close, so that FormClosed sees a nonzero value and leaves it alone.
            prqpi.Progression = 1;
            Close();
        }

        private void b_refuse_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void FPairRequest_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing without accepting refuses the request.
            if (prqpi.Progression == 0)
                prqpi.Progression = SyncMain.STATUS_ABORTED;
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
            b_accept = new Button();
            b_refuse = new Button();
            SuspendLayout();
            // 
            // label1
            // 
            label1.Location = new Point(12, 12);
            label1.Name = "label1";
            label1.Size = new Size(70, 64);
            label1.Text = "Brand:\nModel:\nDevice:\nUid:";
            // 
            // l_info
            // 
            l_info.Location = new Point(82, 12);
            l_info.Name = "l_info";
            l_info.Size = new Size(250, 64);
            // 
            // b_accept
            // 
            b_accept.Image = Properties.Resources.accept;
            b_accept.Location = new Point(132, 88);
            b_accept.Name = "b_accept";
            b_accept.Size = new Size(96, 28);
            b_accept.Text = "Accept";
            b_accept.TextImageRelation = TextImageRelation.ImageBeforeText;
            b_accept.UseVisualStyleBackColor = true;
            b_accept.Click += new EventHandler(b_accept_Click);
            // 
            // b_refuse
            // 
            b_refuse.Image = Properties.Resources.cancel;
            b_refuse.Location = new Point(236, 88);
            b_refuse.Name = "b_refuse";
            b_refuse.Size = new Size(96, 28);
            b_refuse.Text = "Refuse";
            b_refuse.TextImageRelation = TextImageRelation.ImageBeforeText;
            b_refuse.UseVisualStyleBackColor = true;
            b_refuse.Click += new EventHandler(b_refuse_Click);
            // 
            // FPairRequest
            // 
            ClientSize = new Size(344, 128);
            Controls.Add(b_refuse);
            Controls.Add(b_accept);
            Controls.Add(l_info);
            Controls.Add(label1);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FPairRequest";
            StartPosition = FormStartPosition.CenterScreen;
            Text = Properties.Resources.pairing_request;
            TopMost = true;
            FormClosed += new FormClosedEventHandler(FPairRequest_FormClosed);
            ResumeLayout(false);
        }
    }
}
