/*
 * A picture box that sets anti-aliasing, high-quality compositing and bicubic interpolation on its
 * Graphics before the standard PictureBox painting runs.
 */
using System.Windows.Forms;
using System.Drawing.Drawing2D;

namespace GUI
{
    class SmoothPictureBox : PictureBox
    {
        protected override void OnPaint(PaintEventArgs pe)
        {
            pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            pe.Graphics.CompositingQuality = CompositingQuality.HighQuality;
            pe.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            base.OnPaint(pe);
        }
    }
}
