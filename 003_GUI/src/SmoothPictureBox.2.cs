using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace GUI {
  /**
   * Special PictureBox class extending the standard Windows PictureBox class.
   * 
   * Used for smoother handling of standard PictureBox class. Mainly for drawing the Gateway and Client logos and
   * change images on hovering.
   */
  class SmoothPictureBox : PictureBox {

    /**
     * Called to draw the picture box
     */
    protected override void OnPaint(PaintEventArgs pe) {
      // These settings only affect drawing that happens on this Graphics. They are set before
      // base.OnPaint so that the image is drawn with them.
      pe.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
      pe.Graphics.CompositingQuality = CompositingQuality.HighQuality;
      pe.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;

      base.OnPaint(pe);
    }
  }
}
