using BriledexBioSDK;

namespace RemoteBio
{
    /// <summary>
    /// BrileDex Bio reader, through the reader's SDK. Besides images it gives templates, and it
    /// keeps its serial number and calibration.
    /// </summary>
    internal class BriledexBio : CaptureDevice
    {
        public BriledexBio()
        {
            // Throws when the SDK can't be loaded: the driver is not installed.
            LogFile.Info("BrileDex Bio SDK " + BioReader.Version);
        }

        /// <summary>
        /// Opens the reader; opening a reader already open succeeds.
        /// </summary>
        protected override bool DeviceStart()
        {
            return BioReader.Open();
        }

        protected override bool DeviceStop()
        {
            BioReader.Close();
            return true;
        }

        protected override bool GetImages()
        {
            return false;
        }

        protected override void GetImage(out int Width, out int Height, out byte[] Img)
        {
            if (!BioReader.CaptureImage(out Img, out Width, out Height))
            {
                Img = null;
            }
        }

        protected override int CalcVarThreshold()
        {
            return 500;
        }

        public override void GetTemplate(out string outTemplate, out byte[] outImage, out int outWidth, out int outHeight, out int outQuality)
        {
            BioReader.CaptureTemplate(out outTemplate, out outImage, out outWidth, out outHeight, out outQuality);
        }

        public override void MergeTemplates(string temp1, string temp2, string temp3, out string outTemplate, out int score)
        {
            BioReader.MergeTemplates(temp1, temp2, temp3, out outTemplate, out score);
        }

        /// <summary>
        /// The reader's firmware version, serial number and model in one line.
        /// </summary>
        public bool DeviceInfo(out string info)
        {
            string firmware, serialNumber, model;
            info = "";
            if (!BioReader.GetDeviceInfo(out firmware, out serialNumber, out model))
            {
                return false;
            }
            info = firmware + " serial " + serialNumber + " model " + model;
            return true;
        }

        /// <summary>
        /// Writes the serial number and the finishing date into the reader.
        /// </summary>
        public bool FinishiDBio(string serialNumber, string finishedAt)
        {
            return BioReader.WriteSerialNumber(serialNumber, finishedAt);
        }

        /// <summary>
        /// Stores the calibration in the reader, which refuses values it can't take.
        /// </summary>
        public bool CalibrateiDBio(int min, int max, int spoofNorm, int spoofConfidence)
        {
            return BioReader.Calibrate(min, max, spoofNorm, spoofConfidence);
        }

        /// <summary>
        /// An image captured with the calibration applied.
        /// </summary>
        public void GetAdjustedImage(out int width, out int height, out byte[] content)
        {
            BioReader.CaptureAdjustedImage(out content, out width, out height);
        }
    }
}
