using System.Drawing;
using System.Windows.Forms;

namespace GUI
{
	/// <summary>
	/// This is a custom PictureBox that allows to smooth
	/// the image while scaling.
	/// </summary>
	public class SmoothPictureBox : PictureBox
	{
		/// <summary>
		/// Replaces the base painting, so the image is always stretched over the whole client area
		/// with bilinear filtering, whatever SizeMode is set to.
		/// </summary>
		protected override void OnPaint(PaintEventArgs pe)
		{
			Graphics g = pe.Graphics;           
			
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.Default;  
			g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear; 
			g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighSpeed; 
			
			if (this.Image != null)
				g.DrawImage (this.Image, this.ClientRectangle);
			
		}
		
	}
}
