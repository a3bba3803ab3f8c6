/*
 * Takes a base64 image in any format System.Drawing can read, redraws it into a Bitmap and returns
 * it re-encoded as base64 BMP bytes; invalid base64 throws FormatException.
 */
using System;
using System.IO;

namespace Stratus.WindowsClient.Utility
{
    internal static class Graphics
    {
        public static string ConvertToBitmap(string jpeg)
        {
            using var ms = new MemoryStream(Convert.FromBase64String(jpeg));
            using var image = System.Drawing.Image.FromStream(ms);
            using var bmp = new System.Drawing.Bitmap(image);

            using var bitmapStream = new MemoryStream();
            bmp.Save(bitmapStream, System.Drawing.Imaging.ImageFormat.Bmp);
            var result = bitmapStream.ToArray();

            return Convert.ToBase64String(result);
        }
    }
}
