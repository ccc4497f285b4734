/*
 * Drives a Futronic reader through P/Invoke calls into ftrScanAPI.dll. DeviceStart opens the
 * device handle once and reads the frame size, which GetImage then uses to size each frame buffer.
 * DeviceStop closes the handle and resets it to zero, so a later start opens it again. GetImages
 * reads one frame per round and always returns true, so the capture thread keeps running until
 * Stop clears the capturing flag. No templates are made here: both template methods give empty
 * results.
 */
using System;
using System.Runtime.InteropServices;

namespace RemoteBio
{
    /// <summary>
    /// Futronic reader, through Futronic's scan library, ftrScanAPI.dll. The reader never hands
    /// over frames by itself: it is started with a capture thread that reads them.
    /// </summary>
    internal class Futronic : CaptureDevice
    {
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct FTRSCAN_IMAGE_SIZE
        {
            public int nWidth;
            public int nHeight;
            public int nImageSize;
        }

        [DllImport("ftrScanAPI.dll")]
        private static extern IntPtr ftrScanOpenDevice();

        [DllImport("ftrScanAPI.dll")]
        private static extern void ftrScanCloseDevice(IntPtr ftrHandle);

        [DllImport("ftrScanAPI.dll")]
        private static extern bool ftrScanGetImageSize(IntPtr ftrHandle, out FTRSCAN_IMAGE_SIZE pImageSize);

        [DllImport("ftrScanAPI.dll")]
        private static extern bool ftrScanGetFrame(IntPtr ftrHandle, byte[] pBuffer, IntPtr pFrameParameters);

        /// <summary>
        /// Zero means no open device; DeviceStart and DeviceStop both test this before touching the
        /// library.
        /// </summary>
        private IntPtr device = IntPtr.Zero;

        private FTRSCAN_IMAGE_SIZE imageSize;

        public Futronic()
        {
            // Loads the scan library now: without it the driver is not installed.
            Marshal.PrelinkAll(typeof(Futronic));
        }

        protected override bool DeviceStart()
        {
            if (device == IntPtr.Zero)
            {
                device = ftrScanOpenDevice();
            }
            // A start fails when the handle can't be opened or the frame size can't be read.
            return device != IntPtr.Zero && ftrScanGetImageSize(device, out imageSize);
        }

        protected override bool DeviceStop()
        {
            if (device != IntPtr.Zero)
            {
                ftrScanCloseDevice(device);
                device = IntPtr.Zero;
            }
            return true;
        }

        protected override bool GetImages()
        {
            ReadFrame();
            return true;
        }

        protected override void GetImage(out int Width, out int Height, out byte[] Img)
        {
            Width = imageSize.nWidth;
            Height = imageSize.nHeight;
            // The buffer is sized from the cached nImageSize, while width and height come from the
            // same cached size; a failed read gives null, which ReceiveImage drops.
            Img = new byte[imageSize.nImageSize];
            if (!ftrScanGetFrame(device, Img, IntPtr.Zero))
            {
                Img = null;
            }
        }

        protected override int CalcVarThreshold()
        {
            // Frames whose pixel variance is 500 or less count as having no finger and never reach
            // WaitImage.
            return 500;
        }

        public override void GetTemplate(out string outTemplate, out byte[] outImage, out int outWidth, out int outHeight, out int outQuality)
        {
            // Every output is empty or zero, so callers get no template and a quality of 0.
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
    }
}
