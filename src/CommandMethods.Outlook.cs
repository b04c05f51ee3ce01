/*
 * Composes an Outlook mail from the arguments, shows it, and blocks the calling thread in
 * Application.Run on a fresh context until that context's thread is exited. Attachments come from
 * filename split on RS, each passed through AgentUtils.DefaultToDownloadFolder. The Send and Close
 * handlers are subscribed before Display, and mailWasSent, reset at the start, decides the log
 * line written after the loop returns.
 */
namespace IFSAurenaAgent
{
    using System.Windows.Forms;
    using Microsoft.Office.Interop.Outlook;

    public partial class CommandMethods
    {
        // Shows the mail in Outlook and waits, in a message loop of its own, until the user closes it.
        private void SendEmailUsingOutlook(string to, string subject, string body, string filename)
        {
            // Reset first, because the field outlives each call and the log line below reads it.
            mailWasSent = false;
            appOutlook = new Microsoft.Office.Interop.Outlook.Application();
            outlookMessage = (MailItem)appOutlook.CreateItem(OlItemType.olMailItem);
            outlookMessage.To = to;
            outlookMessage.Subject = subject;
            outlookMessage.HTMLBody = body;
            if (!string.IsNullOrEmpty(filename))
            {
                foreach (string file in filename.Split(RS))
                {
                    outlookMessage.Attachments.Add(AgentUtils.DefaultToDownloadFolder(file));
                }
            }
            ((ItemEvents_10_Event)outlookMessage).Send += MailItem_onSend;
            ((ItemEvents_10_Event)outlookMessage).Close += MailItem_onClose;
            // Kept in a field so the loop started below can be ended from outside this method.
            _context = new ApplicationContext(new HiddenForm());
            outlookMessage.Display(false);
            System.Windows.Forms.Application.Run(_context);
            logger.log(mailWasSent ? "Mail sent: " + subject : "Mail closed without sending: " + subject);
        }
    }
}
