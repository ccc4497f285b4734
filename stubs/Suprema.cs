// Stand-in for the Suprema BioMini SDK (Suprema.UFScanner), which can't be had here. Only the
// members SupremaBioMini uses. The finger on the reader is the PGM image that BIOMINI_FINGER
// names, read when the scanner manager starts; unset or unreadable means no scanner.
using System.Collections.Generic;
using System.ComponentModel;
using Stubs;

namespace Suprema
{
    public enum UFS_STATUS
    {
        UFS_OK = 0,
        UFS_ERROR = -1,
    }

    public class UFScannerManager
    {
        public UFScannerManager(ISynchronizeInvoke synchronizingObject)
        {
            Scanners = new List<UFScanner>();
        }

        public List<UFScanner> Scanners { get; private set; }

        public UFS_STATUS Init()
        {
            Uninit();
            int width, height;
            byte[] finger = StandInImage.Read("BIOMINI_FINGER", out width, out height);
            if (finger != null)
            {
                UFScanner scanner = new UFScanner { ID = "BIOMINI-0", Finger = finger, Width = width, Height = height };
                Scanners.Add(scanner);
                lock (UFScanner.Connected)
                    UFScanner.Connected[scanner.ID] = scanner;
            }
            return UFS_STATUS.UFS_OK;
        }

        public UFS_STATUS Uninit()
        {
            lock (UFScanner.Connected)
                foreach (UFScanner scanner in Scanners)
                    UFScanner.Connected.Remove(scanner.ID);
            Scanners.Clear();
            return UFS_STATUS.UFS_OK;
        }
    }

    public class UFScanner
    {
        internal static readonly Dictionary<string, UFScanner> Connected = new Dictionary<string, UFScanner>();

        internal byte[] Finger;

        internal int Width, Height;

        private UFScanner device;

        private byte[] captured;

        public string ID { get; internal set; }

        public int TemplateSize { get; set; }

        public int Timeout { get; set; }

        public int Brightness { get; set; }

        public int Sensitivity { get; set; }

        public bool DetectCore { get; set; }

        public bool UseSIF { get; set; }

        public UFS_STATUS SetScanner(string id)
        {
            lock (Connected)
                return Connected.TryGetValue(id, out device) ? UFS_STATUS.UFS_OK : UFS_STATUS.UFS_ERROR;
        }

        /// <summary>
        /// This stub hands back the stored finger at once and ignores Timeout, unlike the real
        /// scanner, which waits up to its Timeout for a finger to be placed.
        /// </summary>
        public UFS_STATUS CaptureSingleImage()
        {
            captured = device == null ? null : device.Finger;
            return captured == null ? UFS_STATUS.UFS_ERROR : UFS_STATUS.UFS_OK;
        }

        public UFS_STATUS SaveCaptureImageBufferToBMP(string filename)
        {
            if (captured == null)
                return UFS_STATUS.UFS_ERROR;
            StandInImage.SaveBmp(filename, captured, device.Width, device.Height);
            return UFS_STATUS.UFS_OK;
        }
    }
}
