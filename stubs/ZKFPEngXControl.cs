// Stand-in for the ZK4500 reader's ActiveX control (ZKFPEngXControl), which can't be had here.
// Only the members Zk4500 uses. The finger on the reader is the PGM image that ZK4500_FINGER
// names, read when the engine starts; while the engine runs, it is placed about once a second.
using System.Threading;
using Stubs;

namespace ZKFPEngXControl
{
    public delegate void IZKFPEngXEvents_OnImageReceivedEventHandler(ref bool AImageValid);

    public delegate void IZKFPEngXEvents_OnCaptureEventHandler(bool ActionResult, object ATemplate);

    public interface IZKFPEngXEvents_Event
    {
        event IZKFPEngXEvents_OnImageReceivedEventHandler OnImageReceived;

        event IZKFPEngXEvents_OnCaptureEventHandler OnCapture;
    }

    public class ZKFPEngX : IZKFPEngXEvents_Event
    {
        private byte[] finger;

        private Timer placements;

        public event IZKFPEngXEvents_OnImageReceivedEventHandler OnImageReceived;

        // Raised by the real control when it makes a template, which this stand-in does not.
        public event IZKFPEngXEvents_OnCaptureEventHandler OnCapture { add { } remove { } }

        public int ImageWidth { get; private set; }

        public int ImageHeight { get; private set; }

        /// <summary>
        /// 0 when the engine started; 1 when no reader is connected.
        /// </summary>
        public int InitEngine()
        {
            EndEngine();
            int width, height;
            finger = StandInImage.Read("ZK4500_FINGER", out width, out height);
            if (finger == null)
                return 1;
            ImageWidth = width;
            ImageHeight = height;
            placements = new Timer(delegate
            {
                bool imageValid = true;
                IZKFPEngXEvents_OnImageReceivedEventHandler handler = OnImageReceived;
                if (handler != null)
                    handler(ref imageValid);
            }, null, 1000, 1000);
            return 0;
        }

        public void EndEngine()
        {
            if (placements != null)
                placements.Dispose();
            placements = null;
        }

        /// <summary>
        /// Writes the last image as a BMP file.
        /// </summary>
        public void SaveBitmap(string FileName)
        {
            StandInImage.SaveBmp(FileName, finger, ImageWidth, ImageHeight);
        }

        /// <summary>
        /// Turns the reader's lights and beeper on and off; the stand-in has none.
        /// </summary>
        public void ControlSensor(int ACode, int AValue)
        {
        }
    }
}
