using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MelteRex.Helpers;

public static class ImageHelper
{
    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    static extern bool DeleteObject(IntPtr hObject);

    /// <summary>
    /// The logo is 140 by 140 pixels with 80 pixel text, centred, inside a rounded rectangle.
    /// </summary>
    public static System.Drawing.Bitmap CreateLogoBitMap(string text)
    {
        int width = 140;
        int height = 140;
        
        // Create a bitmap with the specified width, height, and pixel format.
        System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(width, height);
        
        // Create a graphics object from the bitmap.
        using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            // Fill the bitmap with the background color.
            System.Drawing.Color backgroundColor = System.Drawing.Color.FromArgb(242, 242, 247);
            System.Drawing.Color textColor = System.Drawing.Color.FromArgb(111, 79, 200);            
            using System.Drawing.SolidBrush backgroundBrush = new System.Drawing.SolidBrush(backgroundColor);
            using System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(textColor);

            // Create the font settings.
            using System.Drawing.Font font = new System.Drawing.Font("Segoe UI", 80, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Pixel);
            
            // Create a rounded rectangle path.
            using System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
            // A radius of 7 gives a 14 by 14 arc at each corner.
            int cornerRadius = 7;
            System.Drawing.RectangleF bounds = new System.Drawing.RectangleF(0, 0, width, height);
            // The arcs go clockwise from the top left (180°, 270°, 0°, 90°), and CloseAllFigures
            // joins them into one outline.
            path.AddArc(bounds.Left, bounds.Top, cornerRadius * 2, cornerRadius * 2, 180, 90);
            path.AddArc(bounds.Right - cornerRadius * 2, bounds.Top, cornerRadius * 2, cornerRadius * 2, 270, 90);
            path.AddArc(bounds.Right - cornerRadius * 2, bounds.Bottom - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - cornerRadius * 2, cornerRadius * 2, cornerRadius * 2, 90, 90);
            path.CloseAllFigures();

            // Set the clipping region to the rounded rectangle path.
            graphics.SetClip(path);

            // Fill the bitmap with the background color.
            graphics.FillRectangle(backgroundBrush, 0, 0, width, height);

            // Measure the size of the text.
            System.Drawing.SizeF textSize = graphics.MeasureString(text, font);

            // Calculate the position of the text.
            float xPos = (width - textSize.Width) / 2;
            // Centring example: text 100 pixels wide gives xPos = (140 - 100) / 2 = 20.
            float yPos = (height - textSize.Height) / 2;
            
            // Draw the text on the bitmap.
            graphics.DrawString(text, font, textBrush, new System.Drawing.PointF(xPos, yPos));
        }
        // The caller owns the returned bitmap and must dispose it.
        return bitmap;
    }

    /// <summary>
    /// Builds a WPF image from the GDI+ logo bitmap.
    /// </summary>
    public static ImageSource CreateLogoImageSource(string text)
    {
        System.Drawing.Bitmap bitmap = CreateLogoBitMap(text);
        // The GDI bitmap handle is copied into the BitmapSource, so it is deleted right after.
        IntPtr hBitmap = bitmap.GetHbitmap();
        // Convert the Bitmap to BitmapSource
        BitmapSource imgSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
            hBitmap,
            IntPtr.Zero,
            System.Windows.Int32Rect.Empty,
            BitmapSizeOptions.FromEmptyOptions());
        DeleteObject(hBitmap);

        // Freezing makes the image read-only and usable from other threads.
        imgSource.Freeze();
        // The GDI+ bitmap is disposed only after the BitmapSource has been created and frozen.
        bitmap.Dispose(); // Dispose of the original Bitmap after conversion

        return imgSource;
    }
}
