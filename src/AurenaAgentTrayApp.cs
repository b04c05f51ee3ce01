/*
 * Runs the agent as a tray application whose reader thread carries native messages between the
 * browser and CommandProcessor. The constructor first creates the hidden main form and its handle,
 * then the tray icon, logger and processor, then starts a background STA thread. That thread reads
 * one framed JSON command at a time, executes it and writes the serialized AgentResponse back with
 * the same framing. When standard input ends, or a message arrives cut short, the thread posts
 * ExitThread to the UI thread through the hidden form, and ExitThreadCore hides the icon before
 * the loop stops.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace IFSAurenaAgent
{
    // The tray application: a hidden form that owns the dialogs, the tray icon, and a thread that
    // reads the browser's native messages from standard input and answers them on standard output.
    public class AurenaAgentTrayApp : ApplicationContext
    {
        public NotifyIcon notifyIcon;
        private AgentLogger logger;
        private CommandProcessor processor;

        public AurenaAgentTrayApp()
        {
            MainForm = new HiddenForm();
            // The handle must exist before the reader thread's closing BeginInvoke, which needs a
            // created handle.
            MainForm.CreateControl();
            notifyIcon = new NotifyIcon { Icon = MainForm.Icon, Text = "IFS Aurena Agent", Visible = true };
            logger = new AgentLogger();
            processor = new CommandProcessor(logger, this);

            var reader = new Thread(ReadMessages) { IsBackground = true };
            // Commands run on this thread and can open Windows Forms dialogs, which need a
            // single-threaded apartment.
            reader.SetApartmentState(ApartmentState.STA);
            reader.Start();
        }

        public void setProblem(string problem)
        {
            notifyIcon.Icon = SystemIcons.Warning;
            // A NotifyIcon tooltip must stay under 64 characters, so a longer problem keeps only
            // its first 63.
            notifyIcon.Text = problem.Length < 64 ? problem : problem.Substring(0, 63);
        }

        // Each message is a 4-byte little-endian length and that many bytes of UTF-8 JSON, both ways.
        private void ReadMessages()
        {
            Stream input = Console.OpenStandardInput();
            Stream output = Console.OpenStandardOutput();
            byte[] length = new byte[4];
            while (ReadFully(input, length))
            {
                // The prefix is read as little-endian on a little-endian machine, e.g. bytes 2A 00
                // 00 00 give a 42-byte message.
                byte[] message = new byte[BitConverter.ToInt32(length, 0)];
                if (!ReadFully(input, message)) break;
                AgentResponse response = processor.ExecuteJsonCommand(Encoding.UTF8.GetString(message));
                byte[] reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response));
                output.Write(BitConverter.GetBytes(reply.Length), 0, 4);
                output.Write(reply, 0, reply.Length);
                output.Flush();
            }
            // ExitThread has to run on the UI thread, so it is marshalled there instead of called
            // directly.
            MainForm.BeginInvoke(new Action(ExitThread));
        }

        private static bool ReadFully(Stream input, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = input.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        protected override void ExitThreadCore()
        {
            notifyIcon.Visible = false;
            base.ExitThreadCore();
        }
    }
}
