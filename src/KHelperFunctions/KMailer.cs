using System;
using System.Net;
using System.Net.Mail;
using System.Reflection;

namespace KHelperFunctions
{
    public static class KMailer
    {
        /// <summary>
        /// Mail type of an HTML body; any other mail type is sent as plain text.
        /// </summary>
        public const int MAILTYPE_HTML = 1;

        /// <summary>
        /// Sends one message to strTo through the SMTP server. Returns false, after logging,
        /// when it cannot be sent.
        /// </summary>
        public static bool fnSendEmailUsingSMTP(string strTo, string strSubject, string strBody, string strHost, string strUsername, string strPassword, int nPort, bool bSSL, int nMailType, string strSendersName, string strFromEmail, string strReplyTo)
        {
            try
            {
                using (MailMessage mail = new MailMessage(new MailAddress(strFromEmail, strSendersName), new MailAddress(strTo.Trim())))
                using (SmtpClient smtp = new SmtpClient(strHost, nPort))
                {
                    mail.Subject = strSubject;
                    mail.Body = strBody;
                    mail.IsBodyHtml = nMailType == MAILTYPE_HTML;
                    if (!string.IsNullOrEmpty(strReplyTo))
                    {
                        mail.ReplyToList.Add(strReplyTo);
                    }
                    // Mono's SmtpClient throws on UseDefaultCredentials = true, so only given
                    // credentials are set.
                    if (!string.IsNullOrEmpty(strUsername) && !string.IsNullOrEmpty(strPassword))
                    {
                        smtp.Credentials = new NetworkCredential(strUsername, strPassword);
                    }
                    smtp.EnableSsl = bSSL;
                    smtp.Send(mail);
                }
                return true;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia - KMailer", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "Cannot send the email to: " + strTo);
                return false;
            }
        }
    }
}
