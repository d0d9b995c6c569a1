/*
 * Sends one HTML-bodied mail over SMTP from the sender held in the public fields to a single
 * recipient, and reports the outcome as a bool.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace EmailComponent
{
    public class Email
    {
        public string fromEmail;
        public string fromName;
        public string subject;
        public string messageBody;
        public string smtpServer;
        public NetworkCredential smtpCredentials;

        /// <summary>
        /// Set every field before calling, since each send reads them; any exception, including a
        /// malformed address rejected by the MailAddress constructor or an SMTP failure, becomes
        /// false.
        /// </summary>
        public bool SendEmail(string toEmail, string toName)
        {
            try
            {
                // Both using blocks dispose the message and client once Send returns or throws.
                using (MailMessage message = new MailMessage(new MailAddress(this.fromEmail, this.fromName),
                                                             new MailAddress(toEmail, toName)))
                using (SmtpClient client = new SmtpClient(this.smtpServer))
                {
                    message.Subject = this.subject;
                    message.Body = this.messageBody;
                    message.IsBodyHtml = true;
                    client.Credentials = this.smtpCredentials;
                    client.Send(message);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
