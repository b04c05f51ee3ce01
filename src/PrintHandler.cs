using System.Drawing.Printing;
using PdfPrintingNet;

namespace IFSAurenaAgent
{
    // Prints PDF files directly through PdfPrintingNet, without an associated application.
    public class PrintHandler
    {
        // printer: the default printer when empty; settings: made from printer and copies when null
        public void print(string filename, string printer, short copies, PrinterSettings settings, AgentLogger logger)
        {
            if (settings == null)
            {
                settings = new PrinterSettings();
                if (!string.IsNullOrEmpty(printer)) settings.PrinterName = printer;
                settings.Copies = copies;
            }
            logger.log($"Printing {filename} on {settings.PrinterName}, {settings.Copies} copies");
            new PdfPrint().Print(filename, settings);
        }
    }
}
