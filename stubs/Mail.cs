// Stand-in for Ifs.Fnd.Mail, which no registry serves: the mail message and attachment as the agent uses them.
using System.Collections.Generic;

namespace Ifs.Fnd.Mail
{
    public class MailMessage
    {
        public List<Attachment> Attachments { get; } = new List<Attachment>();
    }

    public class Attachment
    {
        public string FileName { get; }

        public Attachment(string fileName)
        {
            FileName = fileName;
        }
    }
}
