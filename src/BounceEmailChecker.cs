/*
 * Runs a polling loop that finds invitation emails that bounced, deletes the invitee's pending key
 * data and key files, and emails the person who sent the invite. Each pass first reads bounced
 * rows from the mail queue database and marks each one whose invite it handled. It then sorts an
 * Exchange mailbox's inbox into named folders by searching subjects and bodies. Finally it pulls
 * addresses from the "511" and "Undeliverable" folders and runs them through the same
 * delete-and-inform step. Both MySQL connections are opened once, pinged and reopened each pass,
 * and passed down to every helper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Reflection;
using System.Web;
using System.IO;
using ConfigReader;
using KHelperFunctions;
using Microsoft.Exchange.WebServices.Data;
using MailboxManager;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;
using Newtonsoft.Json;
namespace DorriRia
{
    /// <summary>
    /// Property bag with no behaviour; nothing in this file reads or writes it, and its dates are
    /// held as strings.
    /// </summary>
    class CorpLicenseDetails
    {
        public Int64 license_id { get; set; }
        public Int64 user_master_id { get; set; }
        public Int32 license_type { get; set; }
        public Int32 users { get; set; }
        public string start_date { get; set; }
        public Int32 days { get; set; }
        public string expirydate { get; set; }
        public string reminderdate { get; set; }
        public Int32 status { get; set; }        
    }
    /// <summary>
    /// Property bag like CorpLicenseDetails, adding the invitee email and the keys row id; it is
    /// not used in this file.
    /// </summary>
    class IndividualLicenseDetails
    {
        public Int64 license_id { get; set; }
        public Int64 user_master_id { get; set; }
        public string start_date { get; set; }
        public Int32 days { get; set; }
        public string expirydate { get; set; }
        public Int32 status { get; set; }
        public string email { get; set; }
        public Int64 keys_id { get; set; }
    }

    /// <summary>
    /// Holds no database or mailbox state of its own; connections and the Exchange client are
    /// created per call and passed as arguments, so helpers can be called from outside the loop
    /// given open connections.
    /// </summary>
    class BounceEmailChecker
    {
        /// <summary>
        /// Owning service whose BServiceStarted flag keeps the loop running; it must be set before
        /// fnExecuteBounceChecking, otherwise the first read throws, is logged by the outer catch,
        /// and the method returns after closing the connections.
        /// </summary>
        public GALVOLINService parent { get; set; }
        /// <summary>
        /// Blocks the calling thread until the service stops, so it is meant to run on its own
        /// thread. Exceptions inside a pass are logged and the loop continues; only failures
        /// opening the connections or reading the stop flag end it.
        /// </summary>
        public void fnExecuteBounceChecking()
        {
            // Nothing here ever signals this event, so WaitOne below always runs for its full
            // timeout and acts as a fixed delay between passes.
            AutoResetEvent oAutoEvent = new AutoResetEvent(false);
            MySqlConnection connection_quatefenmail = null,connectionMain = null;
            try
            {
                string connectionStringMail = ConfigReader.ConfigReader.fnReadConnectionString("quatefenmaildb");
                string connectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection_quatefenmail = new MySqlConnection(connectionStringMail);
                connection_quatefenmail.Open();
                connectionMain = new MySqlConnection(connectionString);
                connectionMain.Open();
                // The flag is only checked between passes, so after a stop request the loop can
                // take up to the 60 second wait plus one pass to exit.
                while (parent.BServiceStarted) //when you stop the agent service parent.BServiceStarted will be false
                {
                    try
                    {
                        //Ping is issued to check if connection is alive if it is not opened then we are not able to ping the database and the connection will be closed and reopened
                        if (!connection_quatefenmail.Ping())
                        {
                            // Closing and reopening replaces the dead connection for this pass and
                            // for every later call that receives it; if the reopen throws, the
                            // inner catch logs it and the next pass pings again.
                            connection_quatefenmail.Close();
                            connection_quatefenmail = null;
                            connection_quatefenmail = new MySqlConnection(connectionStringMail);
                            connection_quatefenmail.Open();
                        }
                        //similarly ping is used to check the gk databse also
                        if (!connectionMain.Ping())
                        {
                            connectionMain.Close();
                            connectionMain = null;
                            connectionMain = new MySqlConnection(connectionString);
                            connectionMain.Open();
                        }
                        // The mail queue is handled before the Exchange inbox; both paths can
                        // reach fnDeleteInvitesAndInformSender for the same address, and the
                        // second call finds no pending keys row and returns true.
                        fnCheckMailQueue(connection_quatefenmail,connectionMain);
                        fnCheckEmailResponses(connectionMain); //checking for emails                        
                    }
                    catch(Exception e)
                    {
                        // Logging here, inside the loop, keeps one failed pass from ending the
                        // service.
                        KHelper.fnCaptureExceptionToLogs("DorriRia - BounceEmailChecker", "Application", MethodBase.GetCurrentMethod().ToString(), e);
                    }
                    // 1000 * 60 = 60000 ms, so passes start about one minute apart plus the time a
                    // pass takes.
                    oAutoEvent.WaitOne(1000 * 60);  //After searching for emails thread will be locked for 60 seconds
                }
            }
            catch(Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia - BounceEmailChecker", "Application", MethodBase.GetCurrentMethod().ToString(), e);
            }
            finally
            {
                // The finally block runs on both normal exit and failure, so both connections are
                // closed whichever way the loop ends.
                if (connection_quatefenmail != null)
                {
                    connection_quatefenmail.Close();
                    connection_quatefenmail = null;
                }
                if (connectionMain != null)
                {
                    connectionMain.Close();
                    connectionMain = null;
                }
            }
        }
       
        /// <summary>
        /// Reads unreported bounced invitation rows from mailqueue, handles each recipient, and
        /// sets sender_notified_if_failure=1 only for rows whose handling returned true. Rows left
        /// at 0 are selected again on the next pass, so a failed notification is retried every
        /// minute.
        /// </summary>
        private void fnCheckMailQueue(MySqlConnection connection_quatefenmails,MySqlConnection connectionMain)
        {
            MySqlDataReader dsMailQueueRecords = null;
            try
            {
                // These three lists are filled together and read by the same index i, so entry i
                // of each always describes the same mailqueue row.
                List<string> lstFailedEmailAddresses = new List<string>();
                List<string> lstBounceMessages = new List<string>();
                List<Int64> lstMailQueueRecordsToUpdate = new List<long>();
                
                //Now read all the emails from the mailservice sent and received table which have been failed and have not been informed
                dsMailQueueRecords = new MySqlCommand("SELECT * FROM mailqueue WHERE subject='Quatefen Invitation' and sns_response='Bounce' and sender_notified_if_failure=0", connection_quatefenmails).ExecuteReader();
                // Rows with an empty recipient are skipped and never marked, so they are selected
                // again on every pass.
                while (dsMailQueueRecords.Read())
                {
                    string bounceReason = dsMailQueueRecords["bounce_reason"].ToString();
                                        
                    string replyTo = dsMailQueueRecords["replyto_email"].ToString();
                    string failEmail = dsMailQueueRecords["recipient"].ToString();
                    if (!string.IsNullOrEmpty(failEmail))
                    {
                        lstFailedEmailAddresses.Add(failEmail);
                        lstBounceMessages.Add(bounceReason);
                        lstMailQueueRecordsToUpdate.Add(Convert.ToInt64(dsMailQueueRecords["mailqueue_id"].ToString()));
                    }
                }
                // The reader must be closed before the UPDATE below runs on the same connection,
                // because a MySqlConnection allows only one open data reader at a time.
                if (dsMailQueueRecords != null)
                {
                    dsMailQueueRecords.Close();
                    dsMailQueueRecords = null;
                }

                // Example: two bounced rows for addresses A and B, where A's handling fails and
                // B's succeeds, leave only B's row set to 1.
                for (int i=0;i<lstFailedEmailAddresses.Count;i++)
                {
                    if (fnDeleteInvitesAndInformSender(connectionMain,lstFailedEmailAddresses[i], lstBounceMessages[i]))
                    {
                        //now update the records to say that we have informed the user that their mail has bounced back !
                        MySqlCommand updateCmd = new MySqlCommand("UPDATE mailqueue set sender_notified_if_failure=1 WHERE mailqueue_id=@mailqueue_id", connection_quatefenmails);
                        // The id is passed as a typed parameter, and only that single row is
                        // marked.
                        updateCmd.Parameters.Add("@mailqueue_id", MySqlDbType.Int64).Value = lstMailQueueRecordsToUpdate[i];                        
                        updateCmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia - BounceEmailChecker", "Application", MethodBase.GetCurrentMethod().ToString(), e);
            }
            finally
            {
                if (dsMailQueueRecords != null)
                {
                    dsMailQueueRecords.Close();
                    dsMailQueueRecords = null;
                }
            }
        }

        /// <summary>
        /// Returns true when the caller may treat the bounce as done. That covers a deleted invite
        /// whose sender was emailed, and also an address with no pending invite, so unknown
        /// addresses are not retried forever. Returns false when the key data could not be deleted,
        /// the email could not be sent, or any step threw.
        /// </summary>
        private bool fnDeleteInvitesAndInformSender(MySqlConnection connectionMain,string strEmail,string strBounceReason="")
        {
            bool bToBeReturned = false;
            // Read on every call with an empty default; the paths are joined to key file names by
            // plain concatenation in fnDeleteAllDataOfKeys, so they need their trailing separator.
            string strCorporateAdminFolder = ConfigReader.ConfigReader.fnReadWebConfigData("corporateadminfolder", "");
            string strIndividualFolder = ConfigReader.ConfigReader.fnReadWebConfigData("individualfolder", "");
            MySqlDataReader dsRecord = null;
            try
            {
                // -1 for keys_id and the current UTC time for created are used only if no row is
                // found; created is passed on only when a row was found, so its default never
                // reaches the email.
                string strEmailAddressOfThePersonWhoHadInvitedThisUser = "";
                Int64 keys_id = -1;
                DateTime created=DateTime.UtcNow;
                // The join limits matches to keys rows that are not deleted and still have a
                // temporary_hold entry, meaning the invite is still pending; only the first
                // matching row is used.
                MySqlCommand cmd = new MySqlCommand("SELECT keysdata.* from keysdata,temporary_hold where keysdata.email=@email and keysdata.deleted=false AND keysdata.keys_id=temporary_hold.keys_id", connectionMain);
                cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmail;
                dsRecord = cmd.ExecuteReader();
                if (dsRecord.Read())
                {
                    keys_id = Convert.ToInt64(dsRecord["keys_id"].ToString());
                    created = Convert.ToDateTime(dsRecord["created"].ToString());
                }
                if (dsRecord != null)
                {
                    dsRecord.Close();
                    dsRecord = null;
                }
                
                // No pending invite means nothing to undo, so the branch below reports success
                // without sending anything.
                if (keys_id != -1)
                {
                    KHelper.fnCaptureInfoToLogs("DorriRia - BounceEmailChecker - Trying to delete the data for email: " + strEmail);                    
                    // The inviter's address comes back through the out parameter, filled from
                    // temporary_hold before the keys row is deleted.
                    if (fnDeleteAllDataOfKeys(keys_id, out strEmailAddressOfThePersonWhoHadInvitedThisUser, strCorporateAdminFolder, strIndividualFolder, connectionMain))
                    {
                        KHelper.fnCaptureInfoToLogs("DorriRia - BounceEmailChecker - All keys and data for email:" + strEmail + " has been deleted successfully !");                        
                        // The hybrid URL is looked up for the inviter's domain before the send; if
                        // that lookup throws, no email is sent and the catch below makes the
                        // method return false.
                        if (KHelperFunctions.KMailManager.sendMail_SendEmailToUserToInformCancellationOfHisInviteDueToMailBoucneBack(strEmailAddressOfThePersonWhoHadInvitedThisUser,strEmail,created,fnGetHybridURL(strEmailAddressOfThePersonWhoHadInvitedThisUser,connectionMain),strBounceReason))
                        {
                            KHelper.fnCaptureInfoToLogs("DorriRia - BounceEmailChecker - Informed " + strEmailAddressOfThePersonWhoHadInvitedThisUser);
                            bToBeReturned = true;
                        }
                        else
                        {
                            KHelper.fnCaptureInfoToLogs("DorriRia - BounceEmailChecker - Problem sending email to " + strEmailAddressOfThePersonWhoHadInvitedThisUser);
                        }
                    }
                    else
                    {
                        KHelper.fnCaptureInfoToLogs("DorriRia - BounceEmailChecker - Cannot delete the email record with email address: " + strEmail);                        
                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("DorriRia - BounceEmailChecker - Cannot get keys_id for email: " + strEmail);
                    // Returning true here lets both callers mark the row or delete the bounce mail
                    // even though nothing was deleted.
                    bToBeReturned = true;
                }
            }
            catch (Exception e)
            {
                // Any exception leaves bToBeReturned false, so the caller keeps the bounce for
                // another pass.
                KHelper.fnCaptureExceptionToLogs("DorriRia - BounceEmailChecker", "Application", MethodBase.GetCurrentMethod().ToString(), e);
            }
            finally
            {
                if (dsRecord != null)
                {
                    dsRecord.Close();
                    dsRecord = null;
                }                
            }
            return bToBeReturned;
        }

        /// <summary>
        /// Deletes one keysdata row and its key files, returning true only when the row was
        /// deleted. The out parameter is assigned first so it holds the empty string on every
        /// failure path; it is filled from temporary_hold.inviteemail when such a row exists.
        /// </summary>
        public bool fnDeleteAllDataOfKeys(Int64 keys_id, out string strEmailAddressOfThePersonWhoHadInvitedThisUser, string strKeysCorporateAdminFolder, string strKeysIndividualFolder,MySqlConnection connectionMain)
        {
            bool bToBeReturned = false;
            strEmailAddressOfThePersonWhoHadInvitedThisUser = "";
            MySqlDataReader dsRecord = null;
            try
            {
                string strEncryptionKey = "", strPrivateKey = "";
                //first read the emailaddress that had invited the user
                MySqlCommand cmdMail = new MySqlCommand("SELECT * from temporary_hold WHERE keys_id=@keys_id", connectionMain);
                cmdMail.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = keys_id;
                dsRecord = cmdMail.ExecuteReader();
                // A missing temporary_hold row leaves the inviter address empty but does not stop
                // the deletion below.
                if (dsRecord.Read())
                {
                    strEmailAddressOfThePersonWhoHadInvitedThisUser = dsRecord["inviteemail"].ToString();                    
                }
                if (dsRecord != null)
                {
                    dsRecord.Close();
                    dsRecord = null;
                }

                // The file names for both keys are read from the row before it is deleted, because
                // they are needed afterwards to remove the files.
                MySqlCommand cmd = new MySqlCommand("SELECT * from keysdata WHERE keys_id like @keys_id", connectionMain);
                cmd.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = keys_id;
                dsRecord = cmd.ExecuteReader();
                if (dsRecord.Read())
                {
                    strEncryptionKey = dsRecord["encryptionkey"].ToString();
                    strPrivateKey = dsRecord["decryptionkey"].ToString();

                    // Closed here, before the DELETE, since the same connection cannot run a
                    // command while this reader is still open.
                    if (dsRecord != null)
                    {
                        dsRecord.Close();
                        dsRecord = null;
                    }

                    MySqlCommand cmdDelete = new MySqlCommand("DELETE from keysdata WHERE keys_id like @keys_id", connectionMain);
                    cmdDelete.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = keys_id;
                    // Zero affected rows, for example when another pass deleted the row first,
                    // skips the file removal and leaves the result false.
                    if (cmdDelete.ExecuteNonQuery() > 0)
                    {
                        // Up to four files are removed: each key name in the individual folder and
                        // again in the corporate admin folder.
                        if (strEncryptionKey != null && strPrivateKey != null)
                        {
                            // Each delete has its own empty catch so that a missing or locked file
                            // neither stops the remaining deletes nor changes the result.
                            try
                            {
                                //first remove the publickey  file
                                File.Delete(strKeysIndividualFolder + strEncryptionKey);
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                //then remove the private key file
                                File.Delete(strKeysIndividualFolder + strPrivateKey);
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                //remove the publickey file from the corporate admin folder
                                File.Delete(strKeysCorporateAdminFolder + strEncryptionKey);
                            }
                            catch (Exception)
                            {
                            }
                            try
                            {
                                //remove the private key file from the corporate admin folder
                                File.Delete(strKeysCorporateAdminFolder + strPrivateKey);
                            }
                            catch (Exception)
                            {
                            }

                            // Success is decided by the database delete alone; whether any file
                            // actually existed or was removed does not affect it.
                            bToBeReturned = true;
                        }
                        else
                        {
                            Console.WriteLine("Cannot find keys for the record for keysid: " + keys_id.ToString());
                        }
                    }
                    if (dsRecord != null)
                    {
                        dsRecord.Close();
                        dsRecord = null;
                    }
                }
                else
                {
                    Console.WriteLine("Cannot read the record for  keysid: " + keys_id.ToString());
                }
            }
            catch (Exception e)
            {
                KHelper.fnCaptureExceptionToLogs("JALNOFENSecureService", "Application", MethodBase.GetCurrentMethod().ToString(), e);
            }
            finally
            {
                if (dsRecord != null)
                {
                    dsRecord.Close();
                    dsRecord = null;
                }
            }
            // Any exception, such as a failed query, lands in the catch above and leaves the
            // result false.
            return bToBeReturned;
        }
      
        /// <summary>
        /// Sorts an Exchange inbox into named folders, then handles the addresses found in the
        /// "511" and "Undeliverable" folders. Missing login settings, a failed autodiscover or a
        /// failed login end the pass with a log entry and nothing moved.
        /// </summary>
        private void fnCheckEmailResponses(MySqlConnection connection)
        {
            try
            {
                string strLoginID = ConfigReader.ConfigReader.fnReadWebConfigData("emailLoginID", "");
                string strPassword = ConfigReader.ConfigReader.fnReadWebConfigData("emailPassword", "");
                string strURL = "";
                // Both the login id and the password must contain non-whitespace text; otherwise
                // only an error is logged.
                if (strLoginID != null && strLoginID.Trim().Length > 0 && strPassword != null && strPassword.Trim().Length > 0)
                {
                    //first determine the URL
                    if (strURL != null && strURL.Trim().Length == 0)
                    {
                        // strURL is set to empty just above, so the URL is discovered through
                        // autodiscover on every pass.
                        strURL = fnGetWebServicesURL();
                    }
                    if (strURL != null && strURL.Trim().Length > 0)
                    {
                        // A new client is created and authenticated on every pass; nothing about
                        // the mailbox session is kept between passes.
                        KExchangeClientForCron client = new KExchangeClientForCron();
                        if (client.fnAuthenticateExchangeUser(strLoginID, strPassword, strURL))
                        {                            
                            //check if 511 folder exists and if yes then search the inbox for emails and move them to 511 folder
                            FolderId folder511 = client.fnGetFolderByName("511");
                            // Each sorting step runs only if its target folder exists and
                            // fnGetEmailCount returns more than zero. Because moved items leave
                            // the inbox, earlier steps take precedence: a message matched here is
                            // not seen by the later searches.
                            if (folder511 != null && client.fnGetEmailCount() > 0)
                            {
                                // The text "#5.1.1" is searched for in message bodies, and all
                                // hits are moved in a single MoveItems call.
                                FindItemsResults<Item> findResults511 = client.fnGetEmailsInInbox("#5.1.1", ItemSchema.Body);
                                List<ItemId> lstItemIDTo511Folder = new List<ItemId>();
                                if (findResults511 != null && findResults511.TotalCount > 0)
                                {
                                    foreach (Item items511 in findResults511)
                                    {
                                        lstItemIDTo511Folder.Add(items511.Id);
                                    }
                                    client.service.MoveItems(lstItemIDTo511Folder, folder511);
                                }
                            }
                            //check if 441 folder exists and if yes then search the inbox for emails and move them to 441 folder
                            FolderId folder441 = client.fnGetFolderByName("441");
                            if (folder441 != null && client.fnGetEmailCount() > 0)
                            {
                                FindItemsResults<Item> findResults441 = client.fnGetEmailsInInbox("#4.4.1", ItemSchema.Body);
                                List<ItemId> lstItemIDTo441Folder = new List<ItemId>();
                                if (findResults441 != null && findResults441.TotalCount > 0)
                                {
                                    foreach (Item items441 in findResults441)
                                    {
                                        lstItemIDTo441Folder.Add(items441.Id);
                                    }
                                    client.service.MoveItems(lstItemIDTo441Folder, folder441);
                                }
                            }
                            //check if ignore folder exists and if yes then search the inbox for emails and move them to Ignore folder
                            FolderId folderIgnore = client.fnGetFolderByName("Ignore");
                            // "IGNORE" is matched against subjects, not bodies, unlike the two
                            // code searches above.
                            if (folderIgnore != null && client.fnGetEmailCount() > 0)
                            {
                                FindItemsResults<Item> findResultsIgnore = client.fnGetEmailsInInbox("IGNORE", ItemSchema.Subject);
                                List<ItemId> lstItemIDToIgnoreFolder = new List<ItemId>();
                                if (findResultsIgnore != null && findResultsIgnore.TotalCount > 0)
                                {
                                    foreach (Item itemsIgnore in findResultsIgnore)
                                    {
                                        lstItemIDToIgnoreFolder.Add(itemsIgnore.Id);
                                    }
                                    client.service.MoveItems(lstItemIDToIgnoreFolder, folderIgnore);
                                }
                            }



                            // The Undeliverable folder is looked up before the phrase list is
                            // built; if it does not exist, none of these phrases are searched.
                            FolderId folderundeliverable = client.fnGetFolderByName("Undeliverable");
                            List<string> lstBounceMessageSubjects = new List<string>();
                            lstBounceMessageSubjects.Add("Undeliverable:");
                            lstBounceMessageSubjects.Add("failure notice");
                            lstBounceMessageSubjects.Add("Undeliverable Mail");
                            lstBounceMessageSubjects.Add("Mail delivery failed:");
                            lstBounceMessageSubjects.Add("Mail delivery failed");
                            lstBounceMessageSubjects.Add("NOT DELIVERED");
                            lstBounceMessageSubjects.Add("#554 5.4.4");
                            lstBounceMessageSubjects.Add("A message could not be delivered to");
                            lstBounceMessageSubjects.Add("This is a delivery failure notification message indicating that");
                            lstBounceMessageSubjects.Add("Mail Redirection Notification");
                            lstBounceMessageSubjects.Add("This e-mail has NOT been delivered.");
                            lstBounceMessageSubjects.Add("Returned mail: see transcript for details");
                            lstBounceMessageSubjects.Add("Delivery failure");
                            lstBounceMessageSubjects.Add("550 5.1.1");
                            lstBounceMessageSubjects.Add("550 Denied by policy");
                            lstBounceMessageSubjects.Add("Failed to send to identified host");
                            
                            // Each phrase is searched in subjects and then in bodies, so a message
                            // matches if either contains it; it is moved on its first hit and
                            // later phrases no longer see it.
                            if (folderundeliverable != null)
                            {
                                foreach (string bounceSubject in lstBounceMessageSubjects)
                                {
                                    // The count is checked again before each phrase, so the loop
                                    // stops searching once the inbox is empty.
                                    if (client.fnGetEmailCount() > 0)
                                    {
                                        FindItemsResults<Item> findResultsUndeliverable = client.fnGetEmailsInInbox(bounceSubject, ItemSchema.Subject);
                                        List<ItemId> lstItemIDToUndeliverableFolder = new List<ItemId>();
                                        if (findResultsUndeliverable != null && findResultsUndeliverable.TotalCount > 0)
                                        {
                                            foreach (Item itemsUndeliverable in findResultsUndeliverable)
                                            {
                                                lstItemIDToUndeliverableFolder.Add(itemsUndeliverable.Id);
                                            }

                                            client.service.MoveItems(lstItemIDToUndeliverableFolder, folderundeliverable);
                                        }


                                        //check via items
                                        findResultsUndeliverable = client.fnGetEmailsInInbox(bounceSubject, ItemSchema.Body);
                                        // A fresh list is needed so the IDs already moved by the
                                        // subject search are not sent to MoveItems a second time.
                                        lstItemIDToUndeliverableFolder = new List<ItemId>();
                                        if (findResultsUndeliverable != null && findResultsUndeliverable.TotalCount > 0)
                                        {
                                            foreach (Item itemsUndeliverable in findResultsUndeliverable)
                                            {
                                                lstItemIDToUndeliverableFolder.Add(itemsUndeliverable.Id);
                                            }
                                            client.service.MoveItems(lstItemIDToUndeliverableFolder, folderundeliverable);
                                        }
                                    }
                                }

                            }



                            //check if OutOfOffice folder exists and if yes then search the inbox for auto replies and move them to OutOfOffice folder
                            List<string> lstOutOfOfficeSubjects = new List<string>();
                            lstOutOfOfficeSubjects.Add("Automatic reply:");
                            lstOutOfOfficeSubjects.Add("Out of Office AutoReply:");
                            lstOutOfOfficeSubjects.Add("Out of Office");
                            lstOutOfOfficeSubjects.Add("[Auto-Reply]");
                            lstOutOfOfficeSubjects.Add("Auto:");
                            lstOutOfOfficeSubjects.Add("Automated response to your email");
                            FolderId folderOutOfOffice = client.fnGetFolderByName("OutOfOffice");
                            // Auto-replies are moved only into OutOfOffice and are never processed
                            // further in this method.
                            if (folderOutOfOffice != null)
                            {
                                foreach (string OutOfOfficeSubject in lstOutOfOfficeSubjects)
                                {
                                    if (client.fnGetEmailCount() > 0)
                                    {
                                        FindItemsResults<Item> findResultsOutOfOfficeMails = client.fnGetEmailsInInbox(OutOfOfficeSubject, ItemSchema.Subject);
                                        List<ItemId> lstItemIDTofolderOutOfOffice = new List<ItemId>();
                                        if (findResultsOutOfOfficeMails != null && findResultsOutOfOfficeMails.TotalCount > 0)
                                        {
                                            foreach (Item itemsOutOfOffice in findResultsOutOfOfficeMails)
                                            {
                                                lstItemIDTofolderOutOfOffice.Add(itemsOutOfOffice.Id);
                                            }
                                            client.service.MoveItems(lstItemIDTofolderOutOfOffice, folderOutOfOffice);
                                        }
                                    }
                                }
                            }


                            // Only these two folders feed back into invite deletion; mail sorted
                            // into "441", "Ignore" or "OutOfOffice" stays where it was moved.
                            fnProcessEmailsInFolder(connection, "511", client);

                            fnProcessEmailsInFolder(connection, "Undeliverable", client);
                        }
                        else
                        {
                            // A failed login is logged twice, as an info line and as an exception
                            // entry, both carrying the client's error text.
                            KHelper.fnCaptureInfoToLogs("DorriRia - BounceEmailChecker - Error connecting to mail server: " + client.strErrorMessage);
                            KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), null, client.strErrorMessage);
                        }
                    }
                }
                else
                {
                    // Logged with a null exception, so the entry carries only this message text.
                    string strErrorMessage = "You need to enter a valid login id and password in the app settings";
                    KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), null, strErrorMessage);
                }
            }
            catch (Exception innerException)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), innerException);
            }
        }

        /// <summary>
        /// For each message in the named folder, finds invitee addresses, handles them, and moves
        /// the message to Deleted Items once they are handled. Messages that are not handled stay
        /// in the folder and are tried again on every pass. Any failure binding the folder is
        /// logged and the folder is skipped for this pass.
        /// </summary>
        private void fnProcessEmailsInFolder(MySqlConnection connectionMain, string strFolderName, KExchangeClientForCron client)
        {
            try
            { 
                FolderId folderId = client.fnGetFolderByName(strFolderName);
                // TotalCount is read from the bound folder so the view below can be sized to fit
                // every item.
                Folder folder = Folder.Bind(client.service, folderId);
                if (folder.TotalCount > 0)
                {
                    // Sizing the view to the folder's count fetches all items in one page; IdOnly
                    // keeps the search light because each message is bound again with the fields
                    // it needs.
                    ItemView iv = new ItemView(folder.TotalCount);
                    iv.PropertySet = new PropertySet(BasePropertySet.IdOnly);
                    // The empty query string applies no filter, so every item in the folder is
                    // returned.
                    FindItemsResults<Item> findResultsSearchFilterOutlook = client.service.FindItems(folderId, "", iv);

                    if (findResultsSearchFilterOutlook != null && findResultsSearchFilterOutlook.TotalCount > 0)
                    {

                        foreach (Item item in findResultsSearchFilterOutlook)
                        {
                            //Property set-becomes an optional parameter after connecting object oriented
                            EmailMessage email = EmailMessage.Bind(client.service, item.Id, new PropertySet(BasePropertySet.FirstClassProperties) { ItemSchema.InternetMessageHeaders, ItemSchema.DisplayTo, ItemSchema.Body });
                            // DisplayTo holds the recipient names as the server shows them; it is
                            // used as an address only when it validates as one.
                            string displayTo = email.DisplayTo;
                            KHelper.fnCaptureInfoToLogs("DorriRia - BounceEmailChecker - Processing email: " + displayTo);
                            // If DisplayTo is a single valid address, that address alone is
                            // handled; otherwise the body is scanned.
                            if (KValidation.ValidateEmail(displayTo))
                            {
                                // The bounce mail stays for the next pass unless the invite is handled.
                                if (fnDeleteInvitesAndInformSender(connectionMain, displayTo))
                                {
                                    KHelper.fnCaptureInfoToLogs("DorriRia - BounceEmailChecker - Deleting the email for " + displayTo);
                                    // Moves the message to Deleted Items, so it is not picked up
                                    // again on later passes.
                                    item.Delete(DeleteMode.MoveToDeletedItems);
                                }
                            }
                            else
                            {
                                try
                                {
                                    // A failure in this body scan is caught per message, so one
                                    // bad message does not stop the rest of the folder.
                                    string strBody = (string)email.Body;
                                    Regex r = new Regex(@"[\'a-zA-Z0-9._-]+@([a-zA-Z0-9.-]+\.)+[a-zA-Z0-9.-]{2,10}",RegexOptions.IgnoreCase);
                                    // Every address in the body is handled; the bounce mail is moved once, after the last.
                                    bool bFound = false, bHandled = true;
                                    // Every match is checked, so a body that quotes both the
                                    // invitee and the sender yields both addresses; a sender with
                                    // no pending invite is reported as handled.
                                    for (Match m = r.Match(strBody); m.Success; m = m.NextMatch())
                                    {
                                        if (KValidation.ValidateEmail(m.Value))
                                        {
                                            // The call is placed before "&& bHandled" so it still
                                            // runs after an earlier failure; with first false and
                                            // then true, bHandled ends false, both addresses are
                                            // processed, and the message is kept.
                                            bHandled = fnDeleteInvitesAndInformSender(connectionMain, m.Value) && bHandled;
                                            KHelper.fnCaptureInfoToLogs("DorriRia - BounceEmailChecker - Deleting the email for " + m.Value);
                                            bFound = true;
                                        }
                                    }
                                    // A body with no valid address leaves bFound false, so the
                                    // message stays in the folder.
                                    if (bFound && bHandled)
                                    {
                                        item.Delete(DeleteMode.MoveToDeletedItems);
                                    }
                                }
                                catch(Exception e)
                                {
                                    KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), e);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception innerException)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), innerException);
            }
        }

        public string fnGetHybridURL(string email,MySqlConnection connection)
        {
            string strHybridURL = "";
            MySqlDataReader dsRecord = null;
            try
            {
                if (!string.IsNullOrEmpty(email))
                {
                    // Returns empty for an input such as "a@b@c", which splits into three parts,
                    // so the lookup is skipped.
                    string strDomain = fnExtractDomainFromEmail(email);
                    if (!string.IsNullOrEmpty(strDomain))
                    {
                        Int64 user_master_id = -1;
                        strDomain = strDomain.Trim();
                        MySqlCommand cmdDomain = new MySqlCommand("SELECT user_master_id from domains WHERE domain=@domain", connection);
                        cmdDomain.Parameters.Add("@domain", MySqlDbType.VarChar).Value = strDomain;
                        dsRecord = cmdDomain.ExecuteReader();

                        if (dsRecord.Read())
                        {
                            user_master_id = Convert.ToInt64(dsRecord["user_master_id"].ToString());                        
                        }
                        if (dsRecord != null)
                        {
                            dsRecord.Close();
                            dsRecord = null;
                        }

                        // -1 means no domains row matched, so the configuration query is skipped
                        // and the empty default is returned.
                        if (user_master_id != -1)
                        {
                            MySqlCommand cmdConfig = new MySqlCommand("SELECT * FROM onsite_configuration WHERE user_master_id=@user_master_id", connection);
                            cmdConfig.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = user_master_id;
                            dsRecord = cmdConfig.ExecuteReader();

                            if (dsRecord.Read())
                            {
                                strHybridURL = dsRecord["hybrid_point_url"].ToString();
                            }
                            if (dsRecord != null)
                            {
                                dsRecord.Close();
                                dsRecord = null;
                            }
                        }
                    }
                }
                
            }
            catch (Exception)
            {
                // Rethrowing keeps the original stack trace and still runs the finally block that
                // closes the reader.
                throw;
            }
            finally
            {
                if (dsRecord != null)
                {
                    dsRecord.Close();
                    dsRecord = null;
                }
            }
            return strHybridURL;
        }
        /// <summary>
        /// Splits on "@" and returns the trimmed second part only when there are exactly two parts:
        /// "x@ site.org " gives "site.org", while "nodomain" gives "". A null input throws, and the
        /// exception reaches the caller.
        /// </summary>
        public string fnExtractDomainFromEmail(string strEmail)
        {
            string strToBeReturned = "";
            try
            {
                string[] result = strEmail.Split('@');
                if (result.Length == 2)
                {
                    strToBeReturned = result[1].Trim();
                }                
            }
            catch (Exception)
            {
                throw;
            }
            return strToBeReturned;
        }
        /// <summary>
        /// Uses the same login settings as fnCheckEmailResponses and returns the endpoint found by
        /// autodiscover, or an empty string on any failure, which makes the caller skip the mailbox
        /// for that pass.
        /// </summary>
        private string fnGetWebServicesURL()
        {
            string strWebServicesURL = "";
            try
            {
                string strEmail = ConfigReader.ConfigReader.fnReadWebConfigData("emailLoginID", "");
                string strPassword = ConfigReader.ConfigReader.fnReadWebConfigData("emailPassword", "");
                var mailClient = new MailClient
                {
                    Username = strEmail,
                    Password = strPassword
                };
                // The login address itself is passed to autodiscover, so the mailbox's own domain
                // decides the endpoint.
                strWebServicesURL = mailClient.AutodiscoverSettings(strEmail);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), e);
            }
            // On failure the empty string set at the start is returned, and the error has already
            // been written to the console and the log.
            return strWebServicesURL;
        }
    }
}
