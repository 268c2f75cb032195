/*
 * Polls the main database for pending notifications while the parent service reports it is
 * started. For each notification it looks up the recipient address in keysdata and mails it
 * through KMailManager, marking it done only when the send succeeds. One connection is opened up
 * front, pinged on each pass and reopened when the ping fails. That same connection is handed to
 * fnGetHybridURL, which maps the recipient's domain to a URL that goes into the mail. About once
 * an hour the loop also calls fnSendExceptionNotification, which counts recent rows in a separate
 * exceptions database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using MySql.Data.MySqlClient;
using KHelperFunctions;
using ConfigReader;
using System.Xml.XPath;
using MailboxManager;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DorriRia
{
    class NotificationsSender
    {
        /// <summary>
        /// Supplies BServiceStarted, which the loop reads again on every pass; it must be set
        /// before fnExecuteNotifications runs, because the loop condition dereferences it.
        /// </summary>
        public GALVOLINService parent { get; set; }
        /// <summary>
        /// Blocks until BServiceStarted turns false, so it needs a thread of its own. A failure
        /// before the loop, such as a failed first Open, is logged by the outer catch and ends the
        /// method, while a failure inside a pass is logged and the loop goes on.
        /// </summary>
        public void fnExecuteNotifications()
        {
            // Nothing in this method sets the event, so WaitOne(500) acts as a half-second pause
            // between passes.
            var myEvent = new AutoResetEvent(false);
            MySqlConnection connection = null;
            MySqlDataReader readerCmd = null;
            try
            {
                //Get the connection string from app.config
                string strConnectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                //Create a new MySqlConnection
                connection = new MySqlConnection(strConnectionstring);
                //Open the Connection
                connection.Open();
                // Drives the hourly check: with a 500 ms pause per pass, 7200 passes take at least
                // 3600 seconds, and longer when sending takes time.
                int counter = 0;
                while (parent.BServiceStarted)
                {
                    counter++;
                    try
                    {
                        //check if connection is valid
                        if(false==connection.Ping())
                        {
                            // A failed ping means the link was lost, so the old object is closed
                            // and a fresh connection is opened with the same string before any
                            // query runs.
                            connection.Close();
                            connection = null;
                            connection = new MySqlConnection(strConnectionstring);
                            connection.Open();
                        }

                        // The email lookup, the URL lookup and the done marking all share this
                        // connection, so each reader has to be closed before the next command
                        // runs.
                        List<Notifications> lstNotifications = NotificationService.fnGetPendingNotifications(connection);
                        foreach (Notifications notifications in lstNotifications)
                        {
                            string strCustomerEmailID = "";
                            
                            MySqlCommand cmdEmail = new MySqlCommand("SELECT email from keysdata WHERE keys_id=@keys_id", connection);
                            cmdEmail.Parameters.AddWithValue("@keys_id", notifications.keys_id);
                            // Assigned to the method-level variable so that, if Read or the column
                            // access throws, the finally block can still close the reader.
                            readerCmd = cmdEmail.ExecuteReader();
                            if (readerCmd.Read())
                            {
                                strCustomerEmailID = readerCmd["email"].ToString();
                            }
                            if (readerCmd != null)
                            {
                                readerCmd.Close();
                                readerCmd = null;
                            }
                            // A notification with no address is logged on every pass and is never
                            // marked done.
                            if (strCustomerEmailID != null && strCustomerEmailID != "")
                            {
                                KHelper.fnCaptureInfoToLogs("DorriRia - Notifications - Sending email to: " + strCustomerEmailID);

                                // Passing the open connection stops fnGetHybridURL from opening
                                // its own connection for every notification. An empty string comes
                                // back when the domain has no configured URL.
                                string hybridPointURL = fnGetHybridURL(strCustomerEmailID, connection);
                                if (KMailManager.sendMail_Notify(strCustomerEmailID, notifications.notification_datetime, notifications.notification_from_email_identity, notifications.refid, notifications.details, notifications.userhostaddress, notifications.notification_event, "", "", hybridPointURL))
                                {
                                    KHelper.fnCaptureInfoToLogs("DorriRia - Notifications - Notification Mail sent to :" + strCustomerEmailID);
                                    // A failed send only logs, so the notification is left
                                    // unmarked.
                                    notifications.fnNotificationDone(connection);
                                }
                                else
                                {
                                    KHelper.fnCaptureInfoToLogs("DorriRia - Notifications - FAILED: Notification to :" + strCustomerEmailID);
                                }
                            }
                            else
                            {
                                string strExp = "Unable to get the email for the keys_id:" + notifications.keys_id;
                                KHelper.fnCaptureExceptionToLogs("DorriRia - Notifications", "Application", MethodBase.GetCurrentMethod().ToString(), null, strExp);                                
                            }
                        }
                        //every hour
                        if (counter == 7200)
                        {
                            counter = 0;
                            KHelper.fnCaptureInfoToLogs("DorriRia - Checking if exceptions being logged into database are in control.");
                            fnSendExceptionNotification();
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catching per pass keeps one bad notification or a dropped connection
                        // from ending the service loop.
                        KHelper.fnCaptureExceptionToLogs("DorriRia - Notifications", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                    }
                    myEvent.WaitOne(500);
                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia - Notifications", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            finally
            {
                if (readerCmd != null)
                {
                    readerCmd.Close();
                    readerCmd = null;
                }
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }

            }
        }


        /// <summary>
        /// Resolves the URL in two lookups: domains maps the address's domain to user_master_id,
        /// then onsite_configuration gives hybrid_point_url for that id. It returns an empty string
        /// when the address or the domain is empty, the domain is unknown, or no configuration row
        /// exists. A connection that the caller passes in stays open; one opened here is closed in
        /// finally.
        /// </summary>
        public string fnGetHybridURL(string email, MySqlConnection connection=null)
        {
            string strHybridPointURL = "";
            MySqlDataReader readerCmd = null;
            bool bNewConn=false;

            try
            {
                if (connection==null)
                {
                    string strMainConnString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                    connection = new MySqlConnection(strMainConnString);
                    connection.Open();
                    bNewConn = true;
                }

                if (string.IsNullOrEmpty(email) ==false)
                {
                    string strDomainName = fnExtractDomainFromEmail(email);
                    if (string.IsNullOrEmpty(strDomainName) == false)
                    {
                        // -1 means "not found", so the second query runs only when the domains
                        // lookup returned an id.
                        long lUserMasterID = -1;
                        strDomainName = strDomainName.Trim();

                        //get user_master_id from domain name
                        MySqlCommand cmdMainDB = new MySqlCommand("SELECT user_master_id from domains WHERE domain=@domain", connection);
                        cmdMainDB.Parameters.Add("@domain", MySqlDbType.VarChar).Value = strDomainName;
                        readerCmd = cmdMainDB.ExecuteReader();
                        if (readerCmd.Read())
                        {
                            lUserMasterID = Convert.ToInt64(readerCmd["user_master_id"].ToString());
                        }
                        if (readerCmd != null)
                        {
                            readerCmd.Close();
                            readerCmd = null;
                        }
                        if(lUserMasterID != -1)
                        {
                            //get onsite_configuration from user_master_id
                            cmdMainDB = new MySqlCommand("SELECT * FROM onsite_configuration WHERE user_master_id=@user_master_id", connection);
                            cmdMainDB.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = lUserMasterID;
                            readerCmd = cmdMainDB.ExecuteReader();
                            if (readerCmd.Read())
                            {
                                strHybridPointURL = readerCmd["hybrid_point_url"].ToString();
                            }
                            if (readerCmd != null)
                            {
                                readerCmd.Close();
                                readerCmd = null;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw;
            }
            finally
            {
                if (readerCmd != null)
                {
                    readerCmd.Close();
                    readerCmd = null;
                }
                if(bNewConn == true)
                {
                    connection.Close();
                }
                
            }

            return strHybridPointURL;
        }


        /// <summary>
        /// Returns the trimmed text after the '@' only when splitting gives exactly two parts. No
        /// '@', or two or more, gives an empty string, and a null argument throws from Split and is
        /// rethrown.
        /// </summary>
        public string fnExtractDomainFromEmail(string strEmail)
        {
            string strDomainName = "";
            try
            {
                string[] strTemp = strEmail.Split('@');
                if(strTemp.Length == 2)
                {
                    strDomainName = strTemp[1].Trim();

                }
            }
            catch (Exception ex)
            {
                throw;
            }

            return strDomainName;
        }


        /// <summary>
        /// Compares the number of rows logged in quatefen_exceptions.log in the last hour against
        /// the configured maxexceptionsperhour and emails a fixed list when the count reaches it. A
        /// missing or non-numeric setting turns the check off.
        /// </summary>
        public void fnSendExceptionNotification()
        {
            KHelper.fnCaptureInfoToLogs("Executing Exception notification Service");
            try
            {
                int maxExceptions = -1;
                
                // int.TryParse sets the out value to 0 when parsing fails, so it is set back to
                // -1. Left at 0, the check would run and every count would reach the limit.
                if (!int.TryParse(ConfigReader.ConfigReader.fnReadWebConfigData("maxexceptionsperhour", ""), out maxExceptions))
                {
                    maxExceptions = -1;
                }
                // A negative setting such as -1 turns the check off.
                if(maxExceptions>-1)
                {
                    string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefenexceptionsdb");
                    if(!string.IsNullOrEmpty(strConnectionString))
                    {
                        using (MySqlConnection connection = new MySqlConnection(strConnectionString))
                        {
                            connection.Open();
                            // The window slides: it covers the hour before the query runs, not a
                            // clock hour.
                            string strQuery = @"select count(*) as cnt from quatefen_exceptions.log where created >= DATE_SUB(NOW(), INTERVAL 1 HOUR); ";
                            // count(*) yields one row, so the loop replaces -1 with the real
                            // count. If no row came back, -1 would stay and no mail would go out
                            // for any limit of 0 or more.
                            int totalExceptions = -1;
                            using (MySqlCommand cmd = new MySqlCommand(strQuery, connection))
                            {
                                using (MySqlDataReader reader = cmd.ExecuteReader())
                                {
                                    while (reader != null && reader.Read())
                                    {
                                        totalExceptions = Convert.ToInt32(reader["cnt"].ToString().Trim());
                                    }
                                }

                                // The test is >=, so with a limit of 50 a count of 50 sends the
                                // mail and a count of 49 does not.
                                if (totalExceptions>=maxExceptions)
                                {
                                    string strRecipients = "alerts.one@ops.example, alerts.two@ops.example, alerts.three@ops.example";
                                    KMailManager.fnSendGenericEmail("In last 1 hour 50+ exceptions has logged", strRecipients, "50 Exceptions");
                                }
                            }

                        }
                    }
                    else
                    {
                        KHelper.fnCaptureInfoToLogs("Connection string received as null from app.config");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed Open, is logged under this class's name and does
                // not reach the notification loop that called it.
                KHelper.fnCaptureExceptionToLogs(this.GetType().Name, "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }

            KHelper.fnCaptureInfoToLogs("Exception notification Service executed successfully.");
        }


    }
}
