/*
 * Test support that starts the built service as a separate mono-service process, talks to it over
 * a websocket and builds fingerprint images. Service prepares a working folder, optionally a
 * copied app with its own config, starts the process and blocks until the log shows the websocket
 * either waiting or stopped; Dispose stops it with SIGTERM. Client connects to port 8181 while a
 * background thread reassembles frames into whole messages queued for Next and Ask. Finger writes
 * a PGM file for a reader variable and computes the packet the service is expected to send for it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.WebSockets;
using Xunit;

// Every test starts the service on port 8181.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteBio.Tests
{
    /// <summary>
    /// The built service, run by mono-service in a working folder of its own, as README starts it.
    /// </summary>
    sealed class Service : IDisposable
    {
        /// <summary>
        /// The test assembly's folder, where RemoteBio.exe and its files are expected to sit.
        /// </summary>
        public static readonly string AppDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A fresh folder per Service, so lock, logs and image folders from one test never meet
        /// another's.
        /// </summary>
        public readonly string WorkDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "biousb-" + Guid.NewGuid())).FullName;

        private readonly Process process;

        /// <param name="useWSS">The setting useWSS; null leaves the key out.</param>
        /// <param name="environment">NAME=value pairs, such as the stand-in readers' fingers.</param>
        public Service(string useWSS = "0", params string[] environment)
        {
            string exe = Path.Combine(AppDir, "RemoteBio.exe");
            // Any value other than "0", null included, runs a copy of the app folder with a config
            // written for it; "0" runs the built exe as it is.
            if (useWSS != "0")
            {
                string app = Directory.CreateDirectory(Path.Combine(WorkDir, "app")).FullName;
                foreach (string file in Directory.GetFiles(AppDir))
                    File.Copy(file, Path.Combine(app, Path.GetFileName(file)));
                exe = Path.Combine(app, "RemoteBio.exe");
                // When useWSS is null the appSettings element stays empty, so the service sees no
                // useWSS key.
                File.WriteAllText(exe + ".config", "<configuration><appSettings>" + (useWSS == null ? "" : "<add key=\"useWSS\" value=\"" + useWSS + "\" />") + "</appSettings></configuration>");
            }
            // The -l lock file lives in WorkDir, which is new for each Service.
            process = Process.Start(StartInfo("mono-service", "--debug -l:\"" + WorkDir + "/lock\" \"" + exe + "\"", WorkDir, environment));
            try
            {
                // Either line ends the wait, so a start that fails, as with a taken port, still
                // returns and its log can be checked.
                WaitLog("Waiting communication", "Websocket stopped");
            }
            catch
            {
                // On failure the started process is stopped before the exception goes on, since
                // the caller never gets the object to dispose.
                Dispose();
                throw;
            }
        }

        public static ProcessStartInfo StartInfo(string program, string arguments, string workDir, params string[] environment)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments) { UseShellExecute = false, WorkingDirectory = workDir };
            // Set for every process started here, so Mono maps the Windows-style paths the service
            // uses.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (string pair in environment)
                start.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            return start;
        }

        public string Log
        {
            get
            {
                // On this Unix host the "C:/..." part is not rooted, so the combined path stays
                // inside WorkDir.
                string file = Path.Combine(WorkDir, "C:/ProgramData/Control iD/BioUSB/Logs/BioUSB.log");
                if (!File.Exists(file))
                    return "";
                // ReadWrite sharing lets the log be read while the service still has it open for
                // writing.
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }

        public void WaitLog(params string[] lines)
        {
            // Polls every 100 ms for at most 200 rounds, about 20 seconds, then asserts, so a
            // timeout fails the test.
            for (int i = 0; i < 200 && !lines.Any(Log.Contains); i++)
                Thread.Sleep(100);
            Assert.Contains(lines, Log.Contains);
        }

        /// <summary>
        /// Stops the service as the Service Control Manager does: mono-service runs OnStop on SIGTERM.
        /// </summary>
        public void Dispose()
        {
            // SIGTERM first; if the process has not exited within 10 seconds it is killed
            // outright.
            if (!process.HasExited)
                Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            if (!process.WaitForExit(10000))
                process.Kill();
        }
    }

    /// <summary>
    /// A web page's websocket to the service.
    /// </summary>
    sealed class Client : IDisposable
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();

        /// <summary>
        /// Whole messages, in arrival order, handed from the receive thread to Next.
        /// </summary>
        private readonly BlockingCollection<byte[]> messages = new BlockingCollection<byte[]>();

        /// <summary>
        /// Set once the receive loop ends, whether by a close frame or by a failed receive.
        /// </summary>
        public readonly ManualResetEvent Closed = new ManualResetEvent(false);

        public Client()
        {
            // The connect is waited on, so the constructor returns only once the websocket is
            // open.
            socket.ConnectAsync(new Uri("ws://localhost:8181/plugin"), CancellationToken.None).Wait();
            // A background thread, so a receive still blocked does not keep the test process
            // alive.
            new Thread(Receive) { IsBackground = true }.Start();
        }

        private void Receive()
        {
            // Frames are appended until EndOfMessage, so a message larger than the 64 KiB buffer
            // still arrives as one array.
            byte[] buffer = new byte[65536];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        messages.Add(message.ToArray());
                        message.SetLength(0);
                    }
                }
            }
            catch (AggregateException)
            {
            }
            // Reached after a close frame or after a receive fails with AggregateException from
            // Result, such as once the socket is disposed.
            Closed.Set();
        }

        public void Send(string command)
        {
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(command)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        /// <summary>
        /// The next message, or null when none comes in time.
        /// </summary>
        public byte[] Next(int milliseconds = 15000)
        {
            byte[] message;
            return messages.TryTake(out message, milliseconds) ? message : null;
        }

        public string Ask(string command)
        {
            Send(command);
            // Decodes the next message as UTF-8; if none arrives within 15 seconds Next gives null
            // and GetString throws, failing the test.
            return Encoding.UTF8.GetString(Next());
        }

        public void Dispose()
        {
            socket.Dispose();
        }
    }

    /// <summary>
    /// A finger for a stand-in reader: a binary PGM file.
    /// </summary>
    sealed class Finger
    {
        public readonly int Width, Height;

        public readonly byte[] Pixels;

        public readonly string File;

        /// <param name="period">The ridges' spacing; 0 gives a flat frame, with no finger.</param>
        public Finger(int period, int width = 64, int height = 80)
        {
            Width = width;
            Height = height;
            Pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    Pixels[y * width + x] = (byte)(period == 0 ? 128 : 128 + 100 * Math.Sin((x + 2 * y) * 2 * Math.PI / period));
            // Each Finger gets its own temporary file, which a reader variable points to.
            File = Path.GetTempFileName();
            // Binary PGM header: magic P5, width and height, maximum value 255, then the raw rows.
            byte[] header = Encoding.ASCII.GetBytes("P5\n" + width + " " + height + "\n255\n");
            System.IO.File.WriteAllBytes(File, header.Concat(Pixels).ToArray());
        }

        /// <summary>
        /// The packet the service sends for an image: height and width, 4 bytes big-endian each, then the pixels.
        /// </summary>
        public static byte[] Packet(int width, int height, byte[] pixels)
        {
            // BitConverter gives the host's byte order; reversed, that is big-endian on a
            // little-endian host, so height 80 becomes 00 00 00 50.
            byte[] size = BitConverter.GetBytes(height).Reverse().Concat(BitConverter.GetBytes(width).Reverse()).ToArray();
            return size.Concat(pixels).ToArray();
        }

        public byte[] Packet()
        {
            return Packet(Width, Height, Pixels);
        }
    }
}
