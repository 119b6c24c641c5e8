/*
 * The application's main window. On load it subscribes to network, USB and logger events, runs the
 * updater, starts networking, fills the device list and starts a background version check. Events
 * raised on other threads are posted to the UI thread with BeginInvoke, where they update the
 * status label, the QR code, the USB checkbox and the log list. The settings "minimizeonclose" and
 * "minimizetotray" decide whether closing or minimizing hides the window to the tray icon, and the
 * explicitclose flag lets the exit menu items close it for real. Other code reaches the form
 * through the static Instance and posts work to the UI thread through its public helper methods.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Net;
using System.Text;
using System.Windows.Forms;

using BelraTix.Model;
using BelraTix.Db;
using BelraTix.Outl;
using BelraTix.Net;
using BelraTix.Utils;

using log4net;
using System.Diagnostics;
using System.Reflection;

using ThoughtWorks.QRCode.Codec;
using System.Xml;
using System.IO;

namespace BelraTix
{
    public partial class FMain : Form
    {

        /// <summary>
        /// Holds the most recently constructed FMain; the public helpers below are meant to be
        /// called through it from other threads.
        /// </summary>
        public static FMain Instance { get; set; }
        public FMain()
        {
            Instance = this;
            InitializeComponent();
        }
        /// <summary>
        /// True except while usbChangedDelegateMethod sets the checkbox, so that a USB state pushed
        /// from NetInit is not written back to NetInit.
        /// </summary>
        private bool forwardUsbCheck = true;

        /// <summary>
        /// Runs checkfun; it is a background thread, so it does not keep the process alive at exit.
        /// </summary>
        private Thread versioncheckthr;

        /// <summary>
        /// Handlers are subscribed before updates and initNet run, so messages and network or USB
        /// events raised during start-up already reach the form.
        /// </summary>
        private void FMain_Load(object sender, EventArgs e)
        {
            this.Icon = Properties.Resources.syncldpi;
            NetInit.NetEvent += new NetInit.NetInitChangedHandler(NetInit_NetEvent);
            NetInit.UsbEvent += new NetInit.UsbChangedHandler(NetInit_UsbEvent);

            Logger.LogEvent += new Logger.LogHandler(Logger_LogEvent);
        
            AppUpdater.performUpdates();

            Logger.logMessage(Logger.Severity.VERBOSE, "Net start");
            NetInit.initNet();

            fillListView();
            Program.closeSplash();

            // Reading TimeZoneInfo.Local serves only as a probe; if it throws, the install_net35
            // text is logged as an error and loading goes on.
            try
            {
                TimeZoneInfo curzone = TimeZoneInfo.Local;
            }
            catch (Exception)
            {
                Logger.logMessage(Logger.Severity.ERROR, Properties.Resources.install_net35);
            }

            versioncheckthr = new Thread(new ThreadStart(checkfun));
            versioncheckthr.IsBackground = true;
            versioncheckthr.Start();

            // The designer sets TopMost to true; it is cleared once loading has finished.
            TopMost = false;

            // Hides the window when it starts minimized and "minimizetotray" is on, so only the
            // tray icon remains.
            if (FormWindowState.Minimized == WindowState && AppSettings.Instance.getBool("minimizetotray",false))
            {
                Visible = false;
            }

            if (OController.LessMode)
            {
                Logger.logMessage(Logger.Severity.MESSAGE, string.Format(Properties.Resources.outlook_less));
            }
            else
            {
                string email = null;
                // If reading the address throws, an error box is shown and Close is called, but
                // the method keeps running: email is still null, so the invalid-address warning
                // below is logged and wakeClient is still called.
                try
                {
                    email = OController.Instance.getOutlookUserAddress();
                }
                catch (Exception ex)
                {
                    log4.Error("could not start application", ex);
                    MessageBox.Show(Properties.Resources.outlook_failed + " " + Properties.Resources.error + ": " + ex.Message, Properties.Resources.error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.Close();
                }
                // An address counts as valid only when it is non-null and contains an "@".
                if (email != null && email.Contains("@"))
                {
                    Logger.logMessage(Logger.Severity.MESSAGE, string.Format(Properties.Resources.email_address, Ut.nz(email)));
                } 
                else
                {
                    Logger.logMessage(Logger.Severity.WARNING, string.Format(Properties.Resources.email_address_invalid, Ut.nz(email)));
                }
            }
            MulticastServer.Instance.wakeClient();
        }

        /// <summary>
        /// Runs on versioncheckthr. It loads an XML document with a 10-second timeout and no
        /// XmlResolver, so no external resources are fetched while parsing. It shows the update
        /// dialog on the UI thread only when the product name matches and the running version is
        /// smaller. Any failure is logged at VERBOSE level, and the finally block closes the stream
        /// and the response.
        /// </summary>
        private void checkfun()
        {
            WebRequest webreq = null;
            HttpWebResponse webresp = null;
            Stream webstream = null;
            try
            {
                webreq = WebRequest.Create("http://updates.example/data/localsyncinfo.xml");
                webreq.Timeout = 10000;
                webresp = (HttpWebResponse)webreq.GetResponse();
                webstream = webresp.GetResponseStream();
                
                XmlDocument infoDoc = new XmlDocument();
                infoDoc.XmlResolver = null;
                infoDoc.Load(webstream);

                string name = infoDoc.DocumentElement.GetAttribute("name");
                string version = infoDoc.DocumentElement.GetAttribute("version");
                string lang = Application.CurrentCulture.TwoLetterISOLanguageName;
                string text = null;

                // Each child's first attribute is read as a language code. An "en" child is used
                // only while no text has been found, and a child matching the UI language always
                // replaces the text. For children en, de with language de the de text wins; for
                // de, en the en child is skipped.
                foreach (XmlNode node in infoDoc.DocumentElement.ChildNodes)
                {
                    if ((node.Attributes[0].Value == "en" && text == null) || node.Attributes[0].Value == lang)
                        text = ((XmlCDataSection)node.FirstChild).Value;
                }


                if (AboutBox1.AssemblyProduct.Equals(name) && Ut.versionIsSmaller(AboutBox1.AssemblyVersion, version))
                {
                    // The update form is opened through BeginInvoke because this method is not on
                    // the UI thread.
                    this.BeginInvoke(new TwoTextDelegate(openUpdateForm), new object[] { version, text });
                }
            }
            catch (Exception  e)
            {
                Logger.logMessage(Logger.Severity.VERBOSE, "Error while checking app update " + e.Message);
            }
            finally
            {
                if (webstream != null)
                    webstream.Close();
                if (webresp != null)
                    webresp.Close();
            }
        }

        public delegate void TwoTextDelegate(string text1, string text2);

        private void openUpdateForm(string version, string text)
        {
            new FUpdate(version, text).ShowDialog();
        }

        /// <summary>
        /// Called by NetInit, possibly from another thread; the checkbox update is posted to the UI
        /// thread. Any exception, such as one from a form without a window handle, is ignored and
        /// the update is lost.
        /// </summary>
        private void NetInit_UsbEvent(bool useUsb)
        {
            try
            {
                this.BeginInvoke(new UsbChangedDelegate(usbChangedDelegateMethod), useUsb);
            }
            catch (Exception)
            {
            }

        }
        public delegate void UsbChangedDelegate(bool useusb);

        /// <summary>
        /// When the log list grows beyond this count, its 500 oldest rows are removed at once: 5001
        /// rows become 4501.
        /// </summary>
        private const int MAXLOGLINES = 5000;
        /// <summary>
        /// Counts every row ever added, including trimmed ones; it only throttles column resizing.
        /// </summary>
        private int addedLogRows = 0;
        static readonly ILog log4 = LogManager.GetLogger("OController");

        /// <summary>
        /// Runs on the UI thread through Logger_LogEvent. Messages at DIAGNOSTIC severity or above
        /// in the enum order are not shown. The severity's integer value serves as the image index
        /// into images, except that an error with ssl set uses VERBOSE's image.
        /// </summary>
        private void Logger_LogEventInvoked(DateTime time, Logger.Severity severity, string message, bool ssl)
        {
            if (severity >= Logger.Severity.DIAGNOSTIC)
                return;

            
            addedLogRows++;
            log.BeginUpdate();
            ListViewItem lvi = new ListViewItem(time.ToShortDateString() + " " + time.ToLongTimeString(), (int)((ssl && severity == Logger.Severity.ERROR) ? Logger.Severity.VERBOSE : severity));
            lvi.SubItems.Add(message);

            log.Items.Add(lvi);

            // Columns are resized for each of the first 19 rows and after that only on every 30th
            // row: rows 1 to 19 resize, rows 20 to 29 don't, row 30 does.
            if (addedLogRows % 30 == 0 || addedLogRows < 20) log.AutoResizeColumns(ColumnHeaderAutoResizeStyle.ColumnContent);
            if (log.Items.Count > MAXLOGLINES)
            {
                for (int i = 0; i < 500; i++)
                {
                    log.Items.RemoveAt(0);
                }
            }

            log.EndUpdate();
            // Scrolls to the newest row, and DoEvents lets the list repaint while messages arrive
            // in bursts.
            log.EnsureVisible(log.Items.Count - 1);
            Application.DoEvents();
        }

        private void Logger_LogEvent(DateTime time, Logger.Severity severity, string message, bool ssl)
        {
            try
            {
                // BeginInvoke runs the row on the UI thread even while the form's window is still
                // being created, and EndInvoke blocks the logging thread until the row is added.
                // Any failure, such as a form without a window handle, drops the message without
                // logging it.
                this.EndInvoke(this.BeginInvoke(new Logger.LogHandler(Logger_LogEventInvoked), time, severity, message, ssl));
            }
            catch (Exception)
            {
            }
        }

        private void NetInit_NetEvent(IPAddress[] addresses, int port)
        {
            // NormalServer raises this event from its own thread, so the work is handed to the UI
            // thread.
            this.BeginInvoke(new NetInit.NetInitChangedHandler(netChangedDelegateMethod), addresses, port);
        }

        /// <summary>
        /// Runs on the UI thread. A null or empty address array only sets the error text; the QR
        /// image and tooltip then stay as they were. Otherwise the label shows the first address
        /// and notes when more exist. The tooltip lists all addresses only when there are several.
        /// Any exception is swallowed, leaving the UI partly updated.
        /// </summary>
        private void netChangedDelegateMethod(IPAddress[] addresses, int port)
        {
            if (addresses == null || addresses.Length == 0)
            {
                this.l_netinit.Text = Properties.Resources.neterror;
                return;
            }
            try
            {
                string tooltip = "";
                l_netinit.Text = NetUtils.constructAddress(addresses[0], port);
                if (addresses.Length > 1)
                {
                    l_netinit.Text += " (" + Properties.Resources.multiple_addresses + ")";
                }

                // The QR payload starts with the database uid from Dao.
                string payload = Dao.Instance.getDbUid();
                string entry;
                foreach (IPAddress address in addresses)
                {
                    entry = ";" + NetUtils.constructAddress(address, port);
                    if (tooltip.Length > 0) tooltip += "\n";
                    tooltip += NetUtils.constructAddress(address, port);
                    // The QR payload is the db uid followed by ";address" entries, cut off before
                    // it would reach 500 characters. For example, a 480-character payload and a
                    // 25-character entry give 505, so that entry and all later ones are left out.
                    // The tooltip text already holds the address that did not fit.
                    if (payload.Length + entry.Length >= 500) break;
                    payload += entry;
                }

                if (addresses.Length > 1)
                {
                    this.l_netinit.ToolTipText = tooltip;
                    statusStrip1.ShowItemToolTips = true;
                }
                else
                {
                    this.l_netinit.ToolTipText = "";
                    statusStrip1.ShowItemToolTips = false;
                }

                QRCodeEncoder qrCodeEncoder = new QRCodeEncoder();
                qrCodeEncoder.QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.M;
                qrCodeEncoder.QRCodeEncodeMode = QRCodeEncoder.ENCODE_MODE.BYTE;
                qrCodeEncoder.QRCodeScale = 3;
                // Versions 2 to 39 are tried in order, and the first one whose Encode does not
                // throw is kept, so a longer payload moves to a higher version. If every version
                // fails, the previous image stays.
                for (int i = 2; i < 40; i++)
                {
                    try
                    {
                        qrCodeEncoder.QRCodeVersion = i;
                        this.qrcodepic.Image = qrCodeEncoder.Encode(payload);
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Rebuilds the device list from MModel. Each row uses image index 0 and keeps its Device
        /// in Tag, which the context menu and double-click read back. A modification time of zero
        /// ticks, the DateTime default, gives an empty last column.
        /// </summary>
        public void fillListView()
        {
			this.l_devices.Items.Clear();
            foreach (Device d in MModel.Instance.getDevicesList())
            {
                ListViewItem lvi = new ListViewItem(d.Model, 0);
                lvi.SubItems.Add(d.Brand);
                lvi.SubItems.Add(d.SDevice);
                
                lvi.SubItems.Add( d.MTime.Ticks == 0 ? "" : d.MTime.ToShortDateString() + " " + d.MTime.ToShortTimeString());
				lvi.Tag = d;
				this.l_devices.Items.Add(lvi);
            }
            this.l_devices.AutoResizeColumns(ColumnHeaderAutoResizeStyle.HeaderSize);
        }


        /// <summary>
        /// The public methods below are called from other threads and post their work to the UI
        /// thread with BeginInvoke, without waiting for it to run.
        /// </summary>
        public delegate void CreatePrqFormDelegate(PairReqProtItem prqpi);
        public void PrqFormDelegateMethod(PairReqProtItem prqpi)
        {
            FPairRequest fpr = new FPairRequest();
            fpr.setItem(prqpi);
            fpr.Show();
        }


        public delegate void CloseFormDelegate(Form f);
        /// <summary>
        /// A null form or one that is already hidden is ignored.
        /// </summary>
        public void CloseFormDelegateMethod(Form f)
        {
            if (f != null && f.Visible)
                f.Close();
        }


        public delegate void PlainMethodDelegate();

        public delegate void NewDeviceNotifyDelegate(Device d);
        /// <summary>
        /// Refreshes the device list before opening the new device's settings dialog, which blocks
        /// until closed.
        /// </summary>
        public void NewDeviceImpl(Device d)
        {
            fillListView();
            showDeviceSettings(d);
        }

        public void createPrqForm(PairReqProtItem prqpi)
        {
            this.BeginInvoke(new CreatePrqFormDelegate(PrqFormDelegateMethod), prqpi);
        }

        public void closeForm(Form f)
        {
            this.BeginInvoke(new CloseFormDelegate(CloseFormDelegateMethod), f);
        }

        public void notifyFunc(PlainMethodDelegate pmd)
        {
            this.BeginInvoke(pmd);
        }

        public void notifyDeviceFunc(NewDeviceNotifyDelegate ndd, Device d)
        {
            this.BeginInvoke(ndd, d);
        }

        /// <summary>
        /// Only the first selected device is removed from the model; this handler does not call
        /// fillListView.
        /// </summary>
        private void menu_removepartn_Click(object sender, EventArgs e)
        {
            if (l_devices.SelectedItems.Count > 0)
            {
                Device d = (Device)l_devices.SelectedItems[0].Tag;
                MModel.Instance.removeDevice(d.Uid);
            }
        }

        private void l_devices_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            e.DrawBackground();
            e.DrawFocusRectangle();
            e.DrawText();
        }


        private void l_devices_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {
            e.DrawBackground();
            e.DrawText();
        }

        private void l_devices_DrawColumnHeader(object sender, DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawBackground();
            e.DrawText();
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new AboutBox1().ShowDialog();
        }

        private void l_devices_DoubleClick(object sender, EventArgs e)
        {
            if (l_devices.SelectedItems.Count > 0)
            {
                showDeviceSettings((Device)l_devices.SelectedItems[0].Tag);
            }
        }

        /// <summary>
        /// The settings dialog is modal and owned by this form.
        /// </summary>
        private void showDeviceSettings(Device d)
        {
            FDeviceSettings fds = new FDeviceSettings();
            fds.DeviceObj = d;
            fds.ShowDialog(this);
        }

        private void log_KeyPress(object sender, KeyPressEventArgs e)
        {

        }


        /// <summary>
        /// Ctrl+C copies the selected log rows, one per line as time, tab, message and CRLF; with
        /// nothing selected the clipboard is left unchanged. Ctrl+A selects every row.
        /// </summary>
        private void log_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.C && e.Control)
            {
                StringBuilder sb = new StringBuilder();
                foreach (ListViewItem lv in log.SelectedItems)
                {
                    sb.Append(lv.Text);
                    sb.Append("\t");
                    sb.Append(lv.SubItems[1].Text);
                    sb.Append("\r\n");
                }
                if (sb.Length > 0)
                    Clipboard.SetText(sb.ToString());
            }
            if (e.KeyCode == Keys.A && e.Control)
            {
                foreach (ListViewItem l in log.Items)
                    l.Selected = true;
            }
        }

        private void menuToolStripMenuItem_Click(object sender, EventArgs e)
        {

        }


        /// <summary>
        /// Set by the two exit menu items so that FMain_FormClosing lets the close go through
        /// instead of hiding the window.
        /// </summary>
        private bool explicitclose = false;
        /// <summary>
        /// The certificate path is read before the settings dialog so that a change can be detected
        /// afterwards. The USB watcher, the tray icon and the SSL server are then brought in line
        /// with the saved settings.
        /// </summary>
        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            string oldcustCertPath = AppSettings.Instance.getString("custcertpath", "");
            new FSettings().ShowDialog();
            if (!AppSettings.Instance.getBool("usbauto", false))
            {
                UsbWatcher.destroyInstance();
            } 
            else
            {
                // Only the read of UsbWatcher.Instance happens here, as the counterpart of
                // destroyInstance in the other branch.
                UsbWatcher uw = UsbWatcher.Instance;
            }

            if (AppSettings.Instance.getBool("minimizeonclose",false))
            {
                notifier.Visible = true;
            }
            else
            {
                notifier.Visible = false;
            }

            // The SSL server is destroyed and initialized again only when the custom certificate
            // path changed.
            if (oldcustCertPath != AppSettings.Instance.getString("custcertpath", "")) {
                SslServer.destroy(false);
                SslServer.initSslServer();
            }
        }


        private void ch_usb_CheckedChanged(object sender, EventArgs e)
        {
            // forwardUsbCheck is false while the checkbox is being set from a NetInit event. This
            // stops the change from being written back to NetInit.UseUsb.
            if (forwardUsbCheck) NetInit.UseUsb = ch_usb.Checked;
        }

        /// <summary>
        /// Clearing forwardUsbCheck around the assignment keeps ch_usb_CheckedChanged from sending
        /// the value back to NetInit.
        /// </summary>
        public void usbChangedDelegateMethod(bool useusb)
        {
            this.forwardUsbCheck = false;
            this.ch_usb.Checked = useusb;
            this.forwardUsbCheck = true;
        }


        private void birthdayAnniversaryIntegrityToolToolStripMenuItem_Click(object sender, EventArgs e)
        {
            new FBIntegrity().ShowDialog();
        }


        /// <summary>
        /// With "minimizeonclose" the tray icon is always shown; otherwise it is shown only while
        /// the window is hidden.
        /// </summary>
        private void FMain_VisibleChanged(object sender, EventArgs e)
        {
            if (AppSettings.Instance.getBool("minimizeonclose",false))
            {
                notifier.Visible = true;
            }
            else
            {
                notifier.Visible = !((Form)sender).Visible;
            }
        }

        /// <summary>
        /// Minimizing hides the window only when "minimizetotray" is on; a hidden window then shows
        /// the running balloon for 2000 milliseconds.
        /// </summary>
        private void FMain_SizeChanged(object sender, EventArgs e)
        {
            if (FormWindowState.Minimized == WindowState)
            {
                if (AppSettings.Instance.getBool("minimizetotray", false))
                    Visible = false;
            }

            // Not while the form is being created: Mono, unlike Windows, would show the balloon of
            // the hidden tray icon then.
            if (!Visible && IsHandleCreated)
            {
                notifier.ShowBalloonTip(2000, "Local Sync", Properties.Resources.lsync_running, ToolTipIcon.Info);
            }
        }

        /// <summary>
        /// Brings the window back from the tray and restores its normal size.
        /// </summary>
        private void toolStripMenuItem1_Click(object sender, EventArgs e)
        {
            this.Visible = true;
            this.WindowState = FormWindowState.Normal;
        }

        /// <summary>
        /// With "minimizeonclose" on and no explicit exit, a close by the user is cancelled and the
        /// window is minimized and hidden. Other close reasons, such as a system shutdown, go
        /// through, as does every close when the setting is off.
        /// </summary>
        private void FMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (AppSettings.Instance.getBool("minimizeonclose",false))
            {
                if (explicitclose == false)
                {
                    if (e.CloseReason != CloseReason.UserClosing)
                        return;
                    e.Cancel = true;
                    this.WindowState = FormWindowState.Minimized;
                    this.Visible = false;
                }
            }

        }

        /// <summary>
        /// The restore item is offered only while the window is hidden.
        /// </summary>
        private void notifmenu_Opening(object sender, CancelEventArgs e)
        {
            if (this.Visible)
            {
                toolStripMenuItem1.Visible = false;
            }
            else
            {
                toolStripMenuItem1.Visible = true;
            }
        }

        private void toolStripMenuItem2_Click(object sender, EventArgs e)
        {
            explicitclose = true;
            // The tray icon is hidden first; under Mono a shown icon can keep the process alive.
            notifier.Visible = false;
            Close();
        }

        /// <summary>
        /// With "minimizeonclose" the double-click toggles the window and shows the balloon when
        /// hiding it; otherwise it always shows and restores the window.
        /// </summary>
        private void notifier_DoubleClick(object sender, EventArgs e)
        {
            if (AppSettings.Instance.getBool("minimizeonclose",false))
            {
                Visible = !Visible;
                if (Visible)
                    WindowState = FormWindowState.Normal;
                else
                    notifier.ShowBalloonTip(2000, "Local Sync", Properties.Resources.lsync_running, ToolTipIcon.Info);
            }
            else
            {
                Visible = true;
                WindowState = FormWindowState.Normal;
            }
        }

        /// <summary>
        /// The main menu's exit item sets explicitclose so that FMain_FormClosing does not turn the
        /// close into a hide.
        /// </summary>
        private void toolStripMenuItem3_Click(object sender, EventArgs e)
        {
            explicitclose = true;
            Close();
        }

        /// <summary>
        /// Opens the resource text with the shell; a failure is written both to the log list and to
        /// log4net.
        /// </summary>
        private void qAToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(Properties.Resources.help_qa);
            }
            catch (Exception xe)
            {
                Logger.logMessage(Logger.Severity.ERROR, xe.Message);
                log4.Error("could not open url", xe);
            }
        }

        /// <summary>
        /// Same handling as the Q&amp;A item, using the help_local_sync resource.
        /// </summary>
        private void localSyncHelpToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Process.Start(Properties.Resources.help_local_sync);
            } 
            catch (Exception xe)
            {
                Logger.logMessage(Logger.Severity.ERROR, xe.Message);
                log4.Error("could not open url", xe);
            }
        }
    }
}
