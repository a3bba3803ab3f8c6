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

            using var ms1 = new MemoryStream();
            bmp.Save(ms1, System.Drawing.Imaging.ImageFormat.Bmp);
            var result = ms1.ToArray();

            return Convert.ToBase64String(result);
        }
    }
}
