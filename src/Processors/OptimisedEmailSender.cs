/*
 * Runs a polling loop that drains an encrypted mail queue table. Each row's data is decrypted to a
 * JSON message and sent by SMTP; the row is then deleted on success, or has its failure count and
 * message recorded on failure. fnSendEmailsOptimised loads S3 credentials once, then reads pending
 * rows every half second while parent reports the service as started, and hands each row's data to
 * the public fnSendEmail. That method parses the JSON, writes any attachment to the temp folder,
 * and calls the private fnSendEmail once, or once per address in split mode; .galvolin attachments
 * are also uploaded to S3. Both public methods share strRetryData, which fnSendEmail resets and
 * may fill and the loop reads right after, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using ConfigReader;
using KHelperFunctions;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using Amazon;
using Amazon.S3;
using Amazon.S3.Transfer;

namespace DorriRia.Processors
{
    /// <summary>
    /// Holds per-instance state: the S3 credentials read when the loop starts and the retry data of
    /// the last send, so one instance serves one loop at a time.
    /// </summary>
    class OptimisedEmailSender
    {
        /// <summary>
        /// The loop keeps running while this service's BServiceStarted is true, so it must be set
        /// before fnSendEmailsOptimised is called.
        /// </summary>
        public GALVOLINService parent
        {
            get;
            set;
        }

        /// <summary>
        /// Filled from the first row of the aws table; while either value stays empty, .galvolin
        /// attachments are still mailed but not uploaded.
        /// </summary>
        String strAWSLoginID = "";
        String strAWSPassword = "";
        // Set by a split send that missed some recipients: the item's data for its next try, which goes to them only.
        String strRetryData = "";
        /// <summary>
        /// Runs until parent.BServiceStarted turns false. An error inside one pass is logged, and
        /// the next pass starts after the pause. An error before the loop, such as a bad connection
        /// string or a failed first open, ends the method. In both cases the finally block closes
        /// the queue connection.
        /// </summary>
        public void fnSendEmailsOptimised()
        {

            // Nothing in this method sets the event, so the WaitOne(500) at the end of each pass
            // works as a half-second pause.
            System.Threading.AutoResetEvent autoEvent = new System.Threading.AutoResetEvent(false);

            MySqlConnection connection = null;
            MySqlDataReader myReader = null;
            try
            {
                // Two databases are used: quatefendb holds the queue table, and quatefenmaildb
                // holds the S3 credentials that are read once below.
                String strquatefendb = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                String strquatefenmaildb = ConfigReader.ConfigReader.fnReadConnectionString("quatefenmaildb");
        

                MySqlConnection mailconnection = new MySqlConnection(strquatefenmaildb);
                mailconnection.Open();
                myReader = new MySqlCommand("SELECT * FROM aws", mailconnection).ExecuteReader();
                // Only the first row is used; with no rows the credentials stay empty and uploads
                // are skipped.
                if (myReader.Read())
                {
                    strAWSLoginID = myReader["loginid"].ToString();
                    strAWSPassword = myReader["password"].ToString();
                }
                if (myReader != null)
                {
                    myReader.Close();
                    myReader = null;
                }
                // The credentials connection is only needed for that one read and is closed before
                // the loop starts.
                mailconnection.Close();


                // One queue connection is opened here and reused across passes, replaced only when
                // it stops answering.
                connection = new MySqlConnection(strquatefendb);
                connection.Open();
                
                while (parent.BServiceStarted == true)
                {
                    try
                    {
                        // A connection that no longer answers a ping is replaced before this pass
                        // reads from it.
                        if (connection.Ping() == false)
                        {
                            connection.Close();
                            connection = null;
                            connection = new MySqlConnection(strquatefendb);
                            connection.Open();
                        }
                        List<MailQueueItem> mailQueueItems = new List<MailQueueItem>();
                        // Rows that have failed five times are left out, so they stay in the table
                        // untouched until their failed_count is lowered. All rows are read into a
                        // list first because the reader must be closed before the same connection
                        // can run the DELETE and UPDATE commands below.
                        myReader = new MySqlCommand("SELECT * FROM mailqueue_optimised where failed_count < 5", connection).ExecuteReader();
                        while (myReader.Read())
                        {
                            MailQueueItem mailqueue = new MailQueueItem();
                            // The casts require mailqueue_optimised_id to come back as a 64-bit
                            // integer and failed_count as a 32-bit one. Any other column type
                            // throws InvalidCastException, which the inner catch logs, abandoning
                            // the whole pass.
                            mailqueue.lMailQueueItemId = (long)myReader["mailqueue_optimised_id"];
                            mailqueue.strSender = myReader["sender"].ToString();
                            mailqueue.strData = myReader["data"].ToString();
                            mailqueue.strRecipients = myReader["recipients"].ToString();
                            mailqueue.nFailedCount = (int)myReader["failed_count"];
                            mailQueueItems.Add(mailqueue);
                        }

                        if (myReader != null)
                        {
                            myReader.Close();
                            myReader = null;
                        }

                        foreach (MailQueueItem item in mailQueueItems)
                        {
                            if (item.nFailedCount < 5)
                            {
                                String strPath = "";
                                // Data of the form $FILE$|path names a file holding the real queue
                                // data. The path is kept so that a success can delete the file and
                                // a partial failure can rewrite it. If the file is gone, the
                                // marker string itself is passed to fnSendEmail.
                                if (item.strData.StartsWith("$FILE$"))
                                {
                                    ///File could be large... So we are putting it in a file..
                                    string[] strFileParts = item.strData.Split('|');
                                    if (strFileParts.Length > 1)
                                    {
                                        strPath = strFileParts[1];
                                        if (File.Exists(strPath) == true)
                                        {
                                            // Only the in-memory copy is replaced; the row keeps
                                            // its $FILE$ marker.
                                            item.strData = File.ReadAllText(strPath);
                                        }
                                    }
                                }


                                KHelper.fnCaptureInfoToLogs("Working with: From : " + item.strSender + " To: " + item.strRecipients, false, "");
                                // An empty return means every send succeeded; any other text is
                                // the first failure message.
                                String strFailureMessage = this.fnSendEmail(item.strData);
                                // On success the row is removed, then the backing file if there is
                                // one. A file that cannot be deleted is left behind without
                                // failing the item.
                                if (String.IsNullOrEmpty(strFailureMessage) == true)
                                {
                                    ///Success
                                    MySqlCommand cmd = new MySqlCommand("DELETE from mailqueue_optimised WHERE mailqueue_optimised_id=@mailqueueid", connection);
                                    cmd.Parameters.Add("@mailqueueid", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = item.lMailQueueItemId;
                                    cmd.ExecuteNonQuery();


                                    if (String.IsNullOrEmpty(strPath) == false)
                                    {
                                        if (File.Exists(strPath) == true)
                                        {
                                            try
                                            {
                                                File.Delete(strPath);
                                            }
                                            catch (Exception) { }
                                        }
                                    }

                                }
                                else///failure capture the failure reason..
                                {
                                    // Example: a row read with failed_count 3 is written back as 4
                                    // along with the new message. A row at 4 that fails again is
                                    // written as 5 and is no longer selected.
                                    item.nFailedCount++;
                                    MySqlCommand cmd = new MySqlCommand("UPDATE mailqueue_optimised SET failed_count=@no_of_tries,failure_message = @msg WHERE mailqueue_optimised_id=@mailqueueid", connection);
                                    cmd.Parameters.Add("@mailqueueid", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = item.lMailQueueItemId;
                                    cmd.Parameters.Add("@no_of_tries", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = item.nFailedCount;
                                    cmd.Parameters.Add("@msg", MySql.Data.MySqlClient.MySqlDbType.String).Value = strFailureMessage;

                                    cmd.ExecuteNonQuery();
                                    // Only a split send with some failed recipients sets
                                    // strRetryData, and it replaces the stored data so the next
                                    // try mails only those recipients. A file-backed item has its
                                    // file rewritten and keeps its $FILE$ marker in the row, while
                                    // an inline item has its data column updated.
                                    if (String.IsNullOrEmpty(strRetryData) == false)
                                    {
                                        if (String.IsNullOrEmpty(strPath) == false)
                                        {
                                            File.WriteAllText(strPath, strRetryData);
                                        }
                                        else
                                        {
                                            MySqlCommand cmdData = new MySqlCommand("UPDATE mailqueue_optimised SET data=@data WHERE mailqueue_optimised_id=@mailqueueid", connection);
                                            cmdData.Parameters.Add("@mailqueueid", MySql.Data.MySqlClient.MySqlDbType.Int64).Value = item.lMailQueueItemId;
                                            cmdData.Parameters.Add("@data", MySql.Data.MySqlClient.MySqlDbType.LongText).Value = strRetryData;
                                            cmdData.ExecuteNonQuery();
                                        }
                                    }
                                    // This is logged once, on the failure that reaches the limit,
                                    // since the row is not selected again afterwards.
                                    if (item.nFailedCount == 5)
                                    {
                                        KHelper.fnCaptureExceptionToLogs("DorriRia - EmailQueueSender", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), null, "The Email Queue Sender has tried sending emails 5 times and since its not able to send the email, there might be a problem somewhere. Hence this email will not be tried unless the count of tries is made to 0", "");
                                    }

                                }
                            }



                        }
                    }
                    catch (Exception ex)
                    {
                        // Closing the reader here lets the next pass open a new one on the same
                        // connection.
                        KHelper.fnCaptureExceptionToLogs(this.GetType().Name, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
                        if (myReader != null)
                        {
                            myReader.Close();
                            myReader = null;
                        }
                    }
                    autoEvent.WaitOne(500);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs(this.GetType().Name, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                // Runs on normal exit and after an error outside the loop, so the queue connection
                // is closed either way.
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
        }

        /// <summary>
        /// Returns an empty string on success and a failure message otherwise. Exceptions raised
        /// inside it are caught and their message returned, so the queue loop only has to check the
        /// string. contents must decrypt with HYBRIDEMAILKEY to a JSON object.
        /// </summary>
        public String fnSendEmail(String contents)
        {
            String exceptionMessage = "";
            // Cleared first so that retry data from an earlier item is never applied to this one.
            strRetryData = "";
            try
            {
                KHelper.fnCaptureInfoToLogs("Send Email Function Initiated with contents", false, "");
                {
                    if (!string.IsNullOrEmpty(contents))
                    {
                        String strOutput = "";

                        // Decrypt fills strOutput, and an empty result is treated as a decryption
                        // failure.
                        KSecure.SymmIOS.Decrypt(contents, KSecure.Constants.HYBRIDEMAILKEY, ref strOutput);
                        if (!String.IsNullOrEmpty(strOutput))
                        {
                            // JObject.Parse throws on malformed JSON, so such input reaches the
                            // outer catch and the parser's message is returned.
                            JToken jEmailSender = JObject.Parse(strOutput);
                            if (jEmailSender != null)
                            {
                                String strEmailID = "";
                                String strSubject = "";
                                String strBody = "";
                                String strPreamble = "";
                                String strContents = "";
                                String strFileName = "";

                                // Defaults used when the JSON has no from_email or from_name.
                                String strSenderEmail = "notifications@mailer.example";
                                String strSenderName = "Quatefen Security";
                                bool bSplitEmails = false;
                                bool bIsFromManager = false;

                                String strBCC = "";
                                String strCC = "";
                                

                                ///From email
                                if (jEmailSender["from_email"] != null)
                                {
                                    strSenderEmail = (string)jEmailSender["from_email"];
                                }
                                ///From name..
                                if (jEmailSender["from_name"] != null)
                                {
                                    strSenderName = (string)jEmailSender["from_name"];
                                }

                                if (jEmailSender["recipient"] != null)
                                {
                                    strEmailID = (string)jEmailSender["recipient"];
                                }
                                if (jEmailSender["subject"] != null)
                                {
                                    strSubject = (string)jEmailSender["subject"];
                                }
                                if (jEmailSender["split_email_to_recipients"] != null)
                                {
                                    String strSplitEmails = (string)jEmailSender["split_email_to_recipients"];
                                    if (!String.IsNullOrEmpty(strSplitEmails))
                                    {
                                        // split_email_to_recipients is read as a string.
                                        // Convert.ToBoolean accepts "true" or "false" in any case;
                                        // any other text throws to the outer catch.
                                        bSplitEmails = Convert.ToBoolean(strSplitEmails);
                                    }
                                }
                                if (jEmailSender["cc"] != null)
                                {
                                    strCC = (string)jEmailSender["cc"];
                                }

                                if (jEmailSender["bcc"] != null)
                                {
                                    strBCC = (string)jEmailSender["bcc"];
                                }


                                if (jEmailSender["bIsFromManager"] != null)
                                {
                                    // When true, the body arrives Base64-encoded and is decoded as
                                    // UTF-8 before the preamble is looked for.
                                    bIsFromManager = (bool)jEmailSender["bIsFromManager"];
                                }
                                KHelper.fnCaptureInfoToLogs("got basic parameteres.", false, "");
                                if (jEmailSender["body"] != null)
                                {
                                    strBody = (string)jEmailSender["body"];
                                    if (bIsFromManager == true)
                                    {
                                        strBody = KHelper.fnConvertFromBase64ForUTF8(strBody);
                                    }
                                    if (!String.IsNullOrEmpty(strBody))
                                    {
                                        String strPreambleStartTag = "[PREAMBLE_START]";
                                        String strPreambleEndTag = "[/PREAMBLE_START]";
                                        // The positions are computed before the Contains check but
                                        // used only when both tags are present. Example: in
                                        // "[PREAMBLE_START]Hi[/PREAMBLE_START]Body", the
                                        // 16-character start tag is at 0, so the start position is
                                        // 16. The 17-character end tag is at 18, so the end
                                        // position is 17 and the length is 17-16+1 = 2, giving
                                        // "Hi". The body becomes Substring(17+17+1) =
                                        // Substring(35), which is "Body".
                                        int nPreambleStartPos = strBody.IndexOf(strPreambleStartTag) + strPreambleStartTag.Length;
                                        int nPreambleEndPos = strBody.IndexOf(strPreambleEndTag) - 1;
                                        int nPreambelLength = nPreambleEndPos - nPreambleStartPos + 1;

                                        if (strBody.Contains(strPreambleStartTag) && strBody.Contains(strPreambleEndTag))
                                        {
                                            strPreamble = strBody.Substring(nPreambleStartPos, nPreambelLength);
                                            strBody = strBody.Substring(nPreambleEndPos + strPreambleEndTag.Length + 1);
                                        }
                                    }
                                }
                                KHelper.fnCaptureInfoToLogs("got body", false, "");
                                if (jEmailSender["attachments"] != null)
                                {
                                    if (jEmailSender["attachments"] is JArray)
                                    {
                                        JArray jAttachments = (JArray)jEmailSender["attachments"];
                                        // Each entry overwrites contents and filename, so only the
                                        // last entry that supplies them is attached. An entry
                                        // missing one field keeps the previous entry's value for
                                        // it.
                                        for (int n = 0; n < jAttachments.Count; n++)
                                        {
                                            if (jAttachments[n]["contents"] != null)
                                            {
                                                strContents = (string)jAttachments[n]["contents"];
                                            }
                                            if (jAttachments[n]["filename"] != null)
                                            {
                                                strFileName = (string)jAttachments[n]["filename"];
                                            }
                                        }
                                    }
                                }
                                KHelper.fnCaptureInfoToLogs("got attachments.", false, "");

                                // Any body_type other than "Html body", compared without regard to
                                // case, sends plain text.
                                String strBodyType = "Html body";
                                if (jEmailSender["body_type"] != null)
                                {
                                    strBodyType = (String)jEmailSender["body_type"];
                                }
                                bool bIgnoreHeaderAndFooter = false;
                                // The flag is the inverse of the JSON value: "true" gives false
                                // and "false" gives true. Text that Convert.ToBoolean rejects
                                // leaves it false.
                                if (jEmailSender["use_header_and_footer_if_configured"] != null)
                                {
                                    String strIgnoreHeaderAndFooter = (string)jEmailSender["use_header_and_footer_if_configured"];
                                    if (!String.IsNullOrEmpty(strIgnoreHeaderAndFooter))
                                    {
                                        try
                                        {
                                            bIgnoreHeaderAndFooter = !Convert.ToBoolean(strIgnoreHeaderAndFooter);
                                        }
                                        catch (Exception) { }

                                    }
                                }
                                // Only recipient decides whether anything is sent; a message with
                                // CC or BCC addresses but no recipient returns a failure.
                                if (!String.IsNullOrEmpty(strEmailID))
                                {
                                    String strAttachmentFileName = Path.GetTempPath();
                                    String strAttachmentPath = "";
                                    if (!String.IsNullOrEmpty(strFileName))
                                    {
                                        Path.Combine(strAttachmentFileName, strFileName);
                                    }
                                    // The attachment is written only when contents and filename
                                    // are both present and the decoded bytes are not empty.
                                    // Otherwise strAttachmentPath stays empty and nothing is
                                    // attached. Invalid Base64 makes FromBase64String throw to the
                                    // outer catch.
                                    if (!String.IsNullOrEmpty(strContents) && !String.IsNullOrEmpty(strFileName))
                                    {

                                        Byte[] binaryData = Convert.FromBase64String(strContents);
                                        if (binaryData.Length > 0)
                                        {
                                            strAttachmentFileName = Path.GetTempPath();
                                            // A filename that resolves outside the temp folder
                                            // makes this throw, so the whole message fails with
                                            // that message.
                                            strAttachmentPath = fnGetPathInsideFolder(strAttachmentFileName, strFileName);
                                            File.WriteAllBytes(strAttachmentPath, binaryData);
                                        }
                                    }
                                    KHelper.fnCaptureInfoToLogs("got all parameteres.", false, "");

                                    if (bSplitEmails == true)
                                    {
                                        // In split mode, CC and BCC addresses become separate To
                                        // recipients, each with its own message. The first
                                        // per-recipient failure is returned, and the next try goes
                                        // to the recipients that failed only.
                                        String strEmailIDs = strEmailID + "," + strCC + "," + strBCC;
                                        // Example: recipient "a@x;b@x", cc "c@x" and an empty bcc
                                        // join to "a@x;b@x,c@x," and split into three addresses.
                                        // The empty pieces from trailing commas are dropped.
                                        char[] delimitors = new char[4] { ',', ';', ' ', '|' };
                                        String[] emailids = strEmailIDs.Split(delimitors, StringSplitOptions.RemoveEmptyEntries);
                                        String strFailedIDs = "";
                                        for (int n = 0; n < emailids.Length; n++)
                                        {
                                            KHelper.fnCaptureInfoToLogs("*********************************************************************", false, "");
                                            KHelper.fnCaptureInfoToLogs("START Process to send email to: " + emailids[n] + " with subject: " + strSubject, false, "");
                                            String strMessage = "";
                                            if (strBodyType.Equals("Html body", StringComparison.OrdinalIgnoreCase))
                                            {
                                                // bDeleteAttachment is false in both calls so that
                                                // the temp attachment survives for the next
                                                // recipient; it is removed after the loop. The two
                                                // calls differ only in bHTML.
                                                strMessage = fnSendEmail(emailids[n], strSubject, strBody, "", "", strSenderEmail, strPreamble, "", false, "", strAttachmentPath, bIgnoreHeaderAndFooter, false, strSenderEmail, strSenderName, false, true, false);
                                            }
                                            else
                                            {
                                                strMessage = fnSendEmail(emailids[n], strSubject, strBody, "", "", strSenderEmail, strPreamble, "", false, "", strAttachmentPath, bIgnoreHeaderAndFooter, false, strSenderEmail, strSenderName, false, false, false);
                                            }
                                            if (String.IsNullOrEmpty(strMessage) == false)
                                            {
                                                exceptionMessage = String.IsNullOrEmpty(exceptionMessage) ? strMessage : exceptionMessage;
                                                strFailedIDs = strFailedIDs + emailids[n] + ",";
                                            }
                                            KHelper.fnCaptureInfoToLogs("END Process to send email to: " + strEmailID + " with subject: " + strSubject, false, "");
                                            KHelper.fnCaptureInfoToLogs("*********************************************************************", false, "");
                                        }
                                        // Example: if only b@x failed, strFailedIDs is "b@x,". The
                                        // JSON is rewritten with recipient "b@x" and empty cc and
                                        // bcc, so the addresses that were already served are not
                                        // mailed again, and it is re-encrypted with the same key
                                        // into strRetryData.
                                        if (strFailedIDs.Length > 0)
                                        {
                                            jEmailSender["recipient"] = strFailedIDs.TrimEnd(',');
                                            jEmailSender["cc"] = "";
                                            jEmailSender["bcc"] = "";
                                            strRetryData = KSecure.SymmIOS.Encrypt(jEmailSender.ToString(), KSecure.Constants.HYBRIDEMAILKEY);
                                        }
                                        // Deleted here, after all recipients, because each
                                        // per-recipient call was told to keep the file.
                                        if (File.Exists(strAttachmentPath))
                                        {
                                            try
                                            {
                                                File.Delete(strAttachmentPath);
                                            }
                                            catch (Exception)
                                            {

                                            }
                                        }

                                    }
                                    else
                                    {
                                        KHelper.fnCaptureInfoToLogs("*********************************************************************", false, "");
                                        KHelper.fnCaptureInfoToLogs("START Process to send email to: " + strEmailID + " with subject: " + strSubject, false, "");
                                        if (strBodyType.Equals("Html body", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // In non-split mode one message carries all the To, CC
                                            // and BCC addresses, and bDeleteAttachment is true, so
                                            // the callee deletes the file. The check below only
                                            // finds a file when that call stopped before its own
                                            // deletion.
                                            exceptionMessage = fnSendEmail(strEmailID, strSubject, strBody, "", "", strSenderEmail, strPreamble, "", false, "", strAttachmentPath, bIgnoreHeaderAndFooter, false, strSenderEmail, strSenderName, false, true, true, strCC, strBCC);
                                        }
                                        else
                                        {
                                            exceptionMessage = fnSendEmail(strEmailID, strSubject, strBody, "", "", strSenderEmail, strPreamble, "", false, "", strAttachmentPath, bIgnoreHeaderAndFooter, false, strSenderEmail, strSenderName, false, false, true, strCC, strBCC);
                                        }
                                        KHelper.fnCaptureInfoToLogs("END Process to send email to: " + strEmailID + " with subject: " + strSubject, false, "");
                                        KHelper.fnCaptureInfoToLogs("*********************************************************************", false, "");

                                        if (File.Exists(strAttachmentPath))
                                        {
                                            try
                                            {
                                                File.Delete(strAttachmentPath);
                                            }
                                            catch (Exception)
                                            {

                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A missing recipient becomes a failure message, so the row
                                    // counts a failed try like any other.
                                    exceptionMessage = "Recipients not specified?";
                                }
                            }
                            else
                            {
                                exceptionMessage = "Failed to parse json.";
                                KHelper.fnCaptureInfoToLogs("Json :" + strOutput, false, "");
                            }
                        }
                        else
                        {
                            exceptionMessage = "Can not decrypt email json.";
                        }

                    }
                    else
                    {
                        exceptionMessage = "No contents found for email.";
                    }
                }

            }
            catch (Exception ex)
            {
                // Any exception, including a JSON, Base64 or path error, becomes the returned
                // failure text.
                exceptionMessage = ex.Message;
                KHelper.fnCaptureExceptionToLogs(this.GetType().Name, "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            return exceptionMessage;
        }


        /// <summary>
        /// Builds and sends one SMTP message and returns an empty string on success or the
        /// exception message on failure. Addresses in strEmailID, strCC and strBCC may be separated
        /// by comma, semicolon, space or pipe. MailAddress throws on a malformed address, and the
        /// outer catch turns that into the returned message, so one bad address fails the whole
        /// message.
        /// </summary>
        private String fnSendEmail(String strEmailID, String strSubject, String strMailBody, String strResellerEmailLogoFileName, String strResellerURLSubdomainReplacementText, String strReplyTo = "", String strPreamble = "", String strHelpURL = "", bool bSendEmailDirectly = false, String strAdditionalData = "", String strAttachmentFileName = "", bool bIgnoreHeaderAndFooter = false, bool bSendBCC = false, String strSendersEmailAddress = "notifications@mailer.example", String strSendersName = "Quatefen Security", bool bSendEmailViaAmazon = false, bool bHTML = true, bool bDeleteAttachment = true,string strCC = "", string strBCC = "")
        {
            String strExceptionMessage = "";
            KHelperFunctions.KHelper.fnCaptureInfoToLogs("Send email Function", false, "");
            try
            {
                if (bHTML)
                {
                    // Bold and strong tags are restyled as spans, and each link gets the style attribute once.
                    strMailBody = strMailBody.Replace("<b>", "<span style=\"color:#4687ff;font-weight:normal;\">").Replace("</b>", "</span>").Replace("<a ", "<a style=\"color:#4687ff;font-weight:normal;\" ")
                        .Replace("<strong>", "<span style=\"color:#4687ff;font-weight:normal;\">").Replace("</strong>", "</span>");
                }
                String strHTMLBody = "";
                // HTML bodies go out as given. Plain text bodies get the preamble and a blank line
                // in front, so the preamble appears only in plain text mail.
                if (bHTML)
                {
                    strHTMLBody += strMailBody;
                }
                else
                {
                    if (!string.IsNullOrEmpty(strPreamble))
                    {
                        strHTMLBody = strPreamble + "\r\n\r\n";
                    }
                    strHTMLBody += strMailBody;
                }

                // Settings are read on every call. SMTPPORT and SMTPISSSL go through Convert, so a
                // value that does not parse throws, and the call fails with that message before
                // anything is sent.
                String strSMTPServer = ConfigReader.ConfigReader.fnReadWebConfigData("SMTPHOST", "");
                String strUsername = ConfigReader.ConfigReader.fnReadWebConfigData("SMTPUSERNAME", "");
                String strPassword = ConfigReader.ConfigReader.fnReadWebConfigData("SMTPPASSWORD", "");
                int nSMTPPort = Convert.ToInt32(ConfigReader.ConfigReader.fnReadWebConfigData("SMTPPORT", ""));
                bool bSSL = Convert.ToBoolean(ConfigReader.ConfigReader.fnReadWebConfigData("SMTPISSSL", ""));
                String strSMTPDefaultSenderEmailAddress = ConfigReader.ConfigReader.fnReadWebConfigData("SMTPDEFAULTSENDEREMAIL", "");


                KHelperFunctions.KHelper.fnCaptureInfoToLogs("SMTP Server: " + strSMTPServer, false, "");
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("SMTP Port: " + nSMTPPort.ToString(), false, "");
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("SMTP Username: " + strUsername, false, "");
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("SMTP Secured: " + bSSL.ToString(), false, "");
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("Senders Email: " + strSendersEmailAddress, false, "");

                // Only whether a password exists is logged, never its value.
                if (!String.IsNullOrEmpty(strPassword))
                {
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs("Password loaded okay", false, "");
                }
                else
                {
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs("SMTP Password: Not configured!", false, "");
                }

                System.Net.Mail.MailMessage mail = new System.Net.Mail.MailMessage();
                // With no sender address, no Reply-To is set, and the default sender address
                // doubles as the display name.
                if (!string.IsNullOrEmpty(strSendersEmailAddress))
                {
                    mail.ReplyToList.Add(strSendersEmailAddress);
                    // The envelope address is always the configured default sender. The requested
                    // sender's name is the display name, and its address the Reply-To address.
                    mail.From = new System.Net.Mail.MailAddress(strSMTPDefaultSenderEmailAddress, strSendersName);
                }
                else
                {
                    mail.From = new System.Net.Mail.MailAddress(strSMTPDefaultSenderEmailAddress, strSMTPDefaultSenderEmailAddress);
                }
                // These are the same separators as in the public method's split, so an address
                // list splits the same way in both places.
                char[] delimitors = new char[4] { ',', ';', ' ', '|' };
                String[] emailids = strEmailID.Split(delimitors, StringSplitOptions.RemoveEmptyEntries);
                for (int n = 0; n < emailids.Length; n++)
                {
                    mail.To.Add(new System.Net.Mail.MailAddress(emailids[n]));
                }

                // CC and BCC are optional; an empty string adds nobody.
                if (!String.IsNullOrEmpty(strCC))
                {
                    String[] ccids = strCC.Split(delimitors, StringSplitOptions.RemoveEmptyEntries);
                    for (int n = 0; n < ccids.Length; n++)
                    {
                        mail.CC.Add(new System.Net.Mail.MailAddress(ccids[n]));
                    }
                }


                if (!String.IsNullOrEmpty(strBCC))
                {
                    String[] bccids = strBCC.Split(delimitors, StringSplitOptions.RemoveEmptyEntries);
                    for (int n = 0; n < bccids.Length; n++)
                    {
                        mail.Bcc.Add(new System.Net.Mail.MailAddress(bccids[n]));
                    }
                }


                if (!string.IsNullOrEmpty(strAttachmentFileName))
                {
                    FileInfo fInfo = new FileInfo(strAttachmentFileName);
                    // 10485760 bytes is 10 × 1024 × 1024. A larger file is mailed without the
                    // attachment and no failure is reported, though a .galvolin file is still
                    // uploaded below.
                    if (fInfo.Length <= 10485760)///10Mb
                    {
                        mail.Attachments.Add(new System.Net.Mail.Attachment(strAttachmentFileName));
                    }
                    ///Upload the galvolin to Amazon.
                    if (strAttachmentFileName.EndsWith(".galvolin", StringComparison.OrdinalIgnoreCase))
                    {
                        // Upload problems are only logged and never fail the email.
                        try
                        {
                            if (!String.IsNullOrEmpty(strAWSLoginID) && !String.IsNullOrEmpty(strAWSPassword))
                            {
                                this.uploadGALVOLINToAWS(strAttachmentFileName, strSendersEmailAddress, strAWSLoginID, strAWSPassword);
                            }
                        }
                        catch (Exception ex)
                        {
                            KHelperFunctions.KHelper.fnCaptureInfoToLogs("Exception while uploading galvolin, excp = " + ex.Message, false, "");
                        }
                    }
                }

                mail.Subject = strSubject;
                mail.Body = strHTMLBody;
                mail.IsBodyHtml = bHTML;


                // With bSendBCC set, the reply-to address also receives a blind copy.
                if (bSendBCC == true && string.IsNullOrEmpty(strReplyTo) == false)
                {
                    mail.Bcc.Add(new System.Net.Mail.MailAddress(strReplyTo));
                }

                // The using block disposes the client after the send, whether or not the send
                // succeeded.
                using (SmtpClient smtp = new SmtpClient(strSMTPServer, nSMTPPort))
                {
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    // Credentials are sent only when both username and password are set; otherwise
                    // the client uses the process's default credentials.
                    if (String.IsNullOrEmpty(strUsername) || String.IsNullOrEmpty(strPassword))
                    {
                        smtp.UseDefaultCredentials = true;
                    }
                    else
                    {
                        smtp.UseDefaultCredentials = false;
                        smtp.Credentials = new NetworkCredential(strUsername, strPassword);
                    }
                    smtp.EnableSsl = bSSL;

                    try
                    {
                        // smtpmailtimeout is taken in milliseconds, SmtpClient's unit, and when it
                        // is empty the client's default applies. A non-numeric value throws inside
                        // this try and is reported as the send failure.
                        String strSMTPTimeout = ConfigReader.ConfigReader.fnReadWebConfigData("smtpmailtimeout", "");
                        if (!string.IsNullOrEmpty(strSMTPTimeout))
                        {
                            smtp.Timeout = Convert.ToInt32(strSMTPTimeout);
                        }
                        smtp.Send(mail);
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs("Email sent successfully.", false, "");
                    }
                    catch (Exception ex)
                    {
                        // Send errors are returned rather than thrown, so the queue loop records
                        // them as a failed try.
                        strExceptionMessage = ex.Message;
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs("Failed to send email using the SMTP Server: " + ex.Message, false, "");
                    }
                }
                // Disposing the message releases the attachment's file handle, which must happen
                // before the file can be deleted below.
                mail.Dispose();

                if (bDeleteAttachment == true)
                {
                    try
                    {
                        if (!String.IsNullOrEmpty(strAttachmentFileName))
                        {
                            if (System.IO.File.Exists(strAttachmentFileName))
                            {
                                System.IO.File.Delete(strAttachmentFileName);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        KHelperFunctions.KHelper.fnCaptureInfoToLogs("Cannot delete the attachment file:" + strAttachmentFileName + " - " + ex.Message, false, "");
                    }
                }
            }
            catch (Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureInfoToLogs(ex.Message, false, "");
                strExceptionMessage = ex.Message;
            }
            return strExceptionMessage;
        }


        /// <summary>
        /// Resolves strName inside strBaseFolder and throws ArgumentException if the result lands
        /// elsewhere. The trailing separator makes the prefix test exact; without it, C:\Temp2\x
        /// would match base C:\Temp. Example: base C:\Temp and name a.galvolin give
        /// C:\Temp\a.galvolin, while name ..\b.txt resolves to C:\b.txt and throws.
        /// </summary>
        private static String fnGetPathInsideFolder(String strBaseFolder, String strName)
        {
            String strBase = Path.GetFullPath(strBaseFolder);
            if (!strBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                strBase += Path.DirectorySeparatorChar;
            }
            String strFullPath = Path.GetFullPath(Path.Combine(strBase, strName));
            if (!strFullPath.StartsWith(strBase, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Attachment file name is not valid: " + strName);
            }
            return strFullPath;
        }

        /// <summary>
        /// Uploads the file to a fixed bucket in the EU West 1 region, keyed by the sender's
        /// address, and stores the file's last write time as metadata. Returns false when an
        /// exception occurs; every error is logged rather than thrown.
        /// </summary>
        private bool uploadGALVOLINToAWS(String strPath, string strEmail, string username, string secretkey)
        {
            bool result = true;
            try
            {
                RegionEndpoint bucketRegion = RegionEndpoint.EUWest1;
                IAmazonS3 s3Client = new AmazonS3Client(username, secretkey, bucketRegion);

                if (s3Client != null)
                {
                    string fileName = Path.GetFileName(strPath);
                    string strKey = strEmail.ToLower() + "/Emails/" + fileName;
                    // GetLastWriteTime returns local time, and ToFileTimeUtc converts it when it
                    // is stored.
                    DateTime storedate = File.GetLastWriteTime(strPath);
                    var fileTransferUtility = new TransferUtility(s3Client);
                    var fileTransferUtilityRequest = new TransferUtilityUploadRequest
                    {
                        BucketName = "quatefeneu",
                        FilePath = strPath,
                        Key = strKey
                    };
                    // The metadata value is a Windows file time, in 100-nanosecond ticks since
                    // 1601 UTC, written as decimal text.
                    fileTransferUtilityRequest.Metadata.Add("gmodified_on", storedate.ToFileTimeUtc().ToString());
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs("Uploading:" + strKey, false, "");
                    // Upload blocks until the transfer ends, so the email is sent only after the
                    // upload finishes or fails.
                    fileTransferUtility.Upload(fileTransferUtilityRequest);
                }
                else
                {
                    KHelperFunctions.KHelper.fnCaptureInfoToLogs("Failed to create s3Client instance.", false, "");
                }
            }
            catch (Amazon.Runtime.AmazonServiceException amEx)
            {
                result = false;
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("Amazon Exception:" + amEx.Message, false, "");
            }
            catch (Exception ex)
            {
                result = false;
                KHelperFunctions.KHelper.fnCaptureInfoToLogs("Exception in uploadGALVOLINToAWS, Exception = " + ex.Message, false, "");
            }
            return result;
        }
    }


    /// <summary>
    /// One queue row as read by the loop. strSender and strRecipients only feed the log line, while
    /// strData is what gets decrypted and sent.
    /// </summary>
    public class MailQueueItem
    {
        public Int64 lMailQueueItemId;
        public String strSender;
        public String strData;
        public String strRecipients;
        /// <summary>
        /// Incremented in memory on each failure and written back as failed_count; the loop stops
        /// selecting the row at 5.
        /// </summary>
        public int nFailedCount;
        public String strReasonForFailure;
    }
}
