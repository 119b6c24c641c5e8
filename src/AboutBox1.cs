using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace BelraTix
{
    /// <summary>
    /// Product, version, copyright and description from the assembly attributes, and the licence.
    /// </summary>
    public class AboutBox1 : Form
    {
        private IContainer components;
        private PictureBox logoPictureBox;
        private Label labelProductName;
        private Label labelVersion;
        private Label labelCopyright;
        private TextBox textBoxDescription;
        private Button okButton;

        public AboutBox1()
        {
            InitializeComponent();
            // This must come after InitializeComponent, because that method creates the labels;
            // setting Text any earlier would hit null fields.
            this.Text = String.Format("About {0}", AssemblyProduct);
            this.labelProductName.Text = AssemblyProduct;
            this.labelVersion.Text = String.Format("Version {0}", AssemblyVersion);
            this.labelCopyright.Text = AssemblyCopyright;
            this.textBoxDescription.Text = AssemblyDescription + "\r\n\r\n" + Properties.Resources.licence;
        }

        #region Assembly Attribute Accessors

        public static string AssemblyProduct
        {
            get { return ((AssemblyProductAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false)[0]).Product; }
        }

        public static string AssemblyVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        private static string AssemblyDescription
        {
            get { return ((AssemblyDescriptionAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false)[0]).Description; }
        }

        private static string AssemblyCopyright
        {
            get { return ((AssemblyCopyrightAttribute)Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false)[0]).Copyright; }
        }
        #endregion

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
            logoPictureBox = new PictureBox();
            labelProductName = new Label();
            labelVersion = new Label();
            labelCopyright = new Label();
            textBoxDescription = new TextBox();
            okButton = new Button();
            ((ISupportInitialize)logoPictureBox).BeginInit();
            SuspendLayout();
            // 
            // logoPictureBox
            // 
            logoPictureBox.Image = Properties.Resources.sync;
            logoPictureBox.Location = new Point(12, 12);
            logoPictureBox.Name = "logoPictureBox";
            logoPictureBox.Size = new Size(48, 48);
            logoPictureBox.SizeMode = PictureBoxSizeMode.CenterImage;
            // 
            // labelProductName
            // 
            labelProductName.Font = new Font(Font.FontFamily, 12F, FontStyle.Bold);
            labelProductName.Location = new Point(72, 12);
            labelProductName.Name = "labelProductName";
            labelProductName.Size = new Size(300, 22);
            // 
            // labelVersion
            // 
            labelVersion.Location = new Point(72, 38);
            labelVersion.Name = "labelVersion";
            labelVersion.Size = new Size(300, 18);
            // 
            // labelCopyright
            // 
            labelCopyright.Location = new Point(72, 58);
            labelCopyright.Name = "labelCopyright";
            labelCopyright.Size = new Size(300, 18);
            // 
            // textBoxDescription
            // 
            textBoxDescription.Location = new Point(12, 84);
            textBoxDescription.Multiline = true;
            textBoxDescription.Name = "textBoxDescription";
            textBoxDescription.ReadOnly = true;
            textBoxDescription.ScrollBars = ScrollBars.Both;
            textBoxDescription.Size = new Size(360, 120);
            textBoxDescription.TabStop = false;
            // 
            // okButton
            // 
            okButton.DialogResult = DialogResult.Cancel;
            okButton.Location = new Point(297, 214);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.Text = "&OK";
            // 
            // AboutBox1
            // 
            AcceptButton = okButton;
            CancelButton = okButton;
            ClientSize = new Size(384, 249);
            Controls.Add(okButton);
            Controls.Add(textBoxDescription);
            Controls.Add(labelCopyright);
            Controls.Add(labelVersion);
            Controls.Add(labelProductName);
            Controls.Add(logoPictureBox);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "AboutBox1";
            ShowIcon = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ((ISupportInitialize)logoPictureBox).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
