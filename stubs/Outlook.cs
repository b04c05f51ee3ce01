// Stand-in for Microsoft Outlook and its interop (Microsoft.Office.Interop.Outlook): Outlook is a host
// program, no interop package is served and Mono has no COM. Only the members the agent calls, in the
// interop's shapes. Display acts as a user who presses Send on the shown mail: once the calling thread's
// message loop runs, it saves the mail as one file in the "outbox" folder beside the agent, then raises
// Send and Close.
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0
    }

    public delegate void ItemEvents_10_SendEventHandler(ref bool Cancel);
    public delegate void ItemEvents_10_CloseEventHandler(ref bool Cancel);

    public interface ItemEvents_10_Event
    {
        event ItemEvents_10_SendEventHandler Send;
        event ItemEvents_10_CloseEventHandler Close;
    }

    public class Application
    {
        public object CreateItem(OlItemType ItemType)
        {
            return new MailItem();
        }
    }

    public class Attachments
    {
        internal readonly List<string> paths = new List<string>();

        public void Add(object Source)
        {
            paths.Add((string)Source);
        }
    }

    public class MailItem : ItemEvents_10_Event
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string HTMLBody { get; set; }
        public Attachments Attachments { get; } = new Attachments();

        public event ItemEvents_10_SendEventHandler Send;
        public event ItemEvents_10_CloseEventHandler Close;

        public void Display(object Modal)
        {
            var window = new Control();
            IntPtr handle = window.Handle;
            window.BeginInvoke(new Action(() =>
            {
                string outbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outbox");
                Directory.CreateDirectory(outbox);
                var lines = new List<string> { "To: " + To, "Subject: " + Subject, "Body: " + HTMLBody };
                Attachments.paths.ForEach(p => lines.Add("Attachment: " + p));
                File.WriteAllLines(Path.Combine(outbox, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + ".txt"), lines);
                bool cancel = false;
                Send?.Invoke(ref cancel);
                Close?.Invoke(ref cancel);
                window.Dispose();
            }));
        }
    }
}
