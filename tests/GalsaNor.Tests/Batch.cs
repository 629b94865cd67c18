/*
 * Builds a throwaway copy of the program in a unique temporary tree. It rewrites the copied config
 * so both FTP hosts point at a free loopback port, and it can start a pyftpdlib server on that
 * port. It then runs or starts the executable and collects its console output. The calls go in
 * this order: the constructor, then Put for each input, then Run or Start, and Dispose last.
 * Dispose stops the server and deletes the tree.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace GalsaNor.Tests
{
    // Runs the built GalsaNor.exe as a user does: `mono GalsaNor.exe` with MONO_IOMAP=all, from a
    // folder of its own (Root/run) beside Root/Data, with a pyftpdlib server on 127.0.0.1 serving
    // Root/ftp (Socrates and SFM) unless the test asks for none.
    public sealed class Batch : IDisposable
    {
        /// <summary>
        /// The Guid in "N" format is 32 hex digits with no dashes. Each instance therefore gets its
        /// own folders, even when fixtures run side by side.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "galsanor-" + Guid.NewGuid().ToString("N"));
        public string Folder => Path.Combine(Root, "run");
        public string Temp => Path.Combine(Folder, "Temp");
        public string Socrates => Path.Combine(Root, "ftp", "Socrates");
        public string Sfm => Path.Combine(Root, "ftp", "SFM");
        /// <summary>
        /// The program's shared folder ends up under the working folder as run/C:/Telemetry. The
        /// tests seed and check files there.
        /// </summary>
        public string Shared => Path.Combine(Folder, "C:", "Telemetry");
        /// <summary>
        /// This is copied from the config's FTP_chukSize, so tests can build a file that spans
        /// several chunks.
        /// </summary>
        public int ChunkSize;
        private Process ftp;

        public Batch(bool ftpServer, params (string key, string value)[] settings)
        {
            // The build folder comes from an assembly metadata attribute keyed "GalsaNorBin".
            // Single throws if that attribute is missing or appears twice.
            var bin = typeof(Batch).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "GalsaNorBin").Value;
            // Data/CloudServices is made under run and also under Root. Root is the folder one
            // level above the program, which tests reach as "../Data/CloudServices".
            foreach (var dir in new[] { Temp, Path.Combine(Folder, "Data", "CloudServices"), Path.Combine(Root, "Data", "CloudServices"), Socrates, Sfm })
                Directory.CreateDirectory(dir);
            foreach (var name in new[] { "GalsaNor.exe", "DotNetZip.dll" })
                File.Copy(Path.Combine(bin, name), Path.Combine(Folder, name));

            int port = FreePort();
            var config = XDocument.Load(Path.Combine(bin, "GalsaNor.exe.config"));
            // The dictionary is keyed by each "add" element's key. ToDictionary throws on
            // duplicate keys, and adds[key] throws for a key not already in the config, so
            // settings can only override existing entries.
            var adds = config.Descendants("add").ToDictionary(a => (string)a.Attribute("key"));
            // The host overrides are appended after the caller's settings, so they always win even
            // if a test passes FTP_host.
            foreach (var (key, value) in settings.Append(("FTP_host", "ftp://127.0.0.1:" + port)).Append(("sfmFTP_host", "ftp://127.0.0.1:" + port)))
                adds[key].SetAttributeValue("value", value);
            config.Save(Path.Combine(Folder, "GalsaNor.exe.config"));
            ChunkSize = int.Parse((string)adds["FTP_chukSize"].Attribute("value"));

            if (ftpServer)
            {
                // The server binds to loopback on the chosen port, with -w allowing writes and
                // Root/ftp as its root. It logs in with the config's own user and password, the
                // same ones the program uses.
                ftp = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {port} -w -d {Path.Combine(Root, "ftp")} -u {adds["FTP_user"].Attribute("value").Value} -P {adds["FTP_pass"].Attribute("value").Value}")
                { RedirectStandardOutput = true, RedirectStandardError = true });
                // Both server streams are read asynchronously, which keeps its pipes drained.
                ftp.BeginOutputReadLine();
                ftp.BeginErrorReadLine();
                // This polls every 100 ms for up to 15 s. If the port never accepts a connection,
                // construction still finishes and the run's uploads fail later.
                var until = DateTime.Now.AddSeconds(15);
                while (!Listening(port) && DateTime.Now < until) Thread.Sleep(100);
            }
        }

        // Writes a file below the program's folder ("Temp/a.smkt", "../Data/CloudServices/z.log"),
        // last written the given time ago.
        public void Put(string relativePath, byte[] bytes, TimeSpan age = default)
        {
            var path = Path.GetFullPath(Path.Combine(Folder, relativePath));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            // With the default age of zero the file counts as just written. An age of 8 days puts
            // it past a seven-day limit.
            File.SetLastWriteTime(path, DateTime.Now - age);
        }

        public static byte[] Bytes(int count)
        {
            var bytes = new byte[count];
            // The generator is seeded with the count, so equal counts give equal bytes. Bytes(14)
            // therefore reproduces f.smklog's content when a test compares it.
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        public Process Start(StringBuilder output)
        {
            var info = new ProcessStartInfo("mono", "GalsaNor.exe")
            { WorkingDirectory = Folder, RedirectStandardOutput = true, RedirectStandardError = true };
            // MONO_IOMAP=all lets Mono resolve the program's Windows-style paths on this file
            // system.
            info.Environment["MONO_IOMAP"] = "all";
            var process = Process.Start(info);
            // The handlers run on other threads, so every append and read of output takes the same
            // lock. The null Data that ends each stream adds an empty line.
            process.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        // Runs the program until it ends by itself; fails when it runs past the time limit.
        public string Run(int seconds = 120)
        {
            var output = new StringBuilder();
            using var process = Start(output);
            // WaitForExit with a timeout returns false when the limit passes. The process is then
            // killed and the output so far goes into the exception.
            if (!process.WaitForExit(seconds * 1000))
            {
                process.Kill();
                throw new TimeoutException("GalsaNor.exe still running after " + seconds + " s:\n" + output);
            }
            // The call without a timeout also waits for the redirected output to be fully read, so
            // the returned text is complete.
            process.WaitForExit();
            lock (output) return output.ToString();
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port. The listener is stopped right away so the
            // server can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listening(int port)
        {
            // Any connection that succeeds counts as listening.
            try { using var client = new TcpClient("127.0.0.1", port); return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            if (ftp != null && !ftp.HasExited) ftp.Kill();
            // An IOException while deleting is swallowed, so Dispose does not fail the test.
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
