/*
 * Static helpers for DPI scaling, DataGridView row metrics, fitting a form onto its screen,
 * grayscale conversion and resizing icons. Scale factors are measured against 96 DPI.
 */
using System.Drawing;
using System.Windows.Forms;

namespace General
{
	class Utils
	{
        public static SizeF GetScaleFactor(Form form)
        {
            // The result is relative to 96 DPI, e.g. 120 DPI gives 1.25.
            return new SizeF(form.CurrentAutoScaleDimensions.Width / 96, form.CurrentAutoScaleDimensions.Height / 96);
        }

        public static int GetNormalSizedFontHeight(Form form)
        {
            // This undoes DPI scaling of the form font, e.g. 12 pt at 144 DPI becomes 8 pt. The
            // temporary font is disposed after its pixel Height is read.
            using (Font font = new Font(form.Font.FontFamily, form.Font.Size * (96 / form.CurrentAutoScaleDimensions.Height)))
                return font.Height;
        }

        public static int GetRowHeight(DataGridView gridView)
        {
            int rowHeight = 0;

            if (gridView.Rows.Count > 0)
            {
                // The first row's height is used for every row; an empty grid gives 0, which the
                // callers read as no rows.
                rowHeight = gridView.Rows[0].Height;
            }

            return rowHeight;
        }

        public static int GetExtraPixelCount(DataGridView gridView)
        {
            int extraPixelCount = 0;
            int rowHeight = GetRowHeight(gridView);

            if (rowHeight > 0)
            {
                // This counts the pixels left below the last whole row, minus a border allowance
                // of 2 or 4. E.g. height 200, header 23, row 22: 177 % 22 = 1, minus 2 gives -1,
                // so the result can be negative.
                extraPixelCount = (gridView.Height - gridView.ColumnHeadersHeight) % rowHeight - (Application.RenderWithVisualStyles ? 2 : 4);
            }

            return extraPixelCount;
        }

        public static int GetVisibleRowCount(DataGridView gridView)
        {
            int visibleRowCount = 0;
            int rowHeight = GetRowHeight(gridView);

            if (rowHeight > 0)
            {
                // With the same numbers, 177 / 22 gives 8 whole rows.
                visibleRowCount = (gridView.Height - gridView.ColumnHeadersHeight) / rowHeight;
            }

            return visibleRowCount;
        }

        public static void ReduceSizeIfTooLarge(Form form)
        {
            // This uses the working area, not including the taskbar, of the screen that holds most
            // of the form.
            Rectangle workingArea = Screen.GetWorkingArea(form);

            if (form.Width > workingArea.Width)
                form.Width = workingArea.Width;

            if (form.Height > workingArea.Height)
                form.Height = workingArea.Height;
        }

        // Returns a copy of the original image.
        public static Bitmap ConvertToGrayScale(Bitmap image)
        {
            Bitmap grayImage = new Bitmap(image);

            for (int i = 0; i < image.Width; i++)
            {
                for (int j = 0; j < image.Height; j++)
                {
                    Color color = image.GetPixel(i, j);

                    // The weights add up to 1 and alpha is kept; e.g. pure red (255,0,0) gives
                    // 76.5, truncated to 76.
                    int gray = (int) (0.3 * color.R + 0.59 * color.G + 0.11 * color.B);
                    grayImage.SetPixel(i, j, Color.FromArgb(color.A, gray, gray, gray));
                }
            }

            return grayImage;
        }

        public static Image GetImageFromIcon(Icon icon, int size, SizeF scaleFactor)
        {
            // The resized icon is disposed after ToBitmap has made a separate bitmap from it.
            using (Icon resized = GetIconFromIcon(icon, size, scaleFactor))
                return resized.ToBitmap();
        }

        public static Icon GetIconFromIcon(Icon icon, int size, SizeF scaleFactor)
        {
            // Only the width factor is used, and the result is truncated, e.g. 32 at 1.5 gives a
            // 48×48 request.
            int scaledSize = (int) (size * scaleFactor.Width);
            return new Icon(icon, scaledSize, scaledSize);
        }

    }
}
