/*
 * Builds a borderless, topmost white window, 300 by 72 pixels and centred on screen, with an icon
 * and a bold title; KillMe's EventHandler signature lets it be attached to an event.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BelraTix
{
    /// <summary>
    /// Shown on its own thread while the program starts; Program.closeSplash closes it.
    /// </summary>
    public class FSplash : Form
    {
        private IContainer components;
        private PictureBox picture;
        private Label label1;

        public FSplash()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Closes the window; invoked on the splash thread.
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

        /// <summary>
        /// Settings are applied between BeginInit/SuspendLayout and EndInit/ResumeLayout(false), so
        /// the controls are laid out once at the end.
        /// </summary>
        private void InitializeComponent()
        {
            picture = new PictureBox();
            label1 = new Label();
            ((ISupportInitialize)picture).BeginInit();
            SuspendLayout();
            // 
            // picture
            // 
            picture.Image = Properties.Resources.sync;
            picture.Location = new Point(12, 12);
            picture.Name = "picture";
            picture.Size = new Size(48, 48);
            picture.SizeMode = PictureBoxSizeMode.CenterImage;
            // 
            // label1
            // 
            label1.Font = new Font(Font.FontFamily, 16F, FontStyle.Bold);
            label1.Location = new Point(72, 12);
            label1.Name = "label1";
            label1.Size = new Size(216, 48);
            label1.Text = "Local Sync";
            label1.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // FSplash
            // 
            BackColor = Color.White;
            ClientSize = new Size(300, 72);
            Controls.Add(label1);
            Controls.Add(picture);
            FormBorderStyle = FormBorderStyle.None;
            Name = "FSplash";
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ((ISupportInitialize)picture).EndInit();
            ResumeLayout(false);
        }
    }
}
