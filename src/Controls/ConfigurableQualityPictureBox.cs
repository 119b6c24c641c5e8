using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelraTix.Controls
{
    /// <summary>
    /// A PictureBox whose scaling quality can be set, so the QR code is enlarged with sharp
    /// pixels. A null setting keeps the Graphics default.
    /// </summary>
    public class ConfigurableQualityPictureBox : PictureBox
    {
        public CompositingQuality? CompositingQuality { get; set; }
        public InterpolationMode? InterpolationMode { get; set; }
        public SmoothingMode? SmoothingMode { get; set; }

        protected override void OnPaint(PaintEventArgs pe)
        {
            if (CompositingQuality.HasValue) pe.Graphics.CompositingQuality = CompositingQuality.Value;
            if (InterpolationMode.HasValue) pe.Graphics.InterpolationMode = InterpolationMode.Value;
            if (SmoothingMode.HasValue) pe.Graphics.SmoothingMode = SmoothingMode.Value;
            base.OnPaint(pe);
        }
    }
}
