/*
 * Tests the mail commands by reading back the single file each test's agent writes into its outbox
 * folder: To, Subject and Body lines, then one Attachment line per file.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace IFSAurenaAgent.Tests
{
    public class MailTests
    {
        private static string[] Mail(Agent agent)
        {
            // Single fails unless exactly one mail was written.
            return File.ReadAllLines(Directory.GetFiles(Path.Combine(agent.Folder, "outbox")).Single());
        }

        [Fact]
        public void DownloadAndSendMailsTheFileAndTheAgentGoesOn()
        {
            string name = Agent.Unique("mail.txt");
            Agent.Store("Docs.svc/File(4)", Encoding.UTF8.GetBytes("attached"));
            using (var agent = new Agent())
            {
                Assert.Equal("SUCCESS", (string)agent.Call("DownloadAndSend", "File(4)", name, "Report", "<p>See the file</p>", "NO", "NO")["status"]);
                // The attachment is the downloaded file's full path in Downloads; To stays empty.
                Assert.Equal(new[] { "To: ", "Subject: Report", "Body: <p>See the file</p>", "Attachment: " + Path.Combine(Agent.Downloads, name) }, Mail(agent));
                // Echo shows the agent still answers after the mail's own message loop has ended.
                Assert.Equal("still here", (string)agent.Call("Echo", "still here")["value"]);
            }
        }

        [Fact]
        public void SendLinksMailsTheTextAndNeedsSubjectAndBody()
        {
            using (var agent = new Agent())
            {
                // An empty body is refused with a message naming the parameter.
                Assert.Equal("Missing or empty mandatory parameter: body", (string)agent.Call("SendLinks", "Links", "")["value"]);
                Assert.Equal("SUCCESS", (string)agent.Call("SendLinks", "Links", "<a href='https://localhost/doc'>doc</a>")["status"]);
                Assert.Equal(new[] { "To: ", "Subject: Links", "Body: <a href='https://localhost/doc'>doc</a>" }, Mail(agent));
            }
        }
    }
}
