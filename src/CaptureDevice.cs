using System.Runtime.CompilerServices;
using System.Threading;

namespace RemoteBio
{
    /// <summary>
    /// Base of every fingerprint reader. A reader hands over frames through GetImage, when asked,
    /// or through ReceiveImage, when it gets them by itself; WaitImage gives the next frame that
    /// holds a finger.
    /// </summary>
    internal abstract class CaptureDevice
    {
        /// <summary>
        /// An 8-bit grey image, row by row.
        /// </summary>
        public struct FingerprintImage
        {
            public int Width;
            public int Height;
            public byte[] Img;
            /// <summary>
            /// The pixel variance: above CalcVarThreshold() the frame holds a finger.
            /// </summary>
            public double CalcVar;
        }

        private readonly object frameLock = new object();

        /// <summary>
        /// The frames already handed over, so that a frame given both through ReceiveImage and
        /// GetImage is taken once. Held weakly: a frame that is gone can't come again.
        /// </summary>
        private readonly ConditionalWeakTable<byte[], object> seenFrames = new ConditionalWeakTable<byte[], object>();

        private FingerprintImage? nextFrame;

        private Thread captureThread;

        private volatile bool capturing;

        /// <summary>
        /// Starts the device.
        /// </summary>
        /// <param name="captureThread">Reads frames in a thread of their own, through GetImages, for
        /// the readers that never hand them over by themselves.</param>
        /// <returns>False when no reader is connected.</returns>
        public bool Start(bool captureThread)
        {
            lock (frameLock)
            {
                nextFrame = null;
            }
            if (!DeviceStart())
            {
                return false;
            }
            if (captureThread && !capturing)
            {
                capturing = true;
                this.captureThread = new Thread(() => { while (capturing && GetImages()) { } });
                this.captureThread.IsBackground = true;
                this.captureThread.Start();
            }
            return true;
        }

        public void Stop()
        {
            if (capturing)
            {
                capturing = false;
                captureThread.Join();
            }
            DeviceStop();
        }

        /// <summary>
        /// Blocks until the device gives a frame with a finger on it.
        /// </summary>
        public FingerprintImage WaitImage()
        {
            while (true)
            {
                lock (frameLock)
                {
                    if (nextFrame.HasValue)
                    {
                        FingerprintImage frame = nextFrame.Value;
                        nextFrame = null;
                        return frame;
                    }
                    if (capturing)
                    {
                        Monitor.Wait(frameLock, 1000);
                        continue;
                    }
                }
                ReadFrame();
            }
        }

        /// <summary>
        /// Reads one frame through GetImage and hands it over.
        /// </summary>
        protected void ReadFrame()
        {
            int width, height;
            byte[] img;
            GetImage(out width, out height, out img);
            ReceiveImage(width, height, img);
        }

        /// <summary>
        /// Hands over a frame that the reader got; WaitImage takes it when it holds a finger.
        /// </summary>
        protected void ReceiveImage(int width, int height, byte[] img)
        {
            if (img == null || width <= 0 || height <= 0)
            {
                return;
            }
            lock (frameLock)
            {
                object seen;
                if (seenFrames.TryGetValue(img, out seen))
                {
                    return;
                }
                seenFrames.Add(img, null);

                FingerprintImage frame = new FingerprintImage { Width = width, Height = height, Img = img, CalcVar = Variance(img, width * height) };
                if (frame.CalcVar > CalcVarThreshold())
                {
                    nextFrame = frame;
                    Monitor.PulseAll(frameLock);
                }
            }
        }

        private static double Variance(byte[] img, int count)
        {
            double sum = 0, squares = 0;
            for (int i = 0; i < count; i++)
            {
                sum += img[i];
                squares += img[i] * img[i];
            }
            double mean = sum / count;
            return squares / count - mean * mean;
        }

        /// <summary>
        /// The part of the image that holds the fingerprint; the whole image unless a reader says otherwise.
        /// </summary>
        public virtual FingerprintImage CropFingerprint(FingerprintImage fpi)
        {
            return fpi;
        }

        public abstract void GetTemplate(out string outTemplate, out byte[] outImage, out int outWidth, out int outHeight, out int outQuality);

        public abstract void MergeTemplates(string temp1, string temp2, string temp3, out string outTemplate, out int score);

        /// <summary>
        /// The variance above which a frame holds a finger.
        /// </summary>
        protected abstract int CalcVarThreshold();

        protected abstract bool DeviceStart();

        protected abstract bool DeviceStop();

        /// <summary>
        /// One round of the capture thread: reads frames and hands them over through ReceiveImage.
        /// </summary>
        /// <returns>False ends the capture thread.</returns>
        protected abstract bool GetImages();

        /// <summary>
        /// Reads one frame; Img is null when there is none.
        /// </summary>
        protected abstract void GetImage(out int Width, out int Height, out byte[] Img);
    }
}
