/*
 * Exercises template and reader-specific commands against a running service whose
 * BRILEDEXBIO_FINGER reader is fed the PGM file of a ridge pattern. Each test starts the service
 * and one websocket client, sends text commands through Client.Ask or Client.Send, and checks the
 * JSON, text or binary image packet that comes back. The finish_idbio test relies on command
 * order: the serial written first must then appear in the info_idbio answer of the same session.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace RemoteBio.Tests
{
    /// <summary>
    /// Templates and the reader's own commands, through the BrileDex Bio stand-in.
    /// </summary>
    public class BriledexBioTests
    {
        /// <summary>
        /// Ridge period 6 gives only the pixel values 41, 128 and 214, so the calibration test
        /// below meets both clamps.
        /// </summary>
        private static readonly Finger Ridges = new Finger(6);

        /// <summary>
        /// Starts the service with useWSS "0" and only BRILEDEXBIO_FINGER set, so that reader is
        /// the one connected.
        /// </summary>
        private static Service Connected()
        {
            return new Service("0", "BRILEDEXBIO_FINGER=" + Ridges.File);
        }

        [Fact]
        public void GetTemplate_SendsTemplateImageAndQuality()
        {
            using (Connected())
            using (Client client = new Client())
            {
                JObject answer = JObject.Parse(client.Ask("get_template"));
                Assert.False((bool)answer["mergetemplate"]);
                Assert.NotEmpty((string)answer["template"]);
                // The digital field is the base64 of the same height, width and pixels packet that
                // the capture commands send as binary.
                Assert.Equal(Ridges.Packet(), Convert.FromBase64String((string)answer["digital"]));
                Assert.Equal(Ridges.Width, (int)answer["width"]);
                Assert.Equal(Ridges.Height, (int)answer["height"]);
                Assert.InRange((int)answer["quality"], 1, 100);
            }
        }

        [Fact]
        public void MergeTemplates_SendsMergedTemplateAndScoreThenCloses()
        {
            using (Connected())
            using (Client client = new Client())
            {
                string template = (string)JObject.Parse(client.Ask("get_template"))["template"];
                // Three copies of one template sit between the markers temp1 to temp4; merging
                // identical templates is expected to give back that template with score 100.
                JObject answer = JObject.Parse(client.Ask("merge_templates temp1" + template + "temp2" + template + "temp3" + template + "temp4"));
                Assert.True((bool)answer["mergetemplate"]);
                Assert.Equal(template, (string)answer["template"]);
                Assert.Equal(100, (int)answer["score"]);
                // Unlike get_template, a merge ends the session, so the receive thread sees the
                // close and sets Closed within 5 seconds.
                Assert.True(client.Closed.WaitOne(5000));
            }
        }

        [Fact]
        public void FinishIdBio_WritesTheSerialThatInfoShows()
        {
            using (Connected())
            using (Client client = new Client())
            {
                // The command takes a 13-character serial and an eight-digit date, and answers a
                // plain OK rather than JSON.
                Assert.Equal("OK", client.Ask("finish_idbio ABC1234567890 20261213"));
                string info = client.Ask("info_idbio");
                Assert.StartsWith("version: ", info);
                Assert.Contains("ABC1234567890", info);
            }
        }

        [Fact]
        public void FinishIdBio_RefusesBadSerialDateAndWordCount()
        {
            using (Connected())
            using (Client client = new Client())
            {
                // Each call breaks one argument of the accepted form, a six-character serial, a
                // date with slashes, then the date left out, so each refusal text is tied to one
                // check.
                Assert.Equal("Número de série inválido", client.Ask("finish_idbio ABC123 20261213"));
                Assert.Equal("Data inválida", client.Ask("finish_idbio ABC1234567890 13/12/2026"));
                Assert.Equal("Número de elementos inválidos", client.Ask("finish_idbio ABC1234567890"));
            }
        }

        [Fact]
        public void InfoIdBio_WithoutReader_FailsToConnect()
        {
            // Started with no reader variable at all, so info_idbio finds no reader to connect to.
            using (new Service())
            using (Client client = new Client())
                Assert.Equal("error: Falhar ao Conectar ao iDBio", client.Ask("info_idbio"));
        }

        [Fact]
        public void CalibrateSensor_ThenAdjustedFingerprintStretchesMinMax()
        {
            using (Connected())
            using (Client client = new Client())
            {
                // With min 50 and max 200, each pixel v becomes (v - 50) * 255 / 150 with integer
                // division, clamped to 0..255: 41 gives -15 and so 0, 128 gives 132, 214 gives 278
                // and so 255.
                Assert.Equal("OK", client.Ask("calibrate_sensor 50 200 10 20"));
                // Send rather than Ask, because the answer is a binary packet read with Next.
                client.Send("get_adjusted_fingerprint");
                byte[] adjusted = Ridges.Pixels.Select(v => (byte)Math.Max(0, Math.Min(255, (v - 50) * 255 / 150))).ToArray();
                Assert.Equal(Finger.Packet(Ridges.Width, Ridges.Height, adjusted), client.Next());
            }
        }

        [Fact]
        public void CalibrateSensor_RefusesValuesThatAreNoIntegersOrThatTheReaderCantTake()
        {
            using (Connected())
            using (Client client = new Client())
            {
                Assert.Equal("Valores inválidos", client.Ask("calibrate_sensor 50 x 10 20"));
                // Both values are integers but the minimum lies above the maximum; the answer is
                // the calibration failure, not the invalid-values text of the line above.
                Assert.Equal("Falhar ao Calibrar iDBio", client.Ask("calibrate_sensor 200 50 10 20"));
            }
        }
    }
}
