/*
 * Mail model with To, Cc and From address lists, a subject, content and System.Net.Mail
 * attachments. The constructor starts every list empty, so callers can Add without null checks.
 */
using System.Net.Mail;

namespace Allevik.Framework.Emails
{
    public class EmailMessage
    {
        public EmailMessage()
        {
            ToAddresses = new List<EmailAddress>();
            FromAddresses = new List<EmailAddress>();
            CcAddresses = new List<EmailAddress>();
            Attachments = new List<Attachment>();
        }

        public List<EmailAddress> ToAddresses { get; set; }

        public List<EmailAddress> CcAddresses { get; set; }
        public List<EmailAddress> FromAddresses { get; set; }

        /// <summary>
        /// The constructor does not set Subject or Content, so both stay null until assigned.
        /// </summary>
        public string Subject { get; set; }

        public string Content { get; set; }

        public List<Attachment> Attachments { get; set; }
    }
}
