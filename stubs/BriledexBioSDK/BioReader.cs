// Stand-in for the BrileDex Bio reader and its SDK, which can't be had here; written from the calls
// BriledexBio makes. The finger on the reader is the PGM image that BRILEDEXBIO_FINGER names, read
// when the reader opens; unset or unreadable means no reader connected. The reader's memory
// (serial number, finishing date, calibration) lives as long as the process.
using System;
using System.Threading;
using Stubs;

namespace BriledexBioSDK
{
    public static class BioReader
    {
        public const string Firmware = "1.0.0";

        public const string Model = "BriledexBio";

        public static string Version
        {
            get { return typeof(BioReader).Assembly.GetName().Version.ToString(); }
        }

        /// <summary>
        /// The template's grid: one mean grey level for each of Cells x Cells parts of the image.
        /// </summary>
        private const int Cells = 16;

        private static readonly object device = new object();

        private static byte[] finger;

        private static int fingerWidth, fingerHeight;

        private static string serialNumber = "";

        private static string finishedAt = "";

        private static int calibrationMin = 0, calibrationMax = 255, spoofNorm, spoofConfidence;

        public static bool Open()
        {
            lock (device)
            {
                finger = StandInImage.Read("BRILEDEXBIO_FINGER", out fingerWidth, out fingerHeight);
                return finger != null;
            }
        }

        public static void Close()
        {
            lock (device)
                finger = null;
        }

        public static bool CaptureImage(out byte[] image, out int width, out int height)
        {
            // A capture takes about as long as the reader's exposure.
            Thread.Sleep(100);
            lock (device)
            {
                image = finger == null ? null : (byte[])finger.Clone();
                width = image == null ? 0 : fingerWidth;
                height = image == null ? 0 : fingerHeight;
                return image != null;
            }
        }

        public static bool CaptureTemplate(out string template, out byte[] image, out int width, out int height, out int quality)
        {
            template = "";
            quality = 0;
            if (!CaptureImage(out image, out width, out height))
                return false;

            byte[] cells = new byte[Cells * Cells];
            int ridged = 0;
            for (int cy = 0; cy < Cells; cy++)
                for (int cx = 0; cx < Cells; cx++)
                {
                    double sum = 0, squares = 0;
                    int count = 0;
                    for (int y = cy * height / Cells; y < (cy + 1) * height / Cells; y++)
                        for (int x = cx * width / Cells; x < (cx + 1) * width / Cells; x++)
                        {
                            int v = image[y * width + x];
                            sum += v;
                            squares += v * v;
                            count++;
                        }
                    double mean = count == 0 ? 0 : sum / count;
                    cells[cy * Cells + cx] = (byte)mean;
                    // A part with ridges has contrast; a part without finger is flat.
                    if (count > 0 && squares / count - mean * mean > 100)
                        ridged++;
                }
            template = Convert.ToBase64String(cells);
            quality = ridged * 100 / (Cells * Cells);
            return true;
        }

        /// <summary>
        /// Merges three templates of a finger into their mean; the score, 0 to 100, tells how alike they are.
        /// </summary>
        public static bool MergeTemplates(string template1, string template2, string template3, out string template, out int score)
        {
            template = "";
            score = 0;
            byte[][] templates = new byte[3][];
            try
            {
                templates[0] = Convert.FromBase64String(template1);
                templates[1] = Convert.FromBase64String(template2);
                templates[2] = Convert.FromBase64String(template3);
            }
            catch (FormatException)
            {
                return false;
            }
            int length = templates[0].Length;
            if (length == 0 || templates[1].Length != length || templates[2].Length != length)
                return false;

            byte[] merged = new byte[length];
            double difference = 0;
            for (int i = 0; i < length; i++)
            {
                int mean = (templates[0][i] + templates[1][i] + templates[2][i]) / 3;
                merged[i] = (byte)mean;
                difference += Math.Abs(templates[0][i] - mean) + Math.Abs(templates[1][i] - mean) + Math.Abs(templates[2][i] - mean);
            }
            template = Convert.ToBase64String(merged);
            score = (int)Math.Round(100 - difference * 100 / (3.0 * length * 255));
            return true;
        }

        public static bool GetDeviceInfo(out string firmware, out string serial, out string model)
        {
            lock (device)
            {
                firmware = Firmware;
                serial = serialNumber;
                model = Model;
                return finger != null;
            }
        }

        public static bool WriteSerialNumber(string serial, string date)
        {
            lock (device)
            {
                if (finger == null)
                    return false;
                serialNumber = serial;
                finishedAt = date;
                return true;
            }
        }

        /// <summary>
        /// Stores the grey levels that the adjusted image stretches to 0..255, and the spoof
        /// detection's settings. The reader takes levels of 0 to 255, min below max.
        /// </summary>
        public static bool Calibrate(int min, int max, int norm, int confidence)
        {
            lock (device)
            {
                if (finger == null || min < 0 || max > 255 || min >= max)
                    return false;
                calibrationMin = min;
                calibrationMax = max;
                spoofNorm = norm;
                spoofConfidence = confidence;
                return true;
            }
        }

        public static bool CaptureAdjustedImage(out byte[] image, out int width, out int height)
        {
            if (!CaptureImage(out image, out width, out height))
                return false;
            lock (device)
                for (int i = 0; i < image.Length; i++)
                    image[i] = (byte)Math.Max(0, Math.Min(255, (image[i] - calibrationMin) * 255 / (calibrationMax - calibrationMin)));
            return true;
        }
    }
}
