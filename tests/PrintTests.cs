/*
 * Tests printing and the printer queries by driving a live Agent. Each print test first stores a
 * small PDF under a Docs.svc key with Agent.Store, then posts a command naming that key. It then
 * waits for the PDF count in the Printed folder to rise by exactly one. The count is taken before
 * posting so that files left by earlier runs don't matter.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace IFSAurenaAgent.Tests
{
    public class PrintTests
    {
        /// <summary>
        /// Folder under the agent home that is counted as the print output; a missing folder counts
        /// as zero files.
        /// </summary>
        private static readonly string Printed = Path.Combine(Agent.Home, "PDF");
        /// <summary>
        /// Minimal one-page PDF with a 200 by 200 media box, stored as ASCII bytes.
        /// </summary>
        private const string Pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj 2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
            + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 200]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";

        private static int PrintedCount()
        {
            return Directory.Exists(Printed) ? Directory.GetFiles(Printed, "*.pdf").Length : 0;
        }

        /// <summary>
        /// Polls up to 100 times at 200 ms, about 20 seconds, and stops once the count changes. It
        /// passes only on exactly before + 1, so two new files also fail.
        /// </summary>
        private static bool PrintsOneMore(int before)
        {
            for (int i = 0; i < 100 && PrintedCount() == before; i++) Thread.Sleep(200);
            return PrintedCount() == before + 1;
        }

        [Fact]
        public void DownloadAndPrintPrintsAPdfOnTheDefaultPrinter()
        {
            Agent.Store("Docs.svc/Pdf(1)", Encoding.ASCII.GetBytes(Pdf));
            using (var agent = new Agent())
            {
                int before = PrintedCount();
                agent.Post("DownloadAndPrint", new[] { "Pdf(1)", Agent.Unique("print.pdf") });
                Assert.Equal("SUCCESS", (string)agent.Reply()["status"]);
                Assert.True(PrintsOneMore(before));
            }
        }

        [Fact]
        public void DownloadAndPrintToAsksForThePrinterWhenNoneIsNamed()
        {
            Agent.Store("Docs.svc/Pdf(2)", Encoding.ASCII.GetBytes(Pdf));
            using (var agent = new Agent())
            {
                int before = PrintedCount();
                // Both the printer and the last argument are empty, so the agent must prompt
                // before it prints.
                agent.Post("DownloadAndPrintTo", new[] { "Pdf(2)", Agent.Unique("print-to.pdf"), "", "" });
                // Answers the agent's Print prompt with these arguments; the status comes from
                // that answer, not from the post.
                Assert.Equal("SUCCESS", (string)agent.Answer("Print", null, null, 303, 281)["status"]);
                Assert.True(PrintsOneMore(before));
            }
        }

        [Fact]
        public void PrintersAreListedAndDescribed()
        {
            using (var agent = new Agent())
            {
                Assert.Contains("PDF", agent.Call("EnumeratePrinters")["value"].Select(p => (string)p));
                var info = agent.Call("GetPrinterInfo", "PDF")["value"];
                Assert.Equal("PDF", (string)info["Name"]);
                Assert.True((bool)info["Valid"]);
                Assert.Contains("A4", ((string)info["Sizes"]).Split(','));
                // An empty printer name still yields a reply whose value carries the error text.
                Assert.Equal("Missing or empty mandatory parameter: printer", (string)agent.Call("GetPrinterInfo", "")["value"]);
            }
        }
    }
}
