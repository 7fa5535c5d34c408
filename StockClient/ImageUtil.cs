// Conversión de fotos: bytes a imagen y archivo elegido a JPEG chico para subir.

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace StockClient
{
    public static class ImageUtil
    {
        private const int MaxSide = 1024;   // así la foto queda muy por debajo de los 3 MB del servidor

        // Imagen independiente del stream (se puede cerrar); null si los bytes no son una imagen.
        public static Bitmap FromBytes(byte[] bytes)
        {
            // Image.FromStream needs its stream for the image's lifetime. The Bitmap copy lets
            // both be disposed here.
            if (bytes == null || bytes.Length == 0) return null;
            try
            {
                using (var ms = new MemoryStream(bytes))
                using (Image img = Image.FromStream(ms))
                    return new Bitmap(img);
            }
            catch { return null; }
        }

        // Lee la imagen del archivo, la achica si hace falta y la devuelve como JPEG.
        public static byte[] JpegFromFile(string path)
        {
            // File read errors propagate to the caller. Data that cannot be decoded gives null
            // instead.
            using (Bitmap src = FromBytes(File.ReadAllBytes(path)))
            {
                if (src == null) return null;
                // Scales so the longer side is at most MaxSide, and never enlarges. 4000×3000
                // gives k = 0.256, so 1024×768. Max(1, …) keeps very thin images at least 1 px
                // wide or high.
                double k = Math.Min(1.0, (double)MaxSide / Math.Max(src.Width, src.Height));
                using (var bmp = new Bitmap(src, Math.Max(1, (int)(src.Width * k)), Math.Max(1, (int)(src.Height * k))))
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Jpeg);
                    return ms.ToArray();
                }
            }
        }
    }
}
