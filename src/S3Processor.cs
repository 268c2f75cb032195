/*
 * Polls the mail database while the parent service reports it is started, with three jobs:
 * importing files listed in s3files, counting per-identity and per-domain activity, and pushing
 * pending domain_uploads entries to remote hybrid points. Each pass pings and, where needed,
 * reopens three long-lived connections and reads S3 login details from the aws table. It then
 * walks s3files and s3myfolderfiles, collecting row ids to delete on success or to have processed
 * raised on failure. A failing row is therefore retried on later passes until processed reaches 5.
 * fnRegisterFile hands each key to MailboxManager, fnRecordStats opens its own main-database
 * connection per key, and fnUploadDomainEntry calls the remote service.
 */
using KHelperFunctions;
using MySql.Data.MySqlClient;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using ConfigReader;
using System.IO;
using Newtonsoft.Json;
using MailboxManager;
using System.Web.Services;
using System.Net;

namespace DorriRia
{
    class S3Processor
    {
        /// <summary>
        /// Supplies BServiceStarted, read again on every pass; the loop stops after the current
        /// pass and pause once it turns false.
        /// </summary>
        public GALVOLINService parent { get; set; }


        /// <summary>
        /// Blocks until BServiceStarted is false, so it needs its own thread. A failure while
        /// opening the three connections ends the method through the outer catch, while a failure
        /// inside a pass is logged and the next pass starts after the pause. The finally block
        /// closes every connection and any reader still open.
        /// </summary>
        public void fnStartProcessing()
        {
            // Nothing here sets the event, so WaitOne(500) is a fixed half-second pause between
            // passes.
            var myEvent = new AutoResetEvent(false);
            MySqlDataReader readerCmd = null;
            MySqlConnection connectionMailDB = null;
            MySqlConnection connectionMailDBWriter = null;
            // Holds the quatefendb connection passed to fnRegisterFile; fnRecordStats does not use
            // it and opens its own.
            MySqlConnection connectionMainDB = null;
            
            try
            {
                string strMailConnstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefenmaildb");
                string strQuateFenDBConnstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");

                connectionMailDB = new MySqlConnection(strMailConnstring);
                connectionMailDB.Open();
                // A second connection to the same mail database is needed. The first connection
                // holds an open reader while rows are read, and MySQL allows one reader per
                // connection. Writes made during a read must go through the writer.
                connectionMailDBWriter = new MySqlConnection(strMailConnstring);
                connectionMailDBWriter.Open();
                connectionMainDB = new MySqlConnection(strQuateFenDBConnstring);
                connectionMainDB.Open();
                while (parent.BServiceStarted)
                {
                    try
                    {
                        //check if connection is valid
                        if (false == connectionMailDB.Ping())
                        {
                            // Each connection is checked on its own, since one can drop while the
                            // others stay up; a failed ping closes it and opens a new one with the
                            // same string.
                            connectionMailDB.Close();
                            connectionMailDB = null;
                            connectionMailDB = new MySqlConnection(strMailConnstring);
                            connectionMailDB.Open();
                        }
                        if (false == connectionMailDBWriter.Ping())
                        {
                            connectionMailDBWriter.Close();
                            connectionMailDBWriter = null;
                            connectionMailDBWriter = new MySqlConnection(strMailConnstring);
                            connectionMailDBWriter.Open();
                        }
                        if(false==connectionMainDB.Ping())
                        {
                            connectionMainDB.Close();
                            connectionMainDB = null;
                            connectionMainDB = new MySqlConnection(strQuateFenDBConnstring);
                            connectionMainDB.Open();
                        }
                        // Check and read aws credentials
                        string strQueryAWSCredentials = "SELECT * FROM aws";
                        string strLoginID = "";
                        string strPassword = "";
                        readerCmd = new MySqlCommand(strQueryAWSCredentials, connectionMailDB).ExecuteReader();
                        // Only the first aws row is read. If the table is empty, both values stay
                        // empty and are still passed to every fnRegisterFile call in this pass.
                        if (readerCmd.Read())
                        {
                            strLoginID = readerCmd["loginid"].ToString();
                            strPassword = readerCmd["password"].ToString();
                        }
                        if (readerCmd != null)
                        {
                            readerCmd.Close();
                            readerCmd = null;
                        }

                        //Delete all entries with size 0
                        MySqlCommand deleteZeroCmd = new MySqlCommand("DELETE from s3files where filesize=0", connectionMailDB);
                        // The select below skips filesize 0 anyway, so this delete removes such
                        // rows outright instead of leaving them in the table.
                        deleteZeroCmd.ExecuteNonQuery();

                        // Check for any files that need to be added
                        string strQuery = "SELECT * FROM s3files where processed <5 and filesize!=0";
                        // Rows with processed at 5 or more are no longer selected. A row at 4 that
                        // fails again is raised to 5 and then stays in the table without further
                        // tries.
                        readerCmd=new MySqlCommand(strQuery,connectionMailDB).ExecuteReader();
                        // Ids are collected as comma-separated text and applied only after the
                        // reader closes, because connectionMailDB cannot run other commands while
                        // it reads. For example, ids 12 and 15 build "12,15," and TrimEnd turns
                        // that into "12,15".
                        string strEntriesToRemove = "";
                        string strEntriesToRetry = "";
                        string strMyFolderEntriesToRemove = "";
                        string strMyFolderEntriesToRetry = "";
                        while (readerCmd.Read())
                        {                           
                            KHelper.fnCaptureInfoToLogs("DorriRia - S3Processor - Processing file: " + readerCmd["key"].ToString());
                            // Uses the writer and main connections because connectionMailDB is busy
                            // with this reader.
                            bool bRegistered = false;
                            try
                            {
                                bRegistered = fnRegisterFile(readerCmd["key"].ToString(), strLoginID, strPassword, readerCmd["eventtime"].ToString(), connectionMailDBWriter, connectionMainDB);
                            }
                            catch (Exception ex)
                            {
                                // A row that throws, such as one whose event time is no date, counts as a failed try.
                                KHelper.fnCaptureExceptionToLogs("DorriRia - S3Processor", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                            }
                            // Stats are recorded only for registered files. Their result is
                            // ignored here, so a stats failure does not send the file back for
                            // another import.
                            if (bRegistered == true)
                            {
                                strEntriesToRemove = strEntriesToRemove + readerCmd["id"].ToString() + ",";

                                // Check if I can record stats from the key path and update database, once per imported file
                                fnRecordStats(readerCmd["key"].ToString());
                            }
                            else
                            {
                                strEntriesToRetry = strEntriesToRetry + readerCmd["id"].ToString() + ",";
                            }
                        }

                        strEntriesToRemove=strEntriesToRemove.TrimEnd(',');

                        // The reader must be closed before the next ExecuteReader on
                        // connectionMailDB.
                        if (readerCmd != null)
                        {
                            readerCmd.Close();
                            readerCmd = null;
                        }

                        // My-folder rows are only counted, not imported. A row is removed when
                        // fnRecordStats returns true and retried otherwise, under the same limit
                        // of 5 tries.
                        strQuery = "SELECT * FROM s3myfolderfiles where processed<5 and filesize!=0";
                        readerCmd = new MySqlCommand(strQuery, connectionMailDB).ExecuteReader();
                        while (readerCmd.Read())
                        {
                            KHelper.fnCaptureInfoToLogs("DorriRia - S3Processor - Processing MyFolder file: " + readerCmd["key"].ToString());
                            if (fnRecordStats(readerCmd["key"].ToString()) == true)
                            {
                                strMyFolderEntriesToRemove = strMyFolderEntriesToRemove + readerCmd["id"].ToString() + ",";
                            }
                            else
                            {
                                strMyFolderEntriesToRetry = strMyFolderEntriesToRetry + readerCmd["id"].ToString() + ",";
                            }
                        }

                        strMyFolderEntriesToRemove = strMyFolderEntriesToRemove.TrimEnd(',');

                        if (readerCmd != null)
                        {
                            readerCmd.Close();
                            readerCmd = null;
                        }

                        // These deletes and updates run on connectionMailDB, which is free again
                        // now that both readers are closed.
                        if (string.IsNullOrEmpty(strEntriesToRemove) == false)
                        {
                            //Delete them from Quatefenmails.s3files
                            MySqlCommand deleteCmd = new MySqlCommand("DELETE FROM s3files where id in (" + strEntriesToRemove + ");", connectionMailDB);
                            deleteCmd.ExecuteNonQuery();
                        }

                        if (string.IsNullOrEmpty(strEntriesToRetry) == false)
                        {
                            // The trailing comma has to go before the list is placed inside IN
                            // (...).
                            strEntriesToRetry = strEntriesToRetry.TrimEnd(',');
                            //Increment processing count
                            MySqlCommand updateCmd = new MySqlCommand("update quatefenmails.s3files set processed=processed+1 where id in (" + strEntriesToRetry + ");", connectionMailDB);
                            updateCmd.ExecuteNonQuery();
                        }

                        if (string.IsNullOrEmpty(strMyFolderEntriesToRemove) == false)
                        {
                            //Delete them from Quatefenmails.s3myfolderfiles
                            MySqlCommand deleteCmd = new MySqlCommand("DELETE FROM s3myfolderfiles where id in (" + strMyFolderEntriesToRemove + ");", connectionMailDB);
                            deleteCmd.ExecuteNonQuery();
                        }

                        if (string.IsNullOrEmpty(strMyFolderEntriesToRetry) == false)
                        {
                            strMyFolderEntriesToRetry = strMyFolderEntriesToRetry.TrimEnd(',');
                            //Increment processing count
                            MySqlCommand updateCmd = new MySqlCommand("update quatefenmails.s3myfolderfiles set processed=processed+1 where id in (" + strMyFolderEntriesToRetry + ");", connectionMailDB);
                            updateCmd.ExecuteNonQuery();
                        }


                        //Get and process S3 domains
                        readerCmd = new MySqlCommand("SELECT * FROM domain_uploads WHERE status=0", connectionMailDB).ExecuteReader();
                        // Only status 0 rows are read, so a row set to 1 after a failed upload is
                        // not tried again by this loop.
                        while (readerCmd.Read())
                        {
                            // The call runs while the reader is open. It catches its own
                            // exceptions and returns false, so one bad entry marks that row and
                            // the pass goes on.
                            if(fnUploadDomainEntry(readerCmd["domain"].ToString(), readerCmd["email"].ToString(), readerCmd["gwaentry"].ToString(), readerCmd["hybrid_point_url"].ToString()) == true)
                            {
                                //Dispatch was a success
                                MySqlCommand cmdDelete = new MySqlCommand("DELETE FROM domain_uploads where domain_uploads_id=@domain_uploads_id;", connectionMailDBWriter);
                                // Writes go through connectionMailDBWriter because
                                // connectionMailDB still holds this reader.
                                cmdDelete.Parameters.AddWithValue("@domain_uploads_id", readerCmd["domain_uploads_id"].ToString());
                                cmdDelete.ExecuteNonQuery();
                            }
                            else
                            {
                                //Dispatch failed.. so mark it as status=1
                                MySqlCommand cmdUpdate = new MySqlCommand("UPDATE domain_uploads set status=1 where domain_uploads_id=@domain_uploads_id;", connectionMailDBWriter);
                                cmdUpdate.Parameters.AddWithValue("@domain_uploads_id", readerCmd["domain_uploads_id"].ToString());
                                cmdUpdate.ExecuteNonQuery();
                            }
                        }

                        if (readerCmd != null)
                        {
                            readerCmd.Close();
                            readerCmd = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any ids collected before the exception are dropped, so those rows come
                        // back next pass with their processed count unchanged. The reader is
                        // closed here because later commands on connectionMailDB would fail while
                        // it stays open.
                        KHelper.fnCaptureExceptionToLogs("DorriRia - S3Processor", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                        if (readerCmd != null)
                        {
                            readerCmd.Close();
                            readerCmd = null;
                        }
                    }

                    myEvent.WaitOne(500);
                }
            }
            catch(Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia - S3Processor", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            finally
            {
                if(readerCmd!=null)
                {
                    readerCmd.Close();
                    readerCmd = null;
                }
                if(connectionMailDB!=null)
                {
                    connectionMailDB.Close();
                    connectionMailDB = null;
                }
                if(connectionMailDBWriter != null)
                {
                    connectionMailDBWriter.Close();
                    connectionMailDBWriter = null;
                }
                if(connectionMainDB!=null)
                {
                    connectionMainDB.Close();
                    connectionMainDB = null;
                }
            }
        }

        /// <summary>
        /// Adds one key's activity to identity_stats and domain_stats on a connection of its own.
        /// It counts an email when the second path segment is "emails" in any case, and a file
        /// otherwise. It returns true whenever no exception occurs, including keys that are too
        /// short or lack '@' and so record nothing. It returns false only when the connection or a
        /// query fails.
        /// </summary>
        private bool fnRecordStats(string strKey)
        {
            bool bSuccess = false;
            MySqlConnection connection = null;
            try
            {
                connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
                connection.Open();

                // URL Decode the key value
                strKey = strKey.Replace("%40", "@");
                strKey = strKey.Replace("%27", "'");
                strKey = strKey.Replace("%2E", ".");
                strKey = strKey.Replace("%2D", "-");


                if (strKey.StartsWith("/"))
                {
                    strKey = strKey.TrimStart('/');    
                }
                // A key of "/a@b/emails/x" splits into "a@b", "emails" and "x", which counts one
                // email for identity a@b and for domain b. A key with two or fewer segments
                // records nothing.
                string[] strParts = strKey.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (strParts.Length > 2)
                {
                    string strEmail = strParts[0];
                    if (strEmail.Contains("@"))
                    {
                        // Contains('@') guarantees that index 1 exists; with two '@' signs, only
                        // the text between them is taken.
                        string strDomainName = strEmail.Split('@')[1];
                        int iEmailCount = 0;
                        int iFileCount = 0;

                        if (strParts[1].Equals("emails", StringComparison.OrdinalIgnoreCase))
                        {
                            // Email was sent
                            iEmailCount = 1;

                        }
                        else
                        {
                            //File was sent
                            iFileCount = 1;
                        }

                        // All files transferred go into myfolder/emails folder. We just maintain sent email stats for this identity
                        // 1. Get keys_id from keysdata

                        long lUserKeyID = -1;
                        // - Add identity stats
                        MySqlCommand cmd = new MySqlCommand("SELECT * FROM keysdata where email=@email", connection);
                        // The address is lowercased and trimmed to match keysdata.email. No match
                        // leaves lUserKeyID at -1, which skips the identity stats but still runs
                        // the domain stats.
                        cmd.Parameters.AddWithValue("@email", strEmail.ToLower().Trim());
                        MySqlDataReader readerCmd = cmd.ExecuteReader();
                        if (readerCmd.Read())
                        {
                            lUserKeyID = Convert.ToInt64(readerCmd["keys_id"].ToString());
                        }
                        if (readerCmd != null)
                        {
                            readerCmd.Close();
                            readerCmd = null;
                        }

                        if (lUserKeyID != -1)
                        {
                            // Check if an entry for this ID exists
                            bool bStatExists = false;
                            MySqlCommand cmdStat = new MySqlCommand("SELECT * from identity_stats WHERE keys_id=@keys_id", connection);
                            cmdStat.Parameters.AddWithValue("@keys_id", lUserKeyID);
                            readerCmd = cmdStat.ExecuteReader();
                            if (readerCmd.Read())
                            {
                                bStatExists = true;
                            }
                            if (readerCmd != null)
                            {
                                readerCmd.Close();
                                readerCmd = null;
                            }

                            // The first key for an identity creates the row with this key's 1 and
                            // 0 (or 0 and 1), and later keys add the same increments to it.
                            if (bStatExists == false)
                            {
                                //Create the entry
                                MySqlCommand cmdUpdate = new MySqlCommand("INSERT INTO `identity_stats`(`keys_id`,`email_count`,`file_count`)VALUES(@keys_id,@email_count,@file_count);", connection);
                                cmdUpdate.Parameters.AddWithValue("@keys_id", lUserKeyID);
                                cmdUpdate.Parameters.AddWithValue("@email_count", iEmailCount);
                                cmdUpdate.Parameters.AddWithValue("@file_count", iFileCount);
                                cmdUpdate.ExecuteNonQuery();
                            }
                            else
                            {
                                //Update the entry
                                MySqlCommand cmdUpdate = new MySqlCommand("UPDATE `identity_stats` SET `email_count` = `email_count`+@email_count,`file_count` = `file_count`+@file_count WHERE `keys_id` = @keys_id;", connection);
                                cmdUpdate.Parameters.AddWithValue("@keys_id", lUserKeyID);
                                cmdUpdate.Parameters.AddWithValue("@email_count", iEmailCount);
                                cmdUpdate.Parameters.AddWithValue("@file_count", iFileCount);
                                cmdUpdate.ExecuteNonQuery();
                            }
                        }


                        // - Add domain stats
                        // 1. Get domain id from domains table
                        long lDomainId = -1;
                        // user_master_id is written only when the domain_stats row is first
                        // created; the update path leaves it as it is.
                        long lUserMasterId = -1;
                        cmd = new MySqlCommand("SELECT * FROM domains where domain=@domain", connection);
                        cmd.Parameters.AddWithValue("@domain", strDomainName.ToLower().Trim());
                        readerCmd = cmd.ExecuteReader();
                        if (readerCmd.Read())
                        {
                            lDomainId = Convert.ToInt64(readerCmd["domain_id"].ToString());
                            lUserMasterId = Convert.ToInt64(readerCmd["user_master_id"].ToString());
                        }
                        if (readerCmd != null)
                        {
                            readerCmd.Close();
                            readerCmd = null;
                        }

                        if (lDomainId != -1)
                        {
                            // Check if an entry for this ID exists
                            bool bStatExists = false;
                            MySqlCommand cmdStat = new MySqlCommand("SELECT * from domain_stats WHERE domain_id=@domain_id", connection);
                            cmdStat.Parameters.AddWithValue("@domain_id", lDomainId);
                            readerCmd = cmdStat.ExecuteReader();
                            if (readerCmd.Read())
                            {
                                bStatExists = true;
                            }
                            if (readerCmd != null)
                            {
                                readerCmd.Close();
                                readerCmd = null;
                            }

                            if (bStatExists == false)
                            {
                                //Create the entry
                                MySqlCommand cmdUpdate = new MySqlCommand("INSERT INTO `domain_stats`(`domain_id`,`user_master_id`,`email_count`,`file_count`)VALUES(@domain_id,@user_master_id,@email_count,@file_count);", connection);
                                cmdUpdate.Parameters.AddWithValue("@domain_id", lDomainId);
                                cmdUpdate.Parameters.AddWithValue("@user_master_id", lUserMasterId);
                                cmdUpdate.Parameters.AddWithValue("@email_count", iEmailCount);
                                cmdUpdate.Parameters.AddWithValue("@file_count", iFileCount);
                                cmdUpdate.ExecuteNonQuery();
                            }
                            else
                            {
                                //Update the entry
                                MySqlCommand cmdUpdate = new MySqlCommand("UPDATE `domain_stats` SET `email_count` = `email_count`+@email_count,`file_count` = `file_count`+@file_count WHERE `domain_id` = @domain_id;", connection);
                                cmdUpdate.Parameters.AddWithValue("@domain_id", lDomainId);
                                cmdUpdate.Parameters.AddWithValue("@email_count", iEmailCount);
                                cmdUpdate.Parameters.AddWithValue("@file_count", iFileCount);
                                cmdUpdate.ExecuteNonQuery();
                            }
                        }
                    }
                }
                // Reached whether or not any stats were written, so the caller retries only after
                // an exception.
                bSuccess = true;
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia - S3Processor", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            finally
            {
                if (connection != null)
                {
                    // Closed in finally, so each call releases its connection even when a query
                    // throws.
                    connection.Close();
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Sends one domain_uploads entry to the service at hybrid_point_url and returns whether
        /// the remote side reported success. A failed status check skips the upload and returns
        /// false. Any exception also returns false and is logged here instead of thrown.
        /// </summary>
        private static bool fnUploadDomainEntry(string domain, string strEmail, string gwaentry, string hybrid_point_url)
        {
            bool bSuccess = false;
            try
            {
                KHelper.fnCaptureInfoToLogs("DorriRia - S3Processor - Checking status for : " + hybrid_point_url);
                if (WebServiceCaller.fnCheckStatus(hybrid_point_url) == true)
                {
                    //Prepare the XML
                    KParameterXmlGenerator xmlDoc = new KParameterXmlGenerator();
                    // The payload is the Base64 form of the email, then "|", then the original
                    // gwaentry. The whole string is encrypted with KSecure.SymmIOS and added to
                    // the parameter XML as "entry".
                    gwaentry = KHelper.fnConvertToBase64(strEmail) + "|" + gwaentry;
                    string strEntry = KSecure.SymmIOS.Encrypt(gwaentry, KSecure.Constants.IOSEXCHANGE);
                    xmlDoc.fnAddParameter("entry", strEntry, true);

                    KHelper.fnCaptureInfoToLogs("DorriRia - S3Processor - Uploading entry to : " + hybrid_point_url);

                    // SecurityProtocol is a process-wide setting, so this assignment also applies
                    // to later HTTPS connections made anywhere in the service.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    string result = WebServiceCaller.fnExecuteCommand("", "UPLOAD_GWA_LOG", xmlDoc.fnGetXml("parameters", false), hybrid_point_url);

                    KHelper.fnCaptureInfoToLogs("DorriRia - S3Processor - Uploading done to : " + hybrid_point_url);

                    KCommEventArgs args = new KCommEventArgs();
                    KHelper.fnCaptureInfoToLogs(result);
                    // The raw result is logged in full before parsing, and the parsed m_bResult
                    // becomes the return value.
                    args.fnParseResult(result);
                    bSuccess = args.m_bResult;
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia - S3Processor", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
            return bSuccess;
        }

        /// <summary>
        /// Fetches and stores one S3 object through writeGWAEntryFromS3. It first tries the key as
        /// given and, if that fails, the key with ".revoked" appended, using the same temp file and
        /// the passed connections for both tries. Exceptions, including a strCreated that
        /// Convert.ToDateTime cannot parse, are rethrown to the caller.
        /// </summary>
        private static bool fnRegisterFile(string strKey, string strLoginID, string strPassword, string strCreated, MySqlConnection connectionMailDB, MySqlConnection connectionMain)
        {
            bool bSuccess = false;
            try
            {
                string strTempEmailPath = ConfigReader.ConfigReader.fnReadWebConfigData("temporaryWorkFolder", "");
                string strEmailDataFolderRoot = ConfigReader.ConfigReader.fnReadWebConfigData("emaildatapath", "");
                string strTemporaryPath = Path.Combine(strTempEmailPath, "s3temp");
                // Both folders come from configuration and are created when missing, so a fresh
                // setup does not fail on the first file.
                if (Directory.Exists(strTemporaryPath) == false)
                {
                    Directory.CreateDirectory(strTemporaryPath);
                }
                if (Directory.Exists(strEmailDataFolderRoot) == false)
                {
                    Directory.CreateDirectory(strEmailDataFolderRoot);
                }

                // One fixed temp file is reused for every key, so any copy left by an earlier call
                // is deleted first.
                string strTempEmailFile = Path.Combine(strTemporaryPath, "temp.galvolin");
                if (File.Exists(strTempEmailFile))
                {
                    File.Delete(strTempEmailFile);
                }

                // Uses the same four escapes as fnRecordStats, so both methods see the same key
                // text.
                strKey = strKey.Replace("%40", "@");
                strKey = strKey.Replace("%27", "'");
                strKey = strKey.Replace("%2E", ".");
                strKey = strKey.Replace("%2D", "-");

                //Get the email itself
                MailboxManager.MailboxManager objMailBoxManager = new MailboxManager.MailboxManager();
                bSuccess = objMailBoxManager.writeGWAEntryFromS3(strKey, strLoginID, strPassword, "quatefeneu", "EUWest1", strTempEmailFile, Convert.ToDateTime(strCreated), strEmailDataFolderRoot, connectionMailDB, connectionMain);
                if (bSuccess == false)
                {
                    // Check if in revoked state
                    strKey = strKey + ".revoked";
                    // Only when the ".revoked" try also fails is strError logged. The resulting
                    // false makes the caller raise the row's processed count.
                    KHelper.fnCaptureInfoToLogs("DorriRia - S3Processor - Checking for revoked email in case it exists in revoked state: " + strKey);
                    bSuccess = objMailBoxManager.writeGWAEntryFromS3(strKey, strLoginID, strPassword, "quatefeneu", "EUWest1", strTempEmailFile, Convert.ToDateTime(strCreated), strEmailDataFolderRoot, connectionMailDB, connectionMain);
                    if (bSuccess == false)
                    {
                        KHelper.fnCaptureExceptionToLogs("DorriRia - S3Processor", "Application", MethodBase.GetCurrentMethod().ToString(), null, objMailBoxManager.strError);
                    }
                }

            }
            catch (Exception ex)
            {
                throw;
            }

            return bSuccess;
        }
    }
}
