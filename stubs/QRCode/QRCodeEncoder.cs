// Stand-in for the ThoughtWorks QR encoder used by FMain (the pairing QR code), written from that caller.
// The encoding itself is handed on to QRCoder's QRCodeGenerator with the requested version and error
// correction level; the modules are painted here onto a System.Drawing.Bitmap at the requested scale.
//
// Encode throws when the text does not fit the requested version (FMain tries versions 2..39 in turn and
// keeps the first that does not throw). QRCodeVersion 0 (or less) lets QRCoder pick the smallest version.
// QRCoder chooses the segment mode itself (numeric, alphanumeric or byte) from the text, so
// QRCodeEncodeMode is kept but only informative. The image includes the standard 4-module quiet zone.

using System;
using System.Drawing;
using System.Drawing.Imaging;
using QRCoder;

namespace ThoughtWorks.QRCode.Codec
{
    public class QRCodeEncoder
    {
        public enum ENCODE_MODE
        {
            ALPHA_NUMERIC,
            NUMERIC,
            BYTE,
        }

        public enum ERROR_CORRECTION
        {
            L,
            M,
            Q,
            H,
        }

        public QRCodeEncoder()
        {
            QRCodeEncodeMode = ENCODE_MODE.BYTE;
            QRCodeErrorCorrect = ERROR_CORRECTION.M;
            QRCodeVersion = 7;
            QRCodeScale = 4;
        }

        public ENCODE_MODE QRCodeEncodeMode { get; set; }
        public ERROR_CORRECTION QRCodeErrorCorrect { get; set; }
        /// <summary>1..40; 0 or less picks the smallest version that holds the text.</summary>
        public int QRCodeVersion { get; set; }
        /// <summary>Pixels per module.</summary>
        public int QRCodeScale { get; set; }

        /// <summary>Encodes content as a QR symbol and returns it as a bitmap.</summary>
        /// <exception cref="ArgumentException">The text does not fit the requested version, or a setting is out of range.</exception>
        public Bitmap Encode(string content)
        {
            if (content == null) throw new ArgumentNullException("content");
            if (QRCodeVersion > 40) throw new ArgumentOutOfRangeException("QRCodeVersion", QRCodeVersion, "QR versions are 1 to 40");
            if (QRCodeScale < 1) throw new ArgumentOutOfRangeException("QRCodeScale", QRCodeScale, "scale must be at least 1");
            int requested = QRCodeVersion <= 0 ? -1 : QRCodeVersion;

            QRCodeData data;
            using (QRCodeGenerator gen = new QRCodeGenerator())
            {
                try
                {
                    data = gen.CreateQrCode(content, EccLevel(), false, false, QRCodeGenerator.EciMode.Default, requested);
                }
                catch (Exception x)
                {
                    throw new ArgumentException(
                        string.Format("text of {0} characters does not fit QR version {1} ({2})", content.Length, QRCodeVersion, x.Message), x);
                }
            }
            using (data)
            {
                if (requested > 0 && data.Version != requested)
                    throw new ArgumentException(string.Format("text of {0} characters does not fit QR version {1}", content.Length, requested));
                return Render(data);
            }
        }

        private QRCodeGenerator.ECCLevel EccLevel()
        {
            switch (QRCodeErrorCorrect)
            {
                case ERROR_CORRECTION.L: return QRCodeGenerator.ECCLevel.L;
                case ERROR_CORRECTION.Q: return QRCodeGenerator.ECCLevel.Q;
                case ERROR_CORRECTION.H: return QRCodeGenerator.ECCLevel.H;
                default: return QRCodeGenerator.ECCLevel.M;
            }
        }

        private Bitmap Render(QRCodeData data)
        {
            int n = data.ModuleMatrix.Count; // modules per side, quiet zone included
            int scale = QRCodeScale;
            Bitmap bmp = new Bitmap(n * scale, n * scale, PixelFormat.Format32bppArgb);
            try
            {
                using (Graphics g = Graphics.FromImage(bmp))
                using (SolidBrush fg = new SolidBrush(Color.Black))
                {
                    g.Clear(Color.White);
                    for (int y = 0; y < n; y++)
                    {
                        var row = data.ModuleMatrix[y];
                        for (int x = 0; x < n; x++)
                            if (row[x])
                                g.FillRectangle(fg, x * scale, y * scale, scale, scale);
                    }
                }
                return bmp;
            }
            catch
            {
                bmp.Dispose();
                throw;
            }
        }
    }
}
