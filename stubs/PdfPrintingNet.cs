// Stand-in for PdfPrintingNet, a PDF renderer that no registry serves: hands the PDF to CUPS with lp,
// quietly, so that nothing reaches the agent's standard output, and fails when lp fails.
using System;
using System.Diagnostics;
using System.Drawing.Printing;

namespace PdfPrintingNet
{
    public class PdfPrint
    {
        public void Print(string filename, PrinterSettings settings)
        {
            var psi = new ProcessStartInfo("lp")
            {
                Arguments = $"-s -d \"{settings.PrinterName}\" -n {settings.Copies} \"{filename}\"",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var lp = Process.Start(psi))
            {
                lp.StandardOutput.ReadToEnd();
                string error = lp.StandardError.ReadToEnd();
                lp.WaitForExit();
                if (lp.ExitCode != 0) throw new Exception("Printing failed: " + error.Trim());
            }
        }
    }
}
