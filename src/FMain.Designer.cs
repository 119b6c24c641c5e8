using System.Windows.Forms;

namespace BelraTix
{
    partial class FMain
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private StatusStrip statusStrip1;
        private ContextMenuStrip menu_devlist;
        private ToolStripMenuItem menu_removepartn;
        private ToolStripStatusLabel l_netinit;
        private SplitContainer splitContainer1;
        private ColumnHeader col2;
        private DBListView log;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem menuToolStripMenuItem;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private ColumnHeader col1;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private CheckBox ch_usb;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripMenuItem birthdayAnniversaryIntegrityToolToolStripMenuItem;
        private NotifyIcon notifier;
        private ContextMenuStrip notifmenu;
        private ToolStripMenuItem toolStripMenuItem1;
        private SplitContainer splitContainer2;
        private ListView l_devices;
        private ColumnHeader columnHeader1;
        private ColumnHeader columnHeader2;
        private ColumnHeader columnHeader3;
        private ColumnHeader columnHeader4;
        private Controls.ConfigurableQualityPictureBox qrcodepic;
        private ToolStripMenuItem wontSyncReportToolStripMenuItem;
        private ToolStripMenuItem toolStripMenuItem2;
        private ToolStripMenuItem toolStripMenuItem3;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem localSyncHelpToolStripMenuItem;
        private ToolStripMenuItem qAToolStripMenuItem;
        private ToolStripSeparator toolStripMenuItem4;

