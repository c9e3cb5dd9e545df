/*
 * Wraps one SmtpClient, set up at construction with a host and credentials, and sends single
 * messages through it with optional file attachments. The HTML flag is only stored on the wrapper
 * and copied onto each message inside Send, so a change affects later sends. The SmtpClient
 * property exposes the same client, so settings changed on it also apply to later sends.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace Lanralin.Utils
{
    public class Mailer
    {
        /// <summary>
        /// Created once in the constructor and reused by every Send; the SmtpDeliveryMethod
        /// property reads and writes it directly.
        /// </summary>
        private SmtpClient m_SmtpClient;
        private bool m_IsBodyHtml;

        public Mailer(string host, string user_name, string password)
        {            
            m_SmtpClient = new SmtpClient();
            // Sends over the network by default; the SmtpDeliveryMethod property can change this
            // afterwards.
            m_SmtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;
            m_SmtpClient.Host = host;

            // Explicit credentials are used only when both name and password are non-empty; if
            // either is missing, the Windows login of the running process is sent instead, and
            // where there is none (Mono does not implement it) the mail goes without credentials.
            if (string.IsNullOrEmpty(user_name) ||
                string.IsNullOrEmpty(password))
            {
                try
                {
                    m_SmtpClient.UseDefaultCredentials = true;
                }
                catch (NotImplementedException)
                {
                }
            }
            else
            {
                m_SmtpClient.UseDefaultCredentials = false;
                m_SmtpClient.Credentials = new NetworkCredential(user_name, password);
            }
        }

        public SmtpDeliveryMethod SmtpDeliveryMethod
        {
            get { return m_SmtpClient.DeliveryMethod; }
            set { m_SmtpClient.DeliveryMethod = value; }
        }

        public bool IsBodyHtml
        {
            get { return m_IsBodyHtml; }
            set { m_IsBodyHtml = value; }
        }

        public SmtpClient SmtpClient
        {
            get { return m_SmtpClient; }
        }

        public void Send(string from_address, string to_address, string subject, string body, string[] attachments)
        {
            MailMessage msg = new MailMessage();
            
            msg.From = new MailAddress(from_address);
            // A single string is passed, so a comma-separated list of addresses is parsed into
            // several recipients.
            msg.To.Add(to_address);
            msg.Subject = subject;
            msg.Body = body;
            msg.IsBodyHtml = m_IsBodyHtml;

            if (attachments != null)
            {
                foreach (string file_name in attachments)
                {
                    // Each entry is a file path; building the Attachment opens the file, so a
                    // missing path throws before any sending.
                    msg.Attachments.Add(new Attachment(file_name));
                }
            }

            try
            {
                m_SmtpClient.Send(msg);
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                // Disposing the message also releases the attachment file streams, whether the
                // send succeeded or threw.
                msg.Dispose();
            }
        }
    }
}
