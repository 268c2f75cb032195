using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using ConfigReader;
using KHelperFunctions;
using MySql.Data;
using MySql.Data.MySqlClient;

namespace DorriRia
{
    /// <summary>
    /// Runs on its own thread and polls the mailqueue table about every 500 ms while the parent
    /// service flag is true. Each row is sent one recipient at a time. A row is deleted once every
    /// recipient is reached. Otherwise its `to` field is cut down to the failed recipients and its
    /// try count goes up by one.
    /// </summary>
    public class EmailQueueSender
    {
        
        /// <summary>
        /// Must be assigned before the thread starts, because the loop condition reads
        /// parent.BServiceStarted on every pass.
        /// </summary>
        public GALVOLINService parent { get; set; }

        /// <summary>
        /// Function to check whether there are any emails in the mail queue that need to be sent, and send them
        /// either directly via smtp or through the hybrid url of the sender, if the sender is on hybrid
        /// </summary>
        public void fnEmailQueueSender()
        {
            // Nothing ever signals this local event, so WaitOne(500) below is simply a 500 ms
            // pause between passes.
            AutoResetEvent are = new AutoResetEvent(false);

            MySqlConnection mysqlConnection = null;
            MySqlDataReader dataReader = null;
            try
            {
                // The connection string is read once and reused whenever the connection has to be
                // rebuilt after a failed ping.
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                //in this query the commands will be committed automatically
                mysqlConnection = new MySqlConnection(strConnectionString);
                mysqlConnection.Open();

                // The stop flag is only checked between passes, so a stop request takes effect
                // after the current pass and its 500 ms wait.
                while (parent.BServiceStarted)
                {
                    try
                    {
                        //check connection state if closed then restart connection
                        if (mysqlConnection.Ping() == false)
                        {
                            // The dead connection is closed before it is replaced, so its
                            // resources are released rather than left open.
                            mysqlConnection.Close();
                            mysqlConnection = null;
                            mysqlConnection = new MySqlConnection(strConnectionString);
                            mysqlConnection.Open();
                        }

                        //process mail from queue

                        List<MailQueueData> lstMails = new List<MailQueueData>();
                        // All rows are buffered into lstMails and the reader is closed before any
                        // other command runs. A MySqlConnection allows only one open reader, so
                        // the lookup, DELETE and UPDATE commands on this same connection would
                        // fail while it is open.
                        dataReader = new MySqlCommand("SELECT * FROM mailqueue", mysqlConnection).ExecuteReader();
                        while (dataReader.Read())
                        {
                            // A NULL in mailqueueid, no_of_tries or mailtype becomes "" through
                            // ToString, and the Convert call then throws. That ends the whole pass
                            // in the catch below. NULL text columns simply become "".
                            MailQueueData mailData = new MailQueueData(Convert.ToInt64((dataReader["mailqueueid"]).ToString()), (dataReader["serverurl"]).ToString(), (dataReader["username"]).ToString(),
                                (dataReader["pass"]).ToString(), (dataReader["to"]).ToString(), (dataReader["subject"]).ToString(),
                                (dataReader["body"]).ToString(), (dataReader["additional_data"]).ToString(), Convert.ToInt64((dataReader["no_of_tries"]).ToString()),
                                Convert.ToInt32((dataReader["mailtype"]).ToString()),
                                (dataReader["reply_to"]).ToString(),
                                (dataReader["senders_name"]).ToString()
                                );
                            lstMails.Add(mailData);
                        }
                        dataReader.Close();
                        dataReader = null;

                        foreach (MailQueueData m in lstMails)
                        {
                            // Rows with 5 or more tries are skipped but stay in the table and are
                            // still read on every pass. They are sent again only if no_of_tries is
                            // set back below 5.
                            if (m.no_of_tries < 5)
                            {
                                // Recipients not reached stay in the row for the next try; those reached are not sent again.
                                string strFailedTo = "";
                                // An empty segment, from an empty `to` or from doubled semicolons,
                                // is still attempted as a recipient.
                                foreach (string strTo in m.to.Split(';'))
                                {
                                    bool bMailSent = false;
                                    // Any exception inside this try leaves bMailSent false, so
                                    // that recipient is kept for the next try rather than dropped.
                                    // This covers the lookup, reading config and sending.
                                    try
                                    {
                                        //we need to check if this is a hybrid email that need to be sent via the new format or direct smtp, but this will only affect emails that are not from the notification addresses
                                        if (!m.reply_to.Equals("notifications@mailer.example", StringComparison.OrdinalIgnoreCase) 
                                            && !m.reply_to.Equals("donotreply@mailer.example", StringComparison.OrdinalIgnoreCase)
                                            && !m.reply_to.Equals("support@mailer.example", StringComparison.OrdinalIgnoreCase))
                                        {
                                            //if we are here then, we are sending an email using the senders email address, so we need to check whether this is hybrid email and check whether this user or any other users that are in the same domain is on Hybrid
                                            m.additional_data = fnGetHybridURLIncaseTheEmailIsHybridEmailAndSendViaHybridSMTPisEnabled(m.reply_to, mysqlConnection, m.additional_data);
                                        }
                                        else
                                        {
                                            //for notification emails it will always use the normal email, as Hybrid wont be able to send emails directly from the notification addresses to the users
                                            m.additional_data = "";
                                        }
                                        // additional_data holds the result of the lookup just
                                        // made: empty means direct SMTP, anything else is used as
                                        // the hybrid endpoint URL. When the lookup fails it
                                        // returns the value it was given, so earlier recipients'
                                        // results carry over to later ones.
                                        if (string.IsNullOrEmpty(m.additional_data) == true)
                                        {
                                            //no hybrid url, so the email is sent directly via smtp
                                            KHelper.fnCaptureInfoToLogs("Sending email directly to: " + strTo, false, "");

                                            // SMTP settings are read again for every recipient. A
                                            // SMTPPORT or SMTPISSSL value that does not parse
                                            // throws, and the catch below counts that as a failed
                                            // send.
                                            string strSMTPHost = ConfigReader.ConfigReader.fnReadWebConfigData("SMTPHOST", "");
                                            string strSMTPUsername = ConfigReader.ConfigReader.fnReadWebConfigData("SMTPUSERNAME", "");
                                            string strSMTPPassword = ConfigReader.ConfigReader.fnReadWebConfigData("SMTPPASSWORD", "");
                                            int nSMTPPort = Convert.ToInt32(ConfigReader.ConfigReader.fnReadWebConfigData("SMTPPORT", ""));
                                            bool bIsSSL = Convert.ToBoolean(ConfigReader.ConfigReader.fnReadWebConfigData("SMTPISSSL", ""));
                                            string strFromEmailForAllEmails = ConfigReader.ConfigReader.fnReadWebConfigData("SMTPDEFAULTSENDEREMAIL", "");

                                            // Direct sends use the configured default sender as
                                            // From and the row's reply_to as Reply-To.
                                            if (KMailer.fnSendEmailUsingSMTP(strTo, m.subject, m.body, strSMTPHost, strSMTPUsername, strSMTPPassword, nSMTPPort, bIsSSL, m.mailtype, m.senders_name, strFromEmailForAllEmails, m.reply_to))
                                            {
                                                bMailSent = true;
                                            }
                                        }
                                        else
                                        {
                                            //email sending process: hybrid server/hybrid port is set so we need to send the email through hybridsmtp
                                            KHelper.fnCaptureInfoToLogs("Sending email to: " + strTo + " via Hybrid URL: " + m.additional_data, false, "");
                                            // Hybrid sends go out as the reply_to address itself,
                                            // unlike the direct path.
                                            string strFromEmailForAllEmails = m.reply_to;
                                            string strSendersName = m.senders_name;
                                            // The body is encrypted on its own and then encrypted
                                            // again as part of the whole envelope, both times with
                                            // the same key, so the receiver has to decrypt twice.
                                            // The body is inserted without escaping, while the
                                            // other fields go through SecurityElement.Escape.
                                            string strBody = KSecure.SymmIOS.Encrypt(m.body, KSecure.Constants.HYBRIDEMAILKEY);
                                            //the email needs to be encoded and then stored in xml format and then sent to the hybrid web service SendEmail method
                                            //the only change here form the other is that the email contens needs to be sent as encrypted, and will be decrypted later on 
                                            //at the SendEmailvia SMTP function
                                            if (WebServiceCaller.fnSendEmail(KSecure.SymmIOS.Encrypt("<mail>"
                                                                                            + "<from_email>" + System.Security.SecurityElement.Escape(strFromEmailForAllEmails) + "</from_email>"
                                                                                                + "<from_name>" + System.Security.SecurityElement.Escape(strSendersName) + "</from_name>"
                                                                                                + "<to>" + System.Security.SecurityElement.Escape(strTo) + "</to>"
                                                                                                + "<subject>" + System.Security.SecurityElement.Escape(m.subject) + "</subject>"
                                                                                                + "<body>" + strBody + "</body>"
                                                                                                + "<attachment></attachment>"
                                                                                                + "<attachmentname></attachmentname>"
                                                                                                + "<mailtype>" + m.mailtype.ToString() + "</mailtype>"
                                                                             + "</mail>", KSecure.Constants.HYBRIDEMAILKEY), m.additional_data) == true)
                                            {
                                                bMailSent = true;
                                            }
                                            else
                                            {
                                                KHelper.fnCaptureInfoToLogs("DorriRia - Unable to send email with Subject: " + m.subject + " To: " + strTo, false, "");
                                            }
                                        }
                                    }
                                    catch (Exception except)
                                    {
                                        // The exception is only logged; the recipient then falls
                                        // through to the failed list below.
                                        KHelper.fnCaptureExceptionToLogs("DorriRia - EmailQueueSender", "Application", MethodBase.GetCurrentMethod().ToString(), except, "", "");
                                    }
                                    if (bMailSent == false)
                                    {
                                        // Failed recipients are collected with a trailing ';',
                                        // which is trimmed before the list is written back.
                                        strFailedTo = strFailedTo + strTo + ";";
                                    }
                                }
                                // The row is deleted only if every recipient succeeded. For
                                // example, with `to` = "a;b;c" where only b fails, the row is
                                // updated to `to` = "b" and no_of_tries goes from 0 to 1, so a and
                                // c are not mailed again.
                                if (strFailedTo.Length == 0)
                                {
                                    MySqlCommand cmd = new MySqlCommand("DELETE from mailqueue WHERE mailqueueid=@mailqueueid", mysqlConnection);
                                    cmd.Parameters.Add("@mailqueueid", MySqlDbType.Int64).Value = m.mailqueueid;
                                    cmd.ExecuteNonQuery();
                                }
                                else
                                {
                                    m.no_of_tries++;
                                    // `to` is backquoted because TO is a reserved word in MySQL.
                                    MySqlCommand cmd = new MySqlCommand("UPDATE mailqueue SET no_of_tries=@no_of_tries, `to`=@to WHERE mailqueueid=@mailqueueid", mysqlConnection);
                                    cmd.Parameters.Add("@mailqueueid", MySqlDbType.Int64).Value = m.mailqueueid;
                                    cmd.Parameters.Add("@no_of_tries", MySqlDbType.Int64).Value = m.no_of_tries;
                                    cmd.Parameters.Add("@to", MySqlDbType.VarChar).Value = strFailedTo.TrimEnd(';');
                                    cmd.ExecuteNonQuery();

                                    // The warning is logged exactly once, on the pass that moves
                                    // the count from 4 to 5. Later passes skip the row through the
                                    // check above.
                                    if (m.no_of_tries == 5)
                                    {
                                        KHelper.fnCaptureExceptionToLogs("DorriRia - EmailQueueSender", "Application", MethodBase.GetCurrentMethod().ToString(),
                                        null, "The Email Queue Sender has tried sending emails 5 times and since its not able to send the email, there might be a problem somewhere. Hence this email will not be tried unless the count of tries is made to 0", "");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        // This catch keeps the loop alive after a failed pass. Rows already
                        // handled in this pass keep their DELETE or UPDATE. Rows not yet reached
                        // are tried next pass without their count going up.
                        KHelper.fnCaptureExceptionToLogs("DorriRia - EmailQueueSender", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
                        // The reader must be closed here, or every later pass would fail to open a
                        // new one on this connection.
                        if (dataReader != null)
                        {
                            dataReader.Close();
                            dataReader = null;
                        }
                    }
                    are.WaitOne(500);
                }
            }
            catch (Exception exc)
            {
                // This is reached only when the first Open fails or something outside the inner
                // try throws. The thread then ends, and nothing in this class restarts it.
                KHelper.fnCaptureExceptionToLogs("DorriRia - EmailQueueSender", "Application", MethodBase.GetCurrentMethod().ToString(), exc, "", "");
            }
            finally
            {
                
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }
                if (mysqlConnection != null)
                {
                    mysqlConnection.Close();
                    mysqlConnection = null;
                }
            }
        }
        /// <summary>
        /// Returns the hybrid endpoint URL to use for sender address `email`, or "" for direct
        /// SMTP. It returns strCurrentURL unchanged on any exception, and also when the user is
        /// hybrid but has no onsite_configuration row.
        /// </summary>
        private static string fnGetHybridURLIncaseTheEmailIsHybridEmailAndSendViaHybridSMTPisEnabled(string email, MySqlConnection connection, string strCurrentURL)
        {
            string strHybridURL = strCurrentURL;
            MySqlDataReader dataReader = null;

            //----check whether the above reply to address is a valid galvolin account either local or a hybrid account
            try
            {
                // -1 marks "not found"; any value left at -1 leads to direct SMTP.
                long nKeyType = -1;
                long nKeysID = -1;
                long nUserMasterID = -1;
                bool bIsHybrid = false;

                //firstly we need to check whether the user whose email address is reply_to is on hybrid
                //issue: this method assumes there will be only one identity for an email address, which is wrong, there can be mutliple identities, so need to check any identity existing on hybrid!!
                MySqlCommand cmdKeys = new MySqlCommand("SELECT * FROM keysdata WHERE email=@email", connection);
                cmdKeys.Parameters.Add("@email", MySqlDbType.VarChar).Value = email;
                dataReader = cmdKeys.ExecuteReader();
                // Only the first matching keysdata row is used. With no ORDER BY, which row comes
                // first is up to the server.
                if (dataReader.Read())
                {
                    nKeyType = Convert.ToInt32(dataReader["key_type"].ToString());
                    nKeysID = Convert.ToInt64(dataReader["keys_id"].ToString());
                }
                dataReader.Close();
                dataReader = null;

                // The domain lookup runs only for key_type 0 rows that were actually found.
                if (nKeyType == 0 && nKeysID != -1)
                {
                    //normal keys now check whether this identity is a normal user identity or a domain identity, in the case of a domain identity, the key_type will be always 0, and also there will be an id in the keys table already

                    string strQuery = @"SELECT user_master.user_master_id, user_master.ishybrid FROM domains left join user_master on user_master.user_master_id=domains.user_master_id, r_domain_keys " +
                                      @" WHERE domains.domain_id=r_domain_keys.domain_id AND r_domain_keys.keys_id=@keys_id";
                    MySqlCommand cmdDomain = new MySqlCommand(strQuery, connection);
                    cmdDomain.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = nKeysID;
                    dataReader = cmdDomain.ExecuteReader();
                    // Only the first matching domain row is used.
                    if (dataReader.Read())
                    {
                        // Because of the left join, user_master_id or ishybrid can be NULL. That
                        // throws in Convert, and the catch returns strCurrentURL.
                        nUserMasterID = Convert.ToInt32(dataReader["user_master_id"].ToString());
                        // Convert.ToBoolean on a string accepts only "True" or "False", not "1" or
                        // "0".
                        bIsHybrid = Convert.ToBoolean(dataReader["ishybrid"].ToString());
                    }
                    dataReader.Close();
                    dataReader = null;
                }
                if (nUserMasterID != -1)
                {
                    if (bIsHybrid)
                    {
                        //the email address to us is a hybrid email account, hence we need to check whether send via hybrid smtp is enabled, if enabled send via web service if disabled noting just send via normal smtp of this instance.
                        string strQuery = "SELECT hybrid_point_url FROM onsite_configuration WHERE user_master_id=@user_master_id";
                        MySqlCommand cmdConfig = new MySqlCommand(strQuery, connection);
                        cmdConfig.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
                        dataReader = cmdConfig.ExecuteReader();
                        // With no configuration row, strHybridURL keeps the value passed in.
                        if (dataReader.Read())
                        {
                            strHybridURL = dataReader["hybrid_point_url"].ToString();
                        }
                        dataReader.Close();
                        dataReader = null;
                    }
                    else
                    {
                        //the email address is not a hybrid email account, hence normal smtp needs to be used
                        strHybridURL = "";
                    }
                }
                else
                {
                    //the email we are sending from doesnt exist on the hybrid nor we have it locally to send via Direct SMTP
                    strHybridURL = "";
                }
            }
            catch (Exception exception)
            {
                // The error is only logged; the caller receives strCurrentURL unchanged.
                KHelper.fnCaptureExceptionToLogs("DorriRia - EmailQueueSender", "Application", MethodBase.GetCurrentMethod().ToString(), exception, "", "");
            }
            finally
            {
                if (dataReader != null)
                {
                    dataReader.Close();
                    dataReader = null;
                }
            }

            return strHybridURL;
        }

    }
}
