/*
 * Serves fingerprint capture over a WebSocket. Each connection gets an instance whose constructor
 * tries to create the three reader drivers and records which ones loaded. Text commands arriving
 * in OnMessage pick a reader, start it, capture from it or query it, and reply with a binary
 * packet from FingerprintToPacket, a JSON object or plain text. The driver objects live in static
 * fields shared by all instances, while the installed and started flags belong to each instance.
 * OnOpen keeps only the newest connection open, so one client at a time drives the readers.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;

using Newtonsoft.Json;
using WebSocketSharp;
using WebSocketSharp.Server;
using System.IO.Ports;

namespace RemoteBio
{
    internal class RemoteBioWebSocket : WebSocketBehavior
    {
        /// <summary>
        /// Device chosen by the latest capture or template command. It is static, so it points to
        /// whichever reader any instance started last.
        /// </summary>
        static CaptureDevice captureDevice;
        Boolean driverFutronicInstalado = false; // controle geral dos drivers de cada fornecedor
        /// <summary>
        /// Static, and reassigned by every constructor call, so a new connection replaces the
        /// device object an earlier one created.
        /// </summary>
        static CaptureDevice captureDeviceFutronic;
        Boolean captureDeviceFutronicIniciado = false; // controle se o fornecedor da vez esta ligado e iniciado

        Boolean driverZkInstalado = false;
        static CaptureDevice captureDeviceZk;
        Boolean captureDeviceZkIniciado = false;

        Boolean driverBriledexBioInstalado = false;
        static CaptureDevice captureDeviceBriledexBio;
        Boolean captureDeviceBriledexBioIniciado = false;

        /// <summary>
        /// Probes each driver by constructing its device. A constructor that throws is logged and
        /// leaves that driver's flag false, so the command handlers skip it. Having no driver at
        /// all is only logged; the instance still serves commands.
        /// </summary>
        public RemoteBioWebSocket()
        {
            LogFile.Info("Constructor RemoteBioWebSocket"); 
            
            try
            {
                LogFile.Info("Checking Futronic driver.");
                captureDeviceFutronic = new Futronic();
                driverFutronicInstalado = true;
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "Futronic driver is not installed.");
            }

            try
            {
                LogFile.Info("Checking ZK4500 driver.");
                captureDeviceZk= new Zk4500();
                driverZkInstalado = true;
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "ZK4500 driver is not installed.");
            }

            try
            {
                LogFile.Info("Checking BrileDex Bio driver.");
                captureDeviceBriledexBio = new BriledexBio();
                driverBriledexBioInstalado = true;
            }
            catch (Exception ex)
            {
                LogFile.Error(ex, "BrileDex Bio driver is not installed.");
            }


            if (!driverFutronicInstalado && !driverZkInstalado && !driverBriledexBioInstalado) 
            {
                LogFile.Error(new Exception("no drivers"), "There is no driver installed (Futronic, ZK4500 or BriledexBio).");
            }
        }


        /// <summary>
        /// Packs an image into one buffer. Bytes 0-3 hold the height and bytes 4-7 the width, each
        /// reversed from BitConverter order (big-endian on a little-endian host), followed by
        /// Height*Width pixel bytes. Example: an image 300 high and 400 wide gives 120008 bytes
        /// that start 00 00 01 2C. Any failure is logged with the last step reached and rethrown as
        /// a new Exception that carries only the message.
        /// </summary>
        private byte[] FingerprintToPacket(CaptureDevice.FingerprintImage fpi)
        {
            int step = 0;

            LogFile.Info("Init FingerPrintToPacket");
            
            try
            {
                step = 1;
                // Allocated before the data check, so a negative size product already fails here
                // at step 1.
                byte[] byteArray = new byte[fpi.Height * fpi.Width + 8];
                step = 2;
                byte[] bHeight = BitConverter.GetBytes(fpi.Height);
                step = 3;
                Array.Reverse(bHeight);
                step = 4;
                byte[] bWidth = BitConverter.GetBytes(fpi.Width);
                step = 5;
                // A null image or a zero side is rejected. The width bytes are only reversed
                // inside this branch, which is the only path that returns a packet.
                if ((fpi.Img != null) && (fpi.Height != 0) && (fpi.Width != 0))
                {
                    Array.Reverse(bWidth);
                    step = 6;
                    // Copies exactly Height*Width bytes, so Img must be at least that long or
                    // BlockCopy throws.
                    Buffer.BlockCopy(fpi.Img, 0, byteArray, 8, (fpi.Height * fpi.Width));
                    step = 7;
                    Buffer.BlockCopy(bHeight, 0, byteArray, 0, 4);
                    step = 8;
                    Buffer.BlockCopy(bWidth, 0, byteArray, 4, 4);
                    step = 9;
                }
                else
                {
                    LogFile.Info("valores fpi: "+ fpi.Img +",packet: "+ byteArray +", fpi.Height"+ fpi.Height + ", fpi.width"+ fpi.Width);
                    throw new Exception("Erro ao copíar bytes da imagem, não há dados.");
                }
                return byteArray;
            }
            catch (Exception exception)
            {
                LogFile.Error(exception, "FingerprintToPacket exception|"+ step);
                throw new Exception("FingerprintToPacket exception: " + exception.Message);
            }
        }


        /// <summary>
        /// When a client connects, every other open session is closed, so the newest connection
        /// wins and older clients are dropped.
        /// </summary>
        protected override void OnOpen()
        {
            LogFile.Info("New Connection! Our ID:" + ID);
            foreach (var id in Sessions.IDs)
            {
                if (id != ID)
                {
                    LogFile.Info("Closing id: " + id);
                    Sessions.CloseSession(id);
                }
            }
        }

        protected override void OnClose(CloseEventArgs e)
        {
            LogFile.Info("OnClose");
        }


        /// <summary>
        /// Dispatches on the message text. Exact matches are tested first, then Contains checks for
        /// the maintenance commands, so the order of the branches decides where a message lands. A
        /// message that matches no branch gets no reply.
        /// </summary>
        protected override void OnMessage(MessageEventArgs e)
        {
            LogFile.Info("OnMessage");
            LogFile.Info("Message received: " + e.Data);

            if (e.Data == "getfingerprint" || e.Data == "getfingerprintsync" || e.Data == "getfingerprintsyncfull") // captura
            {
                //verifica qual driver ta ok e pega como padrao
                if (driverBriledexBioInstalado && !captureDeviceFutronicIniciado && !captureDeviceZkIniciado)
                {
                    // Tried first: the driver probed third in the constructor, unless another
                    // reader is already marked as started on this connection.
                    try
                    {
                        if (captureDeviceBriledexBio.Start(false))
                        {
                            captureDevice = captureDeviceBriledexBio;
                            captureDeviceBriledexBioIniciado = true;
                        }
                        else
                        {
                            LogFile.Warn("BrileDex Bio device is not connected.");
                        }
                    }
                    catch (Exception bex)
                    {
                        LogFile.Error(bex, "Error to connect to BrileDex device.");
                    }

                }

                // Reached with effect only if the previous block did not start its reader. This is
                // the only Start call passed true. If it succeeds, its flag also blocks the next
                // block.
                if (driverFutronicInstalado && !captureDeviceZkIniciado && !captureDeviceBriledexBioIniciado )
                {
                    try
                    {
                        if (captureDeviceFutronic.Start(true))
                        {
                            captureDevice = captureDeviceFutronic;
                            captureDeviceFutronicIniciado = true;
                        }
                        else
                        {
                            LogFile.Warn("Futronic device is not connected.");                            
                        }
                    }
                    catch (Exception fex)
                    {
                        LogFile.Error(fex, "Error to connect to Futronic device.");
                    }

                }

                // verifica qual driver ta ok e pega o que faltou pra fazer capture
                if (driverZkInstalado && !captureDeviceFutronicIniciado && !captureDeviceBriledexBioIniciado)
                {
                    // Last fallback, used when neither other reader started. Example: all three
                    // drivers are installed but only this reader is plugged in. The first two
                    // Start calls return false, and this one sets captureDevice.
                    try
                    {
                        if (captureDeviceZk.Start(false))
                        {
                            captureDevice = captureDeviceZk;
                            captureDeviceZkIniciado = true;
                        }
                        else
                        {
               
                            LogFile.Warn("ZK4500 device is not connected.");
                        }
                    }
                    catch (Exception zkex)
                    {
                        LogFile.Error(zkex, "Error to connect to ZK4500 device.");
                    }
                }

                // aqui sabe que alguma capture foi iniciada certinho.! e usa esta referencia para a captura.


                if (captureDeviceFutronicIniciado || captureDeviceZkIniciado || captureDeviceBriledexBioIniciado)
                {
                    // Runs only when some reader started; otherwise the client gets no reply.
                    try
                    {
                        if (e.Data == "getfingerprint")
                        {
                            CaptureDevice.FingerprintImage fpi;
                            // getfingerprint waits for three images in turn and sends each cropped
                            // image as its own binary message. It then stops the reader and closes
                            // this session.
                            for (int i = 0; i < 3; i++)
                            {
                                fpi = captureDevice.CropFingerprint(captureDevice.WaitImage());
                                Send(FingerprintToPacket(fpi));
                            }
                            captureDevice.Stop();

                            Sessions.CloseSession(ID);
                        }
                        else if (e.Data == "getfingerprintsync")
                        {
                            CaptureDevice.FingerprintImage fpi;
                            // getfingerprintsync sends one cropped image and leaves the session
                            // open.
                            fpi = captureDevice.CropFingerprint(captureDevice.WaitImage());
                            Send(FingerprintToPacket(fpi));
                            captureDevice.Stop();
                        }
                        else if (e.Data == "getfingerprintsyncfull")
                        {
                            CaptureDevice.FingerprintImage fpi;

                            // getfingerprintsyncfull sends the image exactly as WaitImage returned
                            // it, without cropping.
                            fpi = captureDevice.WaitImage();
                            Send(FingerprintToPacket(fpi));
                            captureDevice.Stop();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A capture or packing error stops the reader and closes the session, so
                        // the client sees the connection end rather than an error message.
                        LogFile.Error(ex, "Error: ");
                        captureDevice.Stop();
                        Sessions.CloseSession(ID);
                    }
                }
            }
            else if (e.Data == "get_template"  || e.Data.StartsWith("merge_templates")) // captura
            {
                //verifica qual driver ta ok e pega como padrao
                if (driverBriledexBioInstalado && !captureDeviceFutronicIniciado && !captureDeviceZkIniciado)
                {
                    // The template commands only work with this reader. If it has not started,
                    // both commands end without a reply.
                    try
                    {
                        if (captureDeviceBriledexBio.Start(false))
                        {
                            captureDevice = captureDeviceBriledexBio;
                            captureDeviceBriledexBioIniciado = true;
                        }
                        else
                        {
                            LogFile.Warn("BrileDex Bio device is not connected.");
                        }
                    }
                    catch (Exception bex)
                    {
                        LogFile.Error(bex, "Error to connect to BrileDex device.");
                    }

                }


                if (captureDeviceBriledexBioIniciado)
                {
                    if (e.Data == "get_template")
                    {
                        try
                        {
                            string template;
                            byte[] imageBits;
                            int width;
                            int height;
                            int quality;
                            // The raw image from GetTemplate is packed by FingerprintToPacket, so
                            // digital also carries the 8-byte size header. Json.NET writes that
                            // byte array as a base64 string.
                            captureDevice.GetTemplate(out template, out imageBits, out width, out height, out quality);
                            CaptureDevice.FingerprintImage fpi = new CaptureDevice.FingerprintImage();
                            fpi.Width = width;
                            fpi.Height = height;
                            fpi.Img = imageBits;
                            fpi.CalcVar = 0;
                            ObjTemplates obj = new ObjTemplates();
                            obj.mergetemplate = false;
                            obj.template = template;
                            obj.digital = FingerprintToPacket(fpi);
                            obj.width = width;
                            obj.height = height;
                            obj.quality = quality;
                            Send(JsonConvert.SerializeObject(obj));
                            captureDevice.Stop();
                        }
                        catch (Exception ex)
                        {
                            LogFile.Error(ex, "Error: ");
                            captureDevice.Stop();
                            Sessions.CloseSession(ID);
                        }
                    }
                    if (e.Data.StartsWith("merge_templates"))
                    {
                        // Extracts three templates from text shaped like "merge_templates
                        // temp1AAAtemp2BBBtemp3CCCtemp4". Each piece runs from just past one
                        // 5-character marker up to the next marker, giving AAA, BBB and CCC. All
                        // four markers must be present and in this order.
                        string temp1 = e.Data.Substring((e.Data.IndexOf("temp1") + 5), (e.Data.IndexOf("temp2") - e.Data.IndexOf("temp1") - 5));
                        string temp2 = e.Data.Substring((e.Data.IndexOf("temp2") + 5), (e.Data.IndexOf("temp3") - e.Data.IndexOf("temp2") - 5));
                        string temp3 = e.Data.Substring((e.Data.IndexOf("temp3") + 5), (e.Data.IndexOf("temp4") - e.Data.IndexOf("temp3") - 5));
                        string template;
                        int score;
                        // This branch has no try block, and it closes the session after replying.
                        captureDevice.MergeTemplates(temp1, temp2, temp3, out template, out score);
                        ObjTemplates obj = new ObjTemplates();
                        obj.mergetemplate = true;
                        obj.template = template;
                        obj.digital = null;
                        obj.width = 0;
                        obj.height = 0;
                        obj.quality = 0;
                        obj.score = score;
                        Send(JsonConvert.SerializeObject(obj));
                        captureDevice.Stop();
                        Sessions.CloseSession(ID);

                    }
                }
                
            }
            else if (e.Data == "close")
            {
                Sessions.CloseSession(ID);
            }
            else if (e.Data == "info")
            {
                // The assembly full name is comma separated. Its second part is the " Version=..."
                // pair, and splitting that on "=" keeps only the version number.
                Send("RemoteBioV2: " + GetType().Assembly.FullName.Split(',')[1].Split('=')[1]);
            }
            else if (e.Data == "isdevicepresent")
            {
                // tenta os leitores na ordem da captura; o primeiro que abrir e parado e basta
                Boolean present = false;
                // Candidates follow the capture order, with null for drivers that failed to load.
                // The first one that starts is stopped again at once and ends the loop; a start
                // error is logged and the next candidate is tried.
                foreach (CaptureDevice device in new CaptureDevice[] { driverBriledexBioInstalado ? captureDeviceBriledexBio : null, driverFutronicInstalado ? captureDeviceFutronic : null, driverZkInstalado ? captureDeviceZk : null })
                {
                    try
                    {
                        if (device != null && device.Start(false))
                        {
                            device.Stop();
                            present = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogFile.Error(ex, "Error to connect to device.");
                    }
                }
                Send(present ? "true" : "false");
            }
            else if (e.Data == "info_idbio")
            {
                if (!driverBriledexBioInstalado)
                {
                    Send("error: Dispositivo não é um iDBio");
                    return;
                }

                // The cast reaches methods that only this device class has. It holds because the
                // constructor assigns this field only objects of that class.
                BriledexBio cdevice = (BriledexBio)captureDeviceBriledexBio;

                // Each maintenance command starts the device itself, makes its calls and stops the
                // device again on every path after a successful start.
                if (!cdevice.Start(false))
                {
                    Send("error: Falhar ao Conectar ao iDBio");
                    return;
                }

                string info;
                if (!cdevice.DeviceInfo(out info))
                {
                    cdevice.Stop();
                    Send("error: Falhar ao obter informações do iDBio");
                    return;
                }

                cdevice.Stop();
                Send("version: " + info);
                return;
            }
            else if (e.Data.Contains("finish_idbio"))
            {
                if (!driverBriledexBioInstalado)
                {
                    Send("Dispositivo não é um iDBio");
                    return;
                }

                // Expects exactly the command name, a 13-character serial number and an integer,
                // separated by single spaces. Repeated spaces produce empty parts and fail the
                // count check.
                var paramsArray = e.Data.Split(' ');

                if (paramsArray.Length != 3)
                {
                    Send("Número de elementos inválidos");
                    return;
                }

                if (paramsArray[0] != "finish_idbio")
                {
                    Send("Mensagem inválida");
                    return;
                }

                var serialNumber = paramsArray[1];

                if (serialNumber.Length != 13)
                {
                    Send("Número de série inválido");
                    return;
                }

                int finishedAt;

                // The parsed number only validates the third part; FinishiDBio receives the
                // original text.
                if (!Int32.TryParse(paramsArray[2], out finishedAt))
                {
                    Send("Data inválida");
                    return;
                }

                BriledexBio cdevice = (BriledexBio)captureDeviceBriledexBio;

                if (!cdevice.Start(false))
                {
                    Send("Falhar ao Conectar ao iDBio");
                    return;
                }

                if (!cdevice.FinishiDBio(serialNumber, paramsArray[2]))
                {
                    cdevice.Stop();
                    Send("Falhar ao finalizar iDBio");
                    return;
                }
                cdevice.Stop();
                Send("OK");
                return;
            }
            else if (e.Data.Contains("get_adjusted_fingerprint"))
            {
                if (!driverBriledexBioInstalado)
                {
                    Send("error: Dispositivo não é um iDBio");
                    return;
                }

                BriledexBio cdevice = (BriledexBio)captureDeviceBriledexBio;

                if (!cdevice.Start(false))
                {
                    Send("error: Falhar ao Conectar ao iDBio");
                    return;
                }

                string info;
                // Device info is read only as a connection check. The text is discarded, and a
                // failure ends the command before any image is requested.
                if (!cdevice.DeviceInfo(out info))
                {
                    cdevice.Stop();
                    Send("error: Falhar ao obter informações do iDBio");
                    return;
                }

                int width, height;
                byte[] content;

                cdevice.GetAdjustedImage(out width, out height, out content);
                cdevice.Stop();

                CaptureDevice.FingerprintImage image = new CaptureDevice.FingerprintImage
                {
                    Height = height,
                    Width = width,
                    CalcVar = 0,
                    Img = content
                };


                // Replies with the same header-plus-pixels packet that the capture commands use.
                Send(FingerprintToPacket(image));

                return;
            }
            else if (e.Data.Contains("calibrate_sensor"))
            {

                if (!driverBriledexBioInstalado)
                {
                    Send("Dispositivo não é um iDBio");
                    return;
                }

                var paramsArray = e.Data.Split(' ');

                // Expects the command name followed by four integers: min, max, spoofNorm and
                // spoofConfidence, in that order.
                if (paramsArray.Length != 5)
                {
                    Send("Número de elementos inválidos");
                    return;
                }

                if (paramsArray[0] != "calibrate_sensor")
                {
                    Send("Mensagem inválida");
                    return;
                }

                int min, max, spoofNorm, spoofConfidence;
                if (!Int32.TryParse(paramsArray[1], out min) ||
                    !Int32.TryParse(paramsArray[2], out max) ||
                    !Int32.TryParse(paramsArray[3], out spoofNorm) ||
                    !Int32.TryParse(paramsArray[4], out spoofConfidence))
                {
                    Send("Valores inválidos");
                    return;
                }

                BriledexBio cdevice = (BriledexBio)captureDeviceBriledexBio;

                if (!cdevice.Start(false))
                {
                    Send("Falhar ao Conectar ao iDBio");
                    return;
                }

                if (!cdevice.CalibrateiDBio(min, max, spoofNorm, spoofConfidence))
                {
                    cdevice.Stop();
                    Send("Falhar ao Calibrar iDBio");
                    return;
                }
                cdevice.Stop();

                Send("OK");
                return;
            }
        }
    }

    /// <summary>
    /// Reply shape for the template commands, serialized by Json.NET under these exact lowercase
    /// names. mergetemplate tells the client which command produced the reply. score is only set by
    /// the merge branch and stays 0 for get_template.
    /// </summary>
    public class ObjTemplates
    {
        public string template { get; set; }
        public byte[] digital { get; set; }
        public int width { get; set; }
        public int height { get; set; }
        public int quality { get; set; }
        public int score { get; set; }
        public bool mergetemplate { get; set; }
    }


}