        private System.Windows.Forms.ImageList images;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FMain));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.splitContainer2 = new System.Windows.Forms.SplitContainer();
            this.l_devices = new System.Windows.Forms.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.menu_devlist = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menu_removepartn = new System.Windows.Forms.ToolStripMenuItem();
            this.qrcodepic = new BelraTix.Controls.ConfigurableQualityPictureBox();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.menuToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem3 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.localSyncHelpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem4 = new System.Windows.Forms.ToolStripSeparator();
            this.qAToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.birthdayAnniversaryIntegrityToolToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.wontSyncReportToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.log = new BelraTix.DBListView();
            this.col1 = new System.Windows.Forms.ColumnHeader();
            this.col2 = new System.Windows.Forms.ColumnHeader();
            this.images = new System.Windows.Forms.ImageList(this.components);
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.l_netinit = new System.Windows.Forms.ToolStripStatusLabel();
            this.ch_usb = new System.Windows.Forms.CheckBox();
            this.notifier = new System.Windows.Forms.NotifyIcon(this.components);
            this.notifmenu = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).BeginInit();
            this.splitContainer2.Panel1.SuspendLayout();
            this.splitContainer2.Panel2.SuspendLayout();
            this.splitContainer2.SuspendLayout();
            this.menu_devlist.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.qrcodepic)).BeginInit();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.notifmenu.SuspendLayout();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            resources.ApplyResources(this.splitContainer1.Panel1, "splitContainer1.Panel1");
            this.splitContainer1.Panel1.Controls.Add(this.splitContainer2);
            this.splitContainer1.Panel1.Controls.Add(this.menuStrip1);
            // 
            // splitContainer1.Panel2
            // 
            resources.ApplyResources(this.splitContainer1.Panel2, "splitContainer1.Panel2");
            this.splitContainer1.Panel2.Controls.Add(this.log);
            // 
            // splitContainer2
            // 
            resources.ApplyResources(this.splitContainer2, "splitContainer2");
            this.splitContainer2.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
            this.splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            resources.ApplyResources(this.splitContainer2.Panel1, "splitContainer2.Panel1");
            this.splitContainer2.Panel1.Controls.Add(this.l_devices);
            // 
            // splitContainer2.Panel2
            // 
            resources.ApplyResources(this.splitContainer2.Panel2, "splitContainer2.Panel2");
            this.splitContainer2.Panel2.BackColor = System.Drawing.Color.White;
            this.splitContainer2.Panel2.Controls.Add(this.qrcodepic);
            // 
            // l_devices
            // 
            resources.ApplyResources(this.l_devices, "l_devices");
            this.l_devices.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.l_devices.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3,
            this.columnHeader4});
            this.l_devices.ContextMenuStrip = this.menu_devlist;
            this.l_devices.FullRowSelect = true;
            this.l_devices.GridLines = true;
            this.l_devices.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.l_devices.Name = "l_devices";
            this.l_devices.UseCompatibleStateImageBehavior = false;
            this.l_devices.View = System.Windows.Forms.View.Details;
            this.l_devices.DoubleClick += new System.EventHandler(this.l_devices_DoubleClick);
            // 
            // columnHeader1
            // 
            resources.ApplyResources(this.columnHeader1, "columnHeader1");
            // 
            // columnHeader2
            // 
            resources.ApplyResources(this.columnHeader2, "columnHeader2");
            // 
            // columnHeader3
            // 
            resources.ApplyResources(this.columnHeader3, "columnHeader3");
            // 
            // columnHeader4
            // 
            resources.ApplyResources(this.columnHeader4, "columnHeader4");
            // 
            // menu_devlist
            // 
            resources.ApplyResources(this.menu_devlist, "menu_devlist");
            this.menu_devlist.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menu_removepartn});
            this.menu_devlist.Name = "menu_devlist";
            // 
            // menu_removepartn
            // 
            resources.ApplyResources(this.menu_removepartn, "menu_removepartn");
            this.menu_removepartn.Name = "menu_removepartn";
            this.menu_removepartn.Click += new System.EventHandler(this.menu_removepartn_Click);
            // 
            // qrcodepic
            // 
            resources.ApplyResources(this.qrcodepic, "qrcodepic");
            this.qrcodepic.BackColor = System.Drawing.Color.White;
            this.qrcodepic.CompositingQuality = new System.Nullable<System.Drawing.Drawing2D.CompositingQuality>();
            this.qrcodepic.InterpolationMode = new System.Nullable<System.Drawing.Drawing2D.InterpolationMode>(System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor);
            this.qrcodepic.Name = "qrcodepic";
            this.qrcodepic.SmoothingMode = new System.Nullable<System.Drawing.Drawing2D.SmoothingMode>(System.Drawing.Drawing2D.SmoothingMode.None);
            this.qrcodepic.TabStop = false;
            // 
            // menuStrip1
            // 
            resources.ApplyResources(this.menuStrip1, "menuStrip1");
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuToolStripMenuItem,
            this.helpToolStripMenuItem,
            this.toolsToolStripMenuItem});
            this.menuStrip1.Name = "menuStrip1";
            // 
            // menuToolStripMenuItem
            // 
            resources.ApplyResources(this.menuToolStripMenuItem, "menuToolStripMenuItem");
            this.menuToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.settingsToolStripMenuItem,
            this.toolStripMenuItem3,
            this.toolStripSeparator1,
            this.aboutToolStripMenuItem});
            this.menuToolStripMenuItem.Name = "menuToolStripMenuItem";
            this.menuToolStripMenuItem.Click += new System.EventHandler(this.menuToolStripMenuItem_Click);
            // 
            // settingsToolStripMenuItem
            // 
            resources.ApplyResources(this.settingsToolStripMenuItem, "settingsToolStripMenuItem");
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Click += new System.EventHandler(this.settingsToolStripMenuItem_Click);
            // 
            // toolStripMenuItem3
            // 
            resources.ApplyResources(this.toolStripMenuItem3, "toolStripMenuItem3");
            this.toolStripMenuItem3.Name = "toolStripMenuItem3";
            this.toolStripMenuItem3.Click += new System.EventHandler(this.toolStripMenuItem3_Click);
            // 
            // toolStripSeparator1
            // 
            resources.ApplyResources(this.toolStripSeparator1, "toolStripSeparator1");
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            // 
            // aboutToolStripMenuItem
            // 
            resources.ApplyResources(this.aboutToolStripMenuItem, "aboutToolStripMenuItem");
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            resources.ApplyResources(this.helpToolStripMenuItem, "helpToolStripMenuItem");
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.localSyncHelpToolStripMenuItem,
            this.toolStripMenuItem4,
            this.qAToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            // 
            // localSyncHelpToolStripMenuItem
            // 
            resources.ApplyResources(this.localSyncHelpToolStripMenuItem, "localSyncHelpToolStripMenuItem");
            this.localSyncHelpToolStripMenuItem.Name = "localSyncHelpToolStripMenuItem";
            this.localSyncHelpToolStripMenuItem.Click += new System.EventHandler(this.localSyncHelpToolStripMenuItem_Click);
            // 
            // toolStripMenuItem4
            // 
            resources.ApplyResources(this.toolStripMenuItem4, "toolStripMenuItem4");
            this.toolStripMenuItem4.Name = "toolStripMenuItem4";
            // 
            // qAToolStripMenuItem
            // 
            resources.ApplyResources(this.qAToolStripMenuItem, "qAToolStripMenuItem");
            this.qAToolStripMenuItem.Name = "qAToolStripMenuItem";
            this.qAToolStripMenuItem.Click += new System.EventHandler(this.qAToolStripMenuItem_Click);
            // 
            // toolsToolStripMenuItem
            // 
            resources.ApplyResources(this.toolsToolStripMenuItem, "toolsToolStripMenuItem");
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.birthdayAnniversaryIntegrityToolToolStripMenuItem,
            this.wontSyncReportToolStripMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            // 
            // birthdayAnniversaryIntegrityToolToolStripMenuItem
            // 
            resources.ApplyResources(this.birthdayAnniversaryIntegrityToolToolStripMenuItem, "birthdayAnniversaryIntegrityToolToolStripMenuItem");
            this.birthdayAnniversaryIntegrityToolToolStripMenuItem.Name = "birthdayAnniversaryIntegrityToolToolStripMenuItem";
            this.birthdayAnniversaryIntegrityToolToolStripMenuItem.Click += new System.EventHandler(this.birthdayAnniversaryIntegrityToolToolStripMenuItem_Click);
            // 
            // wontSyncReportToolStripMenuItem
            // 
            resources.ApplyResources(this.wontSyncReportToolStripMenuItem, "wontSyncReportToolStripMenuItem");
            this.wontSyncReportToolStripMenuItem.Name = "wontSyncReportToolStripMenuItem";
            // 
            // log
            // 
            resources.ApplyResources(this.log, "log");
            this.log.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.col1,
            this.col2});
            this.log.FullRowSelect = true;
            this.log.Name = "log";
            this.log.SmallImageList = this.images;
            this.log.UseCompatibleStateImageBehavior = false;
            this.log.View = System.Windows.Forms.View.Details;
            this.log.KeyDown += new System.Windows.Forms.KeyEventHandler(this.log_KeyDown);
            this.log.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.log_KeyPress);
            // 
            // col1
            // 
            resources.ApplyResources(this.col1, "col1");
            // 
            // col2
            // 
            resources.ApplyResources(this.col2, "col2");
            // 
            // images
            // 
            this.images.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("images.ImageStream")));
            this.images.TransparentColor = System.Drawing.Color.Transparent;
            this.images.Images.SetKeyName(0, "flag-green.png");
            this.images.Images.SetKeyName(1, "flag-yellow.png");
            this.images.Images.SetKeyName(2, "flag-yellow.png");
            this.images.Images.SetKeyName(3, "flag-green-key.png");
            // 
            // statusStrip1
            // 
            resources.ApplyResources(this.statusStrip1, "statusStrip1");
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.l_netinit});
            this.statusStrip1.Name = "statusStrip1";
            // 
            // l_netinit
            // 
            resources.ApplyResources(this.l_netinit, "l_netinit");
            this.l_netinit.Name = "l_netinit";
            // 
            // ch_usb
            // 
            resources.ApplyResources(this.ch_usb, "ch_usb");
            this.ch_usb.Name = "ch_usb";
            this.ch_usb.UseVisualStyleBackColor = true;
            this.ch_usb.CheckedChanged += new System.EventHandler(this.ch_usb_CheckedChanged);
            // 
            // notifier
            // 
            resources.ApplyResources(this.notifier, "notifier");
            this.notifier.ContextMenuStrip = this.notifmenu;
            this.notifier.DoubleClick += new System.EventHandler(this.notifier_DoubleClick);
            // 
            // notifmenu
            // 
            resources.ApplyResources(this.notifmenu, "notifmenu");
            this.notifmenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem1,
            this.toolStripMenuItem2});
            this.notifmenu.Name = "notifmenu";
            this.notifmenu.Opening += new System.ComponentModel.CancelEventHandler(this.notifmenu_Opening);
            // 
            // toolStripMenuItem1
            // 
            resources.ApplyResources(this.toolStripMenuItem1, "toolStripMenuItem1");
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Click += new System.EventHandler(this.toolStripMenuItem1_Click);
            // 
            // toolStripMenuItem2
            // 
            resources.ApplyResources(this.toolStripMenuItem2, "toolStripMenuItem2");
            this.toolStripMenuItem2.Name = "toolStripMenuItem2";
            this.toolStripMenuItem2.Click += new System.EventHandler(this.toolStripMenuItem2_Click);
            // 
            // FMain
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.ch_usb);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(this.statusStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "FMain";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FMain_FormClosing);
            this.Load += new System.EventHandler(this.FMain_Load);
            this.SizeChanged += new System.EventHandler(this.FMain_SizeChanged);
            this.VisibleChanged += new System.EventHandler(this.FMain_VisibleChanged);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.splitContainer2.Panel1.ResumeLayout(false);
            this.splitContainer2.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer2)).EndInit();
            this.splitContainer2.ResumeLayout(false);
            this.menu_devlist.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.qrcodepic)).EndInit();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.notifmenu.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
    }
}
