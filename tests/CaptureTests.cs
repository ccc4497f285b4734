/*
 * Checks the capture commands against each reader kind, the reader being chosen by which *_FINGER
 * environment variable the service starts with and the image coming from a Finger's PGM file.
 * Expected answers are rebuilt on the test side as binary packets, whole or cropped, and compared
 * byte for byte with what Client.Next returns. The tests cover how many images a command sends,
 * whether it ends the session, which reader wins when several are set, and how a second connection
 * or a close ends a session.
 */
using System.Linq;
using Xunit;

namespace RemoteBio.Tests
{
    /// <summary>
    /// The capture commands, through the stand-in readers.
    /// </summary>
    public class CaptureTests
    {
        /// <summary>
        /// Ridge period 7 for the real captures.
        /// </summary>
        private static readonly Finger Ridges = new Finger(7);

        /// <summary>
        /// Period 0 makes every pixel 128, a frame with no finger on the reader.
        /// </summary>
        private static readonly Finger Flat = new Finger(0);

        /// <summary>
        /// The packet of the part of the image that Zk4500.CropFingerprint keeps: 10 rows less at the
        /// top, 20 columns less at the left and 42 at the right.
        /// </summary>
        private static byte[] ZkCroppedPacket(Finger finger)
        {
            // With the default 64 by 80 finger this keeps 2 columns and 70 rows; crop pixel (0, 0)
            // is source index 10 * 64 + 20 = 660.
            int width = finger.Width - 62, height = finger.Height - 10;
            byte[] pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    pixels[y * width + x] = finger.Pixels[(y + 10) * finger.Width + x + 20];
            return Finger.Packet(width, height, pixels);
        }

        [Fact]
        public void GetFingerprint_SendsThreeCroppedFingerprintsThenClosesTheSession()
        {
            using (new Service("0", "ZK4500_FINGER=" + Ridges.File))
            using (Client client = new Client())
            {
                client.Send("getfingerprint");
                // getfingerprint sends three images in a row, each cropped the same way, and then
                // the service closes the websocket.
                for (int i = 0; i < 3; i++)
                    Assert.Equal(ZkCroppedPacket(Ridges), client.Next());
                Assert.True(client.Closed.WaitOne(5000));
            }
        }

        [Fact]
        public void GetFingerprintSync_SendsOneCroppedFingerprintAndKeepsTheSession()
        {
            using (new Service("0", "ZK4500_FINGER=" + Ridges.File))
            using (Client client = new Client())
            {
                client.Send("getfingerprintsync");
                Assert.Equal(ZkCroppedPacket(Ridges), client.Next());
                // The session stays open after one image: a following info is still answered.
                Assert.StartsWith("RemoteBioV2: ", client.Ask("info"));
            }
        }

        [Theory]
        [InlineData("ZK4500_FINGER")]
        [InlineData("FUTRONIC_FINGER")]
        public void GetFingerprintSyncFull_SendsTheWholeFingerImage(string reader)
        {
            using (new Service("0", reader + "=" + Ridges.File))
            using (Client client = new Client())
            {
                client.Send("getfingerprintsyncfull");
                // The full variant sends the whole image for both readers, with no crop.
                Assert.Equal(Ridges.Packet(), client.Next());
            }
        }

        [Theory]
        [InlineData("ZK4500_FINGER")]
        [InlineData("FUTRONIC_FINGER")]
        [InlineData("BRILEDEXBIO_FINGER")]
        public void FrameWithoutFinger_IsNeverSentAsFingerprint(string reader)
        {
            using (new Service("0", reader + "=" + Flat.File))
            using (Client client = new Client())
            {
                client.Send("getfingerprintsyncfull");
                // No message within 3 seconds is taken as proof that a flat frame is not sent.
                Assert.Null(client.Next(3000));
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ReaderChoice_BriledexBioFirstThenFutronicThenZk4500(bool briledexBioConnected)
        {
            // Distinct periods 5, 9 and 11 make the three images differ, so the packet received
            // shows which reader supplied it.
            Finger briledexBio = new Finger(5), futronic = new Finger(9), zk = new Finger(11);
            // Both other readers are always set; the test expects the FUTRONIC_FINGER image unless
            // BRILEDEXBIO_FINGER is set as well.
            string[] connected = { "FUTRONIC_FINGER=" + futronic.File, "ZK4500_FINGER=" + zk.File };
            if (briledexBioConnected)
                connected = connected.Concat(new[] { "BRILEDEXBIO_FINGER=" + briledexBio.File }).ToArray();

            using (new Service("0", connected))
            using (Client client = new Client())
            {
                client.Send("getfingerprintsync");
                Assert.Equal((briledexBioConnected ? briledexBio : futronic).Packet(), client.Next());
            }
        }

        [Fact]
        public void NoReaderConnected_CapturesNothing()
        {
            using (new Service())
            using (Client client = new Client())
            {
                client.Send("getfingerprintsyncfull");
                // With no reader the capture sends nothing, so the next message must be the info
                // answer and the service must still respond.
                Assert.StartsWith("RemoteBioV2: ", client.Ask("info"));
            }
        }

        [Fact]
        public void Close_AndANewConnection_CloseTheSession()
        {
            using (new Service())
            using (Client older = new Client())
            {
                // Answered once the session is open.
                older.Ask("info");
                // Opening a second websocket ends the first session, which the older client sees
                // as a close.
                using (Client newer = new Client())
                {
                    Assert.True(older.Closed.WaitOne(5000));
                    Assert.StartsWith("RemoteBioV2: ", newer.Ask("info"));
                    // The close command ends the session of the client that sends it.
                    newer.Send("close");
                    Assert.True(newer.Closed.WaitOne(5000));
                }
            }
        }

        [Theory]
        [InlineData("BRILEDEXBIO_FINGER", "true")]
        [InlineData("FUTRONIC_FINGER", "true")]
        [InlineData("ZK4500_FINGER", "true")]
        [InlineData("NO_FINGER", "false")]
        public void IsDevicePresent_TellsWhetherAReaderIsConnected(string reader, string answer)
        {
            // NO_FINGER names no reader, so that case starts the service without one and expects
            // false.
            using (new Service("0", reader + "=" + Ridges.File))
            using (Client client = new Client())
                Assert.Equal(answer, client.Ask("isdevicepresent"));
        }
    }
}
