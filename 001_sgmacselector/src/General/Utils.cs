using System.Windows.Forms;
using System.Drawing;

namespace General
{
	class Utils
	{
		/// <summary>
		/// Get the amount the form has been scaled from the default.
		/// </summary>
		/// <param name="form">The target form.</param>
		/// <returns>The scaling factor based on the form's current size.</returns>
		public static SizeF GetScaleFactor(Form form)
		{
			// Ratio to 96 DPI; at 120 DPI both factors are 1.25.
			return new SizeF((float)(form.CurrentAutoScaleDimensions.Width / 96.0),
							(float)(form.CurrentAutoScaleDimensions.Height / 96.0));
		}

		/// <summary>
		/// Get the height of the target form's font normalized for 96 DPI.
		/// </summary>
		/// <param name="form">The target form.</param>
		/// <returns>The specified form's font's height normalized for 96 DPI.</returns>
		public static int GetNormalSizedFontHeight(Form form)
		{
			// Scales the size by 96/DPI before measuring, e.g. by 0.8 at 120 DPI.
			using (Font font = new Font(
					form.Font.FontFamily,
					(float)(form.Font.Size * (96.0 / form.CurrentAutoScaleDimensions.Height))
				))
			{
				return font.Height;
			}
		}

		/// <summary>
		/// Get the height of the rows in the target grid view.
		/// </summary>
		/// <param name="gridView">The target grid view.</param>
		/// <returns>The height of the rows in the target grid view.</returns>
		public static int GetRowHeight(DataGridView gridView)
		{
			// Taken from the first row only, so rows are assumed equal in height. 0 means no rows,
			// which the callers treat as nothing to measure.
			int rowHeight = 0;
			if (gridView.Rows.Count > 0)
			{
				rowHeight = gridView.Rows[0].Height;
			}
			return rowHeight;
		}

		/// <summary>
		/// Get the extra pixel count for the the target grid view.
		/// </summary>
		/// <param name="gridView">The target grid view.</param>
		/// <returns>the extra pixel count for the specified grid view.</returns>
		public static int GetExtraPixelCount(DataGridView gridView)
		{
			int pixelCount = 0;
			int rowHeight = GetRowHeight(gridView);
			if (rowHeight > 0)
			{
				// Pixels left after whole rows, less 2 for the border with visual styles or 4
				// without, so the result may be negative. 108 px under the header at 18 px rows
				// gives 0 - 2 = -2.
				pixelCount = (gridView.Height - gridView.ColumnHeadersHeight) % rowHeight
					- (Application.RenderWithVisualStyles ? 2 : 4);
			}
			return pixelCount;
		}

		/// <summary>
		/// Get the visible row count for the target grid view.
		/// </summary>
		/// <param name="gridView">The target grid view.</param>
		/// <returns>The visible row count for the specified grid view.</returns>
		public static int GetVisibleRowCount(DataGridView gridView)
		{
			int visibleRowCount = 0;
			int rowHeight = GetRowHeight(gridView);
			if (rowHeight > 0)
			{
				// Counts whole rows only: 117 px at 18 px rows gives 6.
				visibleRowCount = (gridView.Height - gridView.ColumnHeadersHeight) / rowHeight;
			}
			return visibleRowCount;
		}

		/// <summary>
		/// Reduce the size of the target form so that it will fit inside the current screen's workign area.
		/// </summary>
		/// <param name="form">The target form.</param>
		public static void ReduceSizeIfTooLarge(Form form)
		{
			// Only the size is clamped; the form's position is left as is.
			Rectangle workingArea = Screen.GetWorkingArea(form);
			if (form.Width > workingArea.Width)
			{
				form.Width = workingArea.Width;
			}
			if (form.Height > workingArea.Height)
			{
				form.Height = workingArea.Height;
			}
		}

		/// <summary>
		/// Convert the target color bitmap to grayscale.
		/// </summary>
		/// <param name="image">The target image.</param>
		/// <returns>Converted image.</returns>
		public static Bitmap ConvertToGrayScale(Bitmap image)
		{
			Bitmap grayBitmap = new Bitmap(image);
			for (int x = 0; x < image.Width; x++)
			{
				for (int y = 0; y < image.Height; y++)
				{
					Color c = image.GetPixel(x, y);
					// The weights sum to 1, so gray stays within 0 to 255; alpha is kept.
					int gray = (int)((0.3 * c.R) + (0.59 * c.G) + (0.11 * c.B));
					grayBitmap.SetPixel(x, y, Color.FromArgb(c.A, gray, gray, gray));
				}
			}
			return grayBitmap;
		}

		/// <summary>
		/// Get a image from an icon for the specified size and scale factor.
		/// </summary>
		/// <param name="icon">The target icon.</param>
		/// <param name="size">The resulting image size.</param>
		/// <param name="scaleFactor">The scaling factor for size; only its width is used.</param>
		/// <returns>The resulting image based on the specified icon and size.</returns>
		public static Image GetImageFromIcon(Icon icon, int size, SizeF scaleFactor)
		{
			using (Icon sizedIcon = GetIconFromIcon(icon, size, scaleFactor))
			{
				return sizedIcon.ToBitmap();
			}
		}

		/// <summary>
		/// Get an icon from an icon for the specified size and scale factor.
		/// </summary>
		/// <param name="icon">The target icon.</param>
		/// <param name="size">The resulting icon size.</param>
		/// <param name="scaleFactor">The scaling factor for size; only its width is used.</param>
		/// <returns>The resulting icon based on the specified icon and size.</returns>
		public static Icon GetIconFromIcon(Icon icon, int size, SizeF scaleFactor)
		{
			// Only the width factor is used and the product is truncated: 16 at 1.25 gives 20, and
			// at 1.125 gives 18.
			int actualSize = (int)(size * scaleFactor.Width);
			return new Icon(icon, actualSize, actualSize);
		}
	}
}
