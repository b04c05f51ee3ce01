using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IFSAurenaAgent.Tests
{
    // The agent started as the browser starts it: in its own folder (a fresh copy), speaking native messaging.
    public sealed class Agent : IDisposable
    {
        public const string Server = "https://localhost:8443";
        public const string Projections = Server + "/main/ifsapplications/projection/v1/";
        public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        public static readonly string Downloads = Path.Combine(Home, "Downloads");
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        // allowedHosts: the content of allowed_hosts.txt; null trusts the ERP stand-in on localhost
        public Agent(string allowedHosts = null)
        {
            string built = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Folder);
            foreach (string file in new[] { "IFSAurenaAgent.exe", "Newtonsoft.Json.dll", "Stubs.dll" })
            {
                File.Copy(Path.Combine(built, file), Path.Combine(Folder, file));
            }
            string certificate = Path.Combine(built, "..", "..", "..", "..", "stubs", "erp", "cert.pem");
            File.WriteAllText(Path.Combine(Folder, "allowed_hosts.txt"),
                allowedHosts ?? Server + "," + new X509Certificate2(certificate).GetCertHashString() + "\n");
            var start = new ProcessStartInfo("mono", "IFSAurenaAgent.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(start);
        }

        public void Post(string name, object args, string server = Server)
        {
            var request = new JObject
            {
                ["command"] = new JObject { ["name"] = name, ["args"] = JToken.FromObject(args) },
                ["context"] = new JObject
                {
                    ["url"] = server + "/main/ifsapplications/web/page/Documents", ["svc"] = Projections + "Docs.svc",
                    ["cookies"] = "session=tests", ["useragent"] = "tests", ["title"] = "Documents", ["projection"] = "Docs", ["guid"] = "guid-" + name
                }
            };
            byte[] message = Encoding.UTF8.GetBytes(request.ToString(Formatting.None));
            Stream input = process.StandardInput.BaseStream;
            input.Write(BitConverter.GetBytes(message.Length), 0, 4);
            input.Write(message, 0, message.Length);
            input.Flush();
        }

        public JObject Reply()
        {
            Stream output = process.StandardOutput.BaseStream;
            var reply = Task.Run(() => Encoding.UTF8.GetString(Read(output, BitConverter.ToInt32(Read(output, 4), 0))));
            Assert.True(reply.Wait(60000), "The agent did not answer.");
            return JObject.Parse(reply.Result);
        }

        public JObject Call(string name, params object[] args)
        {
            Post(name, args);
            return Reply();
        }

        // Answers the dialog with that title under Xvfb: clicks at x, y in it, then types the text and Return, if any.
        public static void Answer(string title, int x, int y, string text = null)
        {
            Xdotool($"search --sync --name \"^{title}$\" sleep 2 mousemove --window %1 {x} {y} click 1" + (text == null ? "" : " sleep 0.5 type " + text));
            if (text != null) Xdotool("key Return");
        }

        private static void Xdotool(string args)
        {
            using (var xdotool = Process.Start("xdotool", args))
            {
                Assert.True(xdotool.WaitForExit(30000));
            }
        }

        public static void Store(string odata, byte[] content)
        {
            var request = (HttpWebRequest)WebRequest.Create(Projections + odata);
            request.Method = "PATCH";
            request.Headers["Cookie"] = "session=tests";
            using (Stream body = request.GetRequestStream()) body.Write(content, 0, content.Length);
            request.GetResponse().Close();
        }

        public static string Stored(string odata)
        {
            var request = (HttpWebRequest)WebRequest.Create(Projections + odata);
            request.Headers["Cookie"] = "session=tests";
            using (var reader = new StreamReader(request.GetResponse().GetResponseStream())) return reader.ReadToEnd();
        }

        public static string Unique(string name)
        {
            return Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name;
        }

        public bool Exits()
        {
            process.StandardInput.Close();
            return process.WaitForExit(20000);
        }

        public void Dispose()
        {
            if (!Exits()) process.Kill();
            Thread.Sleep(200);
            Directory.Delete(Folder, true);
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                if (n <= 0) throw new EndOfStreamException("The agent closed its output.");
            }
            return buffer;
        }
    }
}
