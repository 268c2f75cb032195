/*
 * Each public method builds a subject and an HTML body from its arguments and hands them to
 * fnQueueEmail, the only method that touches the database. fnQueueEmail opens its own connection
 * from the quatefendb connection string on every call, so the class keeps no state. It fills in
 * default reply-to and sender-name values and always stores the HTML mail type from KMailer.
 * Errors are logged and reported as false instead of being thrown.
 */
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using MySql.Data.MySqlClient;

namespace KHelperFunctions
{
    /// <summary>
    /// Each method queues one HTML email as a row of quatefen.mailqueue, which EmailQueueSender
    /// then sends, and returns true when it is queued.
    /// </summary>
    public static class KMailManager
    {
        /// <summary>
        /// Tells the key's owner (strTo) of a notification event. strReplyTo and strSendersName
        /// replace the defaults when given; strHybridURL goes to additional_data.
        /// </summary>
        public static bool sendMail_Notify(string strTo, string strDateTime, string strFromIdentity, string strRefID, string strDetails, string strUserHostAddress, string strEvent, string strReplyTo, string strSendersName, string strHybridURL)
        {
            // Caller-supplied values are HTML-encoded so they show as text in the body; the
            // subject below uses strEvent raw because a subject is not HTML.
            string strBody = "<p>Quatefen notification: <b>" + WebUtility.HtmlEncode(strEvent) + "</b></p>"
                + "<p>Date: " + WebUtility.HtmlEncode(strDateTime) + "<br/>From: " + WebUtility.HtmlEncode(strFromIdentity)
                + "<br/>Reference: " + WebUtility.HtmlEncode(strRefID) + "<br/>IP address: " + WebUtility.HtmlEncode(strUserHostAddress)
                + "<br/>Details: " + WebUtility.HtmlEncode(strDetails) + "</p>";
            // Empty or null strReplyTo and strSendersName fall back to the defaults inside
            // fnQueueEmail.
            return fnQueueEmail(strTo, "Quatefen notification: " + strEvent, strBody, strHybridURL, strReplyTo, strSendersName);
        }

        /// <summary>
        /// Queues the email to every address of the comma-separated strRecipients.
        /// </summary>
        public static bool fnSendGenericEmail(string strBody, string strRecipients, string strSubject)
        {
            // EmailQueueSender splits `to` on ';'.
            return fnQueueEmail(string.Join(";", strRecipients.Split(',').Select(s => s.Trim())), strSubject, strBody, "");
        }

        /// <summary>
        /// strHTMLMessage is queued unchanged, so the caller must pass ready-made HTML.
        /// </summary>
        public static bool sendMail_license_expiry_notice(string strTo, string strSubject, string strHTMLMessage)
        {
            return fnQueueEmail(strTo, strSubject, strHTMLMessage, "");
        }

        /// <summary>
        /// Tells the inviter that the invite of strInvitedEmail was cancelled because the mail to
        /// that address bounced.
        /// </summary>
        public static bool sendMail_SendEmailToUserToInformCancellationOfHisInviteDueToMailBoucneBack(string strInviterEmail, string strInvitedEmail, DateTime dtInvitedOn, string strHybridURL, string strBounceReason)
        {
            // dtInvitedOn is formatted as given, with no conversion, so the "UTC" label holds only
            // when the caller passes a UTC time.
            string strBody = "<p>Your invitation to <b>" + WebUtility.HtmlEncode(strInvitedEmail) + "</b> of " + dtInvitedOn.ToString("yyyy-MM-dd HH:mm")
                + " UTC has been cancelled because the email to that address bounced.</p><p>Reason: " + WebUtility.HtmlEncode(strBounceReason) + "</p>";
            return fnQueueEmail(strInviterEmail, "Invitation cancelled: " + strInvitedEmail, strBody, strHybridURL);
        }

        /// <summary>
        /// strAdditionalData goes to additional_data. A null or empty strReplyTo or strSendersName
        /// selects the fixed default.
        /// </summary>
        private static bool fnQueueEmail(string strTo, string strSubject, string strBody, string strAdditionalData, string strReplyTo = "", string strSendersName = "")
        {
            try
            {
                // A new connection is opened for each email and disposed on return, even when the
                // insert throws.
                using (MySqlConnection connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb")))
                {
                    connection.Open();
                    // `to` is back-quoted because TO is a reserved word in MySQL.
                    MySqlCommand cmd = new MySqlCommand("INSERT INTO mailqueue (`to`, subject, body, additional_data, mailtype, reply_to, senders_name) VALUES (@to, @subject, @body, @additional_data, @mailtype, @reply_to, @senders_name)", connection);
                    cmd.Parameters.AddWithValue("@to", strTo);
                    cmd.Parameters.AddWithValue("@subject", strSubject);
                    cmd.Parameters.AddWithValue("@body", strBody);
                    // A null strAdditionalData is stored as an empty string.
                    cmd.Parameters.AddWithValue("@additional_data", strAdditionalData ?? "");
                    cmd.Parameters.AddWithValue("@mailtype", KMailer.MAILTYPE_HTML);
                    cmd.Parameters.AddWithValue("@reply_to", string.IsNullOrEmpty(strReplyTo) ? "notifications@mailer.example" : strReplyTo);
                    cmd.Parameters.AddWithValue("@senders_name", string.IsNullOrEmpty(strSendersName) ? "Quatefen Security" : strSendersName);
                    // True only when exactly one row was inserted.
                    return cmd.ExecuteNonQuery() == 1;
                }
            }
            catch (Exception ex)
            {
                // fnCaptureExceptionToLogs records the recipient with the exception. The failure
                // stays inside this method, so callers only see false.
                KHelper.fnCaptureExceptionToLogs("DorriRia - KMailManager", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "Cannot queue the email to: " + strTo);
                return false;
            }
        }
    }
}
