// Part of the stand-in readers (see README): the finger on a stand-in reader is a binary PGM (P5)
// image file named by an environment variable.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace Stubs
{
    public static class StandInImage
    {
        /// <summary>
        /// The grey pixels, row by row, of the PGM file that the variable names; null when it is
        /// unset or unreadable, which means no reader is connected.
        /// </summary>
        public static byte[] Read(string variable, out int width, out int height)
        {
            width = height = 0;
            try
            {
                byte[] file = File.ReadAllBytes(Environment.GetEnvironmentVariable(variable));
                int pos = 0;
                string[] header = new string[4];
                for (int i = 0; i < 4; i++)
                {
                    StringBuilder token = new StringBuilder();
                    while (char.IsWhiteSpace((char)file[pos]) || file[pos] == '#')
                    {
                        if (file[pos] == '#')
                            while (file[pos] != '\n') pos++;
                        pos++;
                    }
                    while (!char.IsWhiteSpace((char)file[pos])) token.Append((char)file[pos++]);
                    header[i] = token.ToString();
                }
                pos++;
                int w = int.Parse(header[1]), h = int.Parse(header[2]);
                if (header[0] != "P5" || int.Parse(header[3]) > 255 || file.Length - pos < w * h)
                    return null;
                byte[] pixels = new byte[w * h];
                Buffer.BlockCopy(file, pos, pixels, 0, pixels.Length);
                width = w;
                height = h;
                return pixels;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes grey pixels as a BMP file.
        /// </summary>
        public static void SaveBmp(string filename, byte[] pixels, int width, int height)
        {
            using (Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb))
            {
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                    {
                        byte v = pixels[y * width + x];
                        bmp.SetPixel(x, y, Color.FromArgb(v, v, v));
                    }
                bmp.Save(filename, ImageFormat.Bmp);
            }
        }
    }
}
