/*
 * Test harness that launches the agent under Mono as a child process and talks to it in
 * native-messaging frames of a 4-byte length and UTF-8 JSON. Each Agent copies the built
 * executable and its two libraries into a fresh temporary folder, writes allowed_hosts.txt there,
 * and collects standard error so that a missing answer can be reported with it. A test either
 * Calls a command and waits for the reply, or Posts it and Answers the dialog it opens through
 * xdotool. Store and Stored reach the server directly. Test parallelization is off because every
 * agent writes to the same Downloads folder.
 */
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
        private readonly StringBuilder errors = new StringBuilder();

        // allowedHosts: the content of allowed_hosts.txt; null trusts the ERP stand-in on localhost
        public Agent(string allowedHosts = null)
        {
            string built = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Folder);
            foreach (string file in new[] { "IFSAurenaAgent.exe", "Newtonsoft.Json.dll", "Stubs.dll" })
            {
                File.Copy(Path.Combine(built, file), Path.Combine(Folder, file));
            }
            // Four folders up from the build output, then stubs/erp/cert.pem.
            string certificate = Path.Combine(built, "..", "..", "..", "..", "stubs", "erp", "cert.pem");
            File.WriteAllText(Path.Combine(Folder, "allowed_hosts.txt"),
                allowedHosts ?? Server + "," + new X509Certificate2(certificate).GetCertHashString() + "\n");
            var start = new ProcessStartInfo("mono", "IFSAurenaAgent.exe")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Makes Mono map Windows-style paths, with backslashes and drive letters, onto the
            // file system; FileJobTests.DriveFile relies on how it does so.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            process = Process.Start(start);
            // Standard error is drained as it comes, so the agent never blocks on a full pipe and
            // the text is at hand when a reply is missing.
            process.ErrorDataReceived += (sender, line) => errors.AppendLine(line.Data);
            process.BeginErrorReadLine();
        }

        public void Post(string name, object args, string svc = Projections + "Docs.svc")
        {
            // args becomes the JSON args value, an array when Call passes its params; guid is
            // "guid-" plus the command name.
            var request = new JObject
            {
                ["command"] = new JObject { ["name"] = name, ["args"] = JToken.FromObject(args) },
                ["context"] = new JObject
                {
                    ["url"] = Server + "/main/ifsapplications/web/page/Documents", ["svc"] = svc,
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
            // Waits up to 60 seconds for the next framed reply.
            return Parse(Reading(), 60000);
        }

        public JObject Call(string name, params object[] args)
        {
            Post(name, args);
            return Reply();
        }

        // Answers the dialog with that title under Xvfb until the agent replies: focuses it, clicks at each x, y in it,
        // then, if a text is given, puts it in place of the text in the focused box, and presses the key, if one is given.
        public JObject Answer(string title, string text, string key, params int[] clicks)
        {
            // Reading starts before any action, so a reply that arrives while the dialog is being
            // answered is not lost.
            Task<string> reply = Reading();
            // Up to five rounds: each repeats focus, clicks, text and key, then waits five
            // seconds, so a dialog that was slow to appear gets another try.
            for (int i = 0; i < 5 && !reply.IsCompleted; i++)
            {
                string actions = "";
                // clicks holds x, y pairs relative to the window, e.g. 85, 72, 175, 296 gives two
                // clicks.
                for (int c = 0; c < clicks.Length; c += 2) actions += $" mousemove --window %1 {clicks[c]} {clicks[c + 1]} click 1 sleep 0.5";
                // End followed by 40 BackSpaces clears up to 40 characters already in the focused
                // box before the text is typed.
                Xdotool($"search --sync --name \"^{title}$\" windowfocus --sync %1 sleep 1{actions}" + (text == null ? "" : " key End key --repeat 40 BackSpace type " + text));
                if (key != null) Xdotool("sleep 1 key " + key);
                Task.WhenAny(reply, Task.Delay(5000)).Wait();
            }
            return Parse(reply, 30000);
        }

        private static void Xdotool(string args)
        {
            using (var xdotool = Process.Start("xdotool", args))
            {
                // Kills xdotool after 30 seconds, e.g. when --sync waits for a window that never
                // shows.
                if (!xdotool.WaitForExit(30000)) xdotool.Kill();
            }
        }

        private Task<string> Reading()
        {
            Stream output = process.StandardOutput.BaseStream;
            // Reads the 4 length bytes, then exactly that many bytes; if the agent closes its
            // output first, Read throws and the task faults.
            return Task.Run(() => Encoding.UTF8.GetString(Read(output, BitConverter.ToInt32(Read(output, 4), 0))));
        }

        private JObject Parse(Task<string> reply, int timeout)
        {
            Task.WhenAny(reply, Task.Delay(timeout)).Wait();
            // Fails, with the collected standard error, when the reply timed out or its read
            // faulted.
            Assert.True(reply.Status == TaskStatus.RanToCompletion, "The agent did not answer. " + errors);
            return JObject.Parse(reply.Result);
        }

        public static void Store(string odata, byte[] content)
        {
            // Goes straight to the server, outside the agent, with the same session cookie the
            // agent is given.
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
            // Eight hex characters of a new GUID keep names from clashing in the shared Downloads
            // folder, e.g. 1a2b3c4d-first.txt.
            return Guid.NewGuid().ToString("N").Substring(0, 8) + "-" + name;
        }

        public bool Exits()
        {
            // Closing standard input makes the agent's ReadFully return false, which ends its
            // reader loop; true if the process exits within 20 seconds.
            process.StandardInput.Close();
            return process.WaitForExit(20000);
        }

        public void Dispose()
        {
            if (!Exits()) process.Kill();
            // Gives the ended process a moment before its folder is deleted.
            Thread.Sleep(200);
            Directory.Delete(Folder, true);
        }

        private static byte[] Read(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                n = stream.Read(buffer, read, count - read);
                // A zero-byte read means the stream ended before count bytes arrived.
                if (n <= 0) throw new EndOfStreamException();
            }
            return buffer;
        }
    }
}
