/*
 * Adapts a scanner from the UFScanner library to the CaptureDevice base class. DeviceStart and
 * DeviceStop only log; all device work happens in GetImage. GetImage initializes the scanner
 * manager, captures one image from the first scanner, saves it as a BMP and reloads it. It then
 * flips the image vertically, turns it into one grayscale byte per pixel, hands it to ReceiveImage
 * and returns it. Template and merge calls return empty results, and CropFingerprint trims fixed
 * margins.
 */
using System;
using System.Drawing;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using Suprema;
using System.Threading;

namespace RemoteBio
{
    internal class SupremaBioMini : CaptureDevice
    {
        System.ComponentModel.ISynchronizeInvoke si;
        int width;
        int height;
        /// <summary>
        /// Holds the image between its capture and its return in GetImage, and is cleared once
        /// handed out.
        /// </summary>
        public byte[] imagemCapturada;
        public SupremaBioMini()
        {}

        protected virtual void OnCapture()
        {    
        }

  

        /// <summary>
        /// Removes 20 columns on the left, 42 on the right and 10 rows at the top, copying pixel by
        /// pixel. Example: a 300-wide, 400-high image becomes 238 by 390, and output pixel (0,0)
        /// comes from input pixel (20,10). The input must be wider than 62 and taller than 10.
        /// </summary>
        public override FingerprintImage CropFingerprint(FingerprintImage fpi)
        {
            LogFile.Info("CropFingerprint");
            int _minX = 20;
            int _maxX = 42;
            int _minY = 10;
            int _maxY = 0;

            // recorta a imagem com essas variaveis.
            FingerprintImage fpiCropped;
            fpiCropped.Height = fpi.Height - _minY - _maxY;
            fpiCropped.Width = fpi.Width - _minX- _maxX;
            fpiCropped.CalcVar = 0;
            fpiCropped.Img = new byte[fpiCropped.Height * fpiCropped.Width];
            for (int y = 0; y < fpiCropped.Height; y++)
            {
                for (int x = 0; x < fpiCropped.Width; x++)
                {
                    fpiCropped.Img[y * fpiCropped.Width + x] = fpi.Img[(y + _minY) * fpi.Width + (x + _minX)];
                }
            }
            return fpiCropped;
        }

        /// <summary>
        /// Returns empty values; this reader does not produce templates.
        /// </summary>
        public override void GetTemplate(out string outTemplate, out byte[] outImage, out int outWidth, out int outHeight, out int outQuality)
        {
            outTemplate = "";
            outImage = null;
            outWidth = 0;
            outHeight = 0;
            outQuality = 0;
        }

        public override void MergeTemplates(string temp1, string temp2, string temp3, out string outTemplate, out int score)
        {
            score = 0;
            outTemplate = "";
        }

        protected override int CalcVarThreshold()
        {
            return 500;
        }

        public byte[] ImageToByteArray(Image imageIn)
        {
            using (var ms = new MemoryStream())
            {
                imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                return ms.ToArray();
            }
        }

        private byte[] ObjectToByteArray(Object obj)
        {
            if (obj == null)
                return null;
            BinaryFormatter bf = new BinaryFormatter();
            using (var ms = new MemoryStream())
            {
                bf.Serialize(ms, obj);
                return ms.ToArray();
            }
        }


        protected override bool DeviceStart()
        {
            LogFile.Info("DeviceStart");
            LogFile.Info("ThreadId DeviceStart: " + AppDomain.GetCurrentThreadId());
            return true;
        }

        protected override bool DeviceStop()
        {
            LogFile.Info("DeviceStop");
            return true;
        }

        protected override bool GetImages()
        {
            return false;
        }

        /// <summary>
        /// Each call sets up and tears down the scanner manager, so no scanner state carries over
        /// between captures. On any early return, Width, Height and Img stay 0, 0 and null.
        /// </summary>
        protected override void GetImage(out int Width, out int Height, out byte[] Img)
        {
            Thread.Sleep(1000);
            Width = 0;
            Height = 0;
            Img = null;

            UFScannerManager scannerManager = new UFScannerManager(this.si);
            UFScanner scanner = new UFScanner();
            UFS_STATUS initStatus = scannerManager.Init();
            try
            {
                LogFile.Info("UFScannerManager Status: " + initStatus.ToString());
                LogFile.Info("UFScannerManager Scanners: " + scannerManager.Scanners);
                scanner.TemplateSize = 384;
                scanner.Timeout = 5;
                scanner.Brightness = 100;
                scanner.Sensitivity = 7;
                scanner.DetectCore = false;
                scanner.UseSIF = false;

                // Stops when initialization failed or no scanner is attached; the finally block
                // still calls Uninit.
                if (initStatus != UFS_STATUS.UFS_OK || scannerManager.Scanners.Count == 0)
                {
                    return;
                }
                LogFile.Info("BioMini ID: "+scannerManager.Scanners[0].ID);
                var status = scanner.SetScanner(scannerManager.Scanners[0].ID);

                LogFile.Info("UFScanner SetScanner Status: " + status.ToString());
                if (status == UFS_STATUS.UFS_OK)
                {
                    LogFile.Info("Start CaptureSingleImage()");
                    var statusCap = scanner.CaptureSingleImage();
                    LogFile.Info("StatusCaptureSingleImage: " + statusCap.ToString());
                    if (statusCap != UFS_STATUS.UFS_OK)
                    {
                        return;
                    }
                    // The name carries a timestamp down to the millisecond, so consecutive
                    // captures write separate files.
                    String filename = @"C:\ProgramData\BrileDex\BioUSB\Images\" + "sbmimage" + DateTime.Now.ToString(".yyyy.MM.dd.HH.mm.ss.fff").Replace(":", "") + ".bmp";
                    scanner.SaveCaptureImageBufferToBMP(filename);
                    LogFile.Info("Saved to file " + filename);
                    using (var image = Image.FromFile(filename))
                    {
                        // Rotate180FlipX amounts to a vertical flip: the top and bottom rows swap,
                        // while left and right stay in place.
                        image.RotateFlip(RotateFlipType.Rotate180FlipX);
                        byte[] imgInvertida = null;
                        using (var bmp = new Bitmap(image))
                        {

                            imgInvertida = new byte[image.Width * image.Height];
                            for (int y = 0; y < image.Height; y++)
                            {
                                for (int x = 0; x < image.Width; x++)
                                {
                                    // Averages the three colour channels with integer division;
                                    // for example, (30, 60, 91) gives 181 / 3 = 60.
                                    imgInvertida[y * image.Width + x] = (byte)((bmp.GetPixel(x, y).R + bmp.GetPixel(x, y).G + bmp.GetPixel(x, y).B) / 3);
                                }
                            }
                        }

                        imagemCapturada = imgInvertida;
                        ReceiveImage(image.Width, image.Height, imagemCapturada);

                        width = image.Width;
                        height = image.Height;
                    }
                    LogFile.Info("GetImage Successfully");
                }
            }
            finally
            {
                scannerManager.Uninit();
            }
            // Runs after Uninit. Clearing the field afterwards means each image is returned only
            // once.
            if (imagemCapturada != null)
            {
                Width = width;
                Height = height;
                Img = imagemCapturada;
                imagemCapturada = null;
            }
        }
    }
}
