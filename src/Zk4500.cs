/*
 * Adapts a reader driven by the ZKFPEngX control to the CaptureDevice base class. The engine
 * delivers images through a callback. DeviceStart initializes the engine and attaches
 * LocalOnImageReceived, which saves each image as a BMP, reloads it as grayscale bytes, passes it
 * to ReceiveImage and keeps it in imagemCapturada. GetImage collects that field after a one-second
 * pause and clears it, and DeviceStop ends the engine. Template and merge calls return empty
 * values.
 */
using System;
using System.Drawing;
using ZKFPEngXControl;

namespace RemoteBio
{
    internal class Zk4500 : CaptureDevice
    {
        /// <summary>
        /// Engine object created once per device and reused across every start and stop cycle.
        /// </summary>
        private ZKFPEngX fp;
        public byte[] imagemCapturada;
        public Zk4500()
        {
            fp = new ZKFPEngX();

        }

        public event IZKFPEngXEvents_OnImageReceivedEventHandler ImageReceived;

        public event IZKFPEngXEvents_OnCaptureEventHandler Capture;


        /// <summary>
        /// Attaches the handlers currently on this class's ImageReceived to the engine event.
        /// Handlers added after this call are not forwarded.
        /// </summary>
        protected virtual void OnImageReceived()
        {
            IZKFPEngXEvents_OnImageReceivedEventHandler handler = ImageReceived;
            if (handler != null)
            {
                fp.OnImageReceived += handler;
            }
        }

        protected virtual void OnCapture()
        {
            IZKFPEngXEvents_OnCaptureEventHandler handler = Capture;
            if (handler != null)
            {
                fp.OnCapture += handler;
            }
        }

        /// <summary>
        /// Uses the same fixed margins as the other reader: 20 columns left, 42 right, 10 rows at
        /// the top and none at the bottom.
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
            fpiCropped.Width = fpi.Width - _minX - _maxX;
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
            using (var ms = new System.IO.MemoryStream())
            {
                imageIn.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                return ms.ToArray();
            }
        }

        private byte[] ObjectToByteArray(Object obj)
        {
            if (obj == null)
                return null;
            System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            using (var ms = new System.IO.MemoryStream())
            {
                bf.Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Engine callback for each image. Exceptions are logged and kept inside this method, so
        /// they never reach the engine.
        /// </summary>
        private void LocalOnImageReceived(ref bool AImageValid)
        {
            try
            {
                var filename = @"C:\ProgramData\BrileDex\BioUSB\Images\" + "zkimage" + DateTime.Now.ToString(".yyyy.MM.dd.HH.mm.ss.fff").Replace(":", "") + ".bmp";
                fp.SaveBitmap(filename);

                using (var image = Image.FromFile(filename))
                {
                    // RotateNoneFlipNone leaves the image as it was loaded.
                    image.RotateFlip(RotateFlipType.RotateNoneFlipNone);
                    byte[] imgInvertida = null;

                    using (var bmp = new Bitmap(image))
                    {

                        imgInvertida = new byte[image.Width * image.Height];
                        for (int y = 0; y < image.Height; y++)
                        {
                            for (int x = 0; x < image.Width; x++)
                            {
                                // Averages the R, G and B values with integer division to get one
                                // grayscale byte per pixel.
                                imgInvertida[y * image.Width + x] = (byte)((bmp.GetPixel(x, y).R + bmp.GetPixel(x, y).G + bmp.GetPixel(x, y).B) / 3);
                            }
                        }
                    }


                    imagemCapturada = imgInvertida;
                    ReceiveImage(image.Width, image.Height, imagemCapturada);
                }

                fp.ControlSensor(11, 1);
                fp.ControlSensor(11, 0);
            }
            catch (Exception exc)
            {
                LogFile.Error(exc, "Error receiving image.");
            }
        }

        protected override bool DeviceStart()
        {
            LogFile.Info("DeviceStart");
            // The engine does not start when no reader is connected.
            if (fp.InitEngine() != 0)
            {
                return false;
            }
            // Hooked once, though the device is started for every capture.
            fp.OnImageReceived -= LocalOnImageReceived;
            fp.OnImageReceived += LocalOnImageReceived;
            return true;
        }

        protected override bool DeviceStop()
        {
            LogFile.Info("DeviceStop");
            fp.EndEngine();
            return true;
        }

        protected override bool GetImages()
        {
            return false;
        }

        /// <summary>
        /// Returns nothing unless the callback stored an image before or during the one-second
        /// sleep. The size comes from the engine's ImageWidth and ImageHeight, not from the loaded
        /// bitmap.
        /// </summary>
        protected override void GetImage(out int Width, out int Height, out byte[] Img)
        {
            System.Threading.Thread.Sleep(1000);
            Width = 0;
            Height = 0;
            Img = null;

            if (imagemCapturada != null)
            {
                Width = fp.ImageWidth;
                Height = fp.ImageHeight;
                Img = imagemCapturada;
                // Cleared so the same image is never returned twice.
                imagemCapturada = null;
            }
        }
    }
}
