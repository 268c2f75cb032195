/*
 * Runs a background loop that, once a day in the minute after midnight UTC, checks license expiry
 * in a MySQL database and sends notices. Each run opens one shared connection and passes it first
 * to the corporate-license pass and then to the individual-account pass. The corporate pass first
 * realigns key validity windows. It then moves keys off expired licenses, deactivates those
 * licenses and their keys, emails expiry notices, and emails reminders for licenses nearing
 * expiry. After that connection is closed, trial licenses are removed on a separate connection of
 * their own.
 */
using KHelperFunctions;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Timers;

namespace DorriRia
{
    /// <summary>
    /// Holds no state of its own apart from the owning service. Each pass opens, reads and closes
    /// its own data readers on the connection it is given.
    /// </summary>
    public class LicenseMonitoring
    {
        /// <summary>
        /// Must be set before fnExecuteLicenseMonitoring is called. The loop reads BServiceStarted
        /// from it on every pass, and a null value would throw inside the try, which ends the loop.
        /// </summary>
        public DorriRia.GALVOLINService parent { get; set; }

        /// <summary>
        /// Blocks the calling thread until the service reports it has stopped, so it is meant to
        /// run on its own thread. Any exception from any step ends the whole loop, not just the
        /// current run; it is logged and the method returns.
        /// </summary>
        public void fnExecuteLicenseMonitoring()
        {
            // Nothing ever signals this event, so WaitOne(1000) always times out. It acts as a
            // one-second pause between clock checks.
            AutoResetEvent waitHandler = new AutoResetEvent(false);
            MySqlConnection connection = null;
            try
            {
                // The stop flag is only re-read between passes. A run that is already in progress
                // finishes all of its steps before a stop takes effect.
                while (this.parent.BServiceStarted)
                {
                    DateTime now = DateTime.UtcNow;
                    // Both the hour and the minute are taken from UTC. The test is true for any
                    // second from 00:01:00 to 00:01:59, so whether a run starts depends only on a
                    // one-second check landing inside that minute.
                    if (now.Hour == 0 && now.Minute == 1)
                    {
                        KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - STARTED", false, "");
                        // A new connection is opened on each run. Both monitoring passes below
                        // share it, which is why every reader they open must be closed before the
                        // next command is run.
                        connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
                        connection.Open();
                        // The corporate pass must run before the individual pass. The corporate
                        // pass begins with self-healing, which also touches keys with key_type 1.
                        this.fnPerformLicenseMonitoring(connection);
                        this.fnPerformLicenseMonitoringForIndividualAccounts(connection);
                        // The shared connection is closed here, before the trial step, because
                        // fnPerformTrialLicenseExpiry opens a second connection of its own.
                        // Nulling the variable stops the finally block from closing it a second
                        // time.
                        if (connection != null)
                        {
                            connection.Close();
                            connection = null;
                        }
                        fnPerformTrialLicenseExpiry();
                        KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - ENDED", false, "");
                    }
                    // Limits the loop to about one clock check per second while it is idle.
                    waitHandler.WaitOne(1000);
                }
            }
            catch (Exception ex)
            {
                // Reached both when a step throws and when parent is null. After this the loop
                // does not restart.
                KHelper.fnCaptureExceptionToLogs("DorriRia - License Monitoring", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                // Closes the shared connection only if a step threw between opening it and the
                // normal close above.
                if (connection != null)
                {
                    connection.Close();
                    connection = null;
                }
            }
        }
        /// <summary>
        /// Runs on the caller's open connection and keeps one reader variable that is reused by
        /// every query. That reader must be closed before the next command is issued, since a
        /// MySqlConnection allows only one open data reader at a time. Expired licenses are handled
        /// first, then licenses nearing expiry. Because of the reminder_sent filters, a license
        /// gets its reminder on one run and can only be expired on a later run.
        /// </summary>
        private void fnPerformLicenseMonitoring(MySqlConnection connection)
        {
            KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - Start of function:" + MethodBase.GetCurrentMethod(), false, "");
            MySqlDataReader dr = null;

            try
            {
                //First perform self-healing function
                fnPerformSelfHealing(connection);

                //Expiry test for corporate licenses
                List<CorpLicenseDetails> lstExpiredCorpLicenses = new List<CorpLicenseDetails>();
                // Selects active licenses whose start_date plus days has already passed, but only
                // if reminder_sent is 1. A license that never had its reminder flag set is never
                // picked up here, however long ago it expired.
                dr = new MySqlCommand("select corp_license.license_id,corp_license.user_master_id,corp_license.license_type,corp_license.users, corp_license.start_date, corp_license.days, date_add(corp_license.start_date, interval corp_license.days day) as expirydate, status from corp_license WHERE date_add(corp_license.start_date, interval corp_license.days day) < now() AND corp_license.reminder_sent=1 AND corp_license.status=0 order by corp_license.start_date,corp_license.days ASC", connection).ExecuteReader();
                while (dr.Read())
                {
                    // Start and expiry dates are kept as display strings in dd-MMM-yyyy form,
                    // because they are only used in the email text. If any column is NULL, its
                    // ToString() gives an empty string, the numeric Convert throws, and the rest
                    // of this method is skipped.
                    CorpLicenseDetails cl = new CorpLicenseDetails
                    {
                        license_id = Convert.ToInt64(dr["license_id"].ToString()),
                        user_master_id = Convert.ToInt64(dr["user_master_id"].ToString()),
                        license_type = Convert.ToInt32(dr["license_type"].ToString()),
                        users = Convert.ToInt32(dr["users"].ToString()),
                        start_date = Convert.ToDateTime(dr["start_date"]).ToString("dd-MMM-yyyy"),
                        days = Convert.ToInt32(dr["days"].ToString()),
                        expirydate = Convert.ToDateTime(dr["expirydate"]).ToString("dd-MMM-yyyy"),
                        status = Convert.ToInt32(dr["status"].ToString()) //0-active, 1-inactive
                    };
                    lstExpiredCorpLicenses.Add(cl);
                }
                // All expired rows are buffered into the list and the reader is closed before any
                // further command runs on the same connection.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                //Based on the expired company licenses, transfer the license and keys
                foreach (CorpLicenseDetails cLicense in lstExpiredCorpLicenses)
                {
                    int users = 0;
                    long owner_user_master_id = cLicense.user_master_id;
                    long new_license_id = -1;

                    // Looks for another active license of the same customer that has already
                    // started. Only the first row returned is used, and the query has no ORDER BY,
                    // so if there are several candidates, which one is chosen is not fixed.
                    MySqlCommand cmdNewLicense = new MySqlCommand("SELECT * FROM corp_license WHERE status=0 AND start_date<=@start_date AND license_id!=@license_id AND user_master_id=@user_master_id", connection);
                    cmdNewLicense.Parameters.Add("@start_date", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmdNewLicense.Parameters.Add("@license_id", MySqlDbType.Int64).Value = cLicense.license_id;
                    cmdNewLicense.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = cLicense.user_master_id;
                    dr = cmdNewLicense.ExecuteReader();
                    // If there is no replacement, users stays 0 and new_license_id stays -1, so no
                    // keys are moved for this license.
                    if (dr.Read())
                    {
                        users = Convert.ToInt32(dr["users"].ToString());
                        new_license_id = Convert.ToInt64(dr["license_id"].ToString());
                    }

                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }

                    // The seat count of the replacement license sets the maximum number of keys
                    // moved. For example, a replacement with 5 users moves at most 5 keys from the
                    // expired license, even if it holds 8.
                    if (users > 0)
                    {
                        for (int i = 0; i < users; i++)
                        {
                            long old_license_keys_id = -1;
                            // Each pass re-reads the expired license's keys and takes only the
                            // first row. This works because the update below moves that key to the
                            // new license, so the next pass sees a different first key.
                            MySqlCommand cmdLicenseKeys = new MySqlCommand("select * from license_keys WHERE license_id=@license_id", connection);
                            cmdLicenseKeys.Parameters.Add("@license_id", MySqlDbType.Int64).Value = cLicense.license_id;
                            dr = cmdLicenseKeys.ExecuteReader();
                            if (dr.Read())
                            {
                                old_license_keys_id = Convert.ToInt64(dr["license_keys_id"].ToString());
                            }
                            else
                            {
                                if (dr != null)
                                {
                                    dr.Close();
                                    dr = null;
                                }
                                // Stops early once the expired license has no keys left. This
                                // covers the case where the replacement has more seats than there
                                // are keys to move.
                                break;
                            }

                            if (dr != null)
                            {
                                dr.Close();
                                dr = null;
                            }

                            if (old_license_keys_id != -1)
                            {
                                // Moves the key by re-pointing its license_keys row. This must
                                // happen before the deactivation loop below, which finds keys
                                // through license_keys by the old license_id, so moved keys are
                                // not made Inactive.
                                MySqlCommand cmdTransfer = new MySqlCommand("UPDATE license_keys SET license_id=@license_id WHERE license_keys_id=@license_keys_id", connection);
                                cmdTransfer.Parameters.Add("@license_id", MySqlDbType.Int64).Value = new_license_id;
                                cmdTransfer.Parameters.Add("@license_keys_id", MySqlDbType.Int64).Value = old_license_keys_id;
                                cmdTransfer.ExecuteNonQuery();
                            }
                        }
                    }
                }

                //Make Inactive
                foreach (CorpLicenseDetails expiredLicense in lstExpiredCorpLicenses)
                {
                    //Make Corp License Inactive
                    MySqlCommand cmdLicense = new MySqlCommand("update corp_license set status=1,modified=@modified WHERE license_id=@license_id", connection);
                    // Sets the expired license to status 1, which is also the filter value that
                    // keeps it out of the queries in later runs.
                    cmdLicense.Parameters.Add("@license_id", MySqlDbType.Int64).Value = expiredLicense.license_id;
                    cmdLicense.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmdLicense.ExecuteNonQuery();

                    //Take all the keys and deactivate/expire
                    MySqlCommand cmdKeys = new MySqlCommand("update keysdata set status=@status,modified=@modified WHERE keys_id in (select keys_id from license_keys WHERE license_id=@license_id);", connection);
                    // Sets every key still linked to the expired license to Inactive. Keys
                    // transferred above are no longer linked to it, so they are left alone.
                    cmdKeys.Parameters.Add("@license_id", MySqlDbType.Int64).Value = expiredLicense.license_id;
                    cmdKeys.Parameters.Add("@status", MySqlDbType.VarChar).Value = "Inactive";
                    cmdKeys.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                    cmdKeys.ExecuteNonQuery();

                    KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - Sending expiry notice for license id: " + expiredLicense.license_id, false, "");
                    //send email to the administrator of the company as well as the reseller as information
                    string company_name = "";
                    long owner_id = 0;
                    string customer_email = "";
                    string reseller_email = "";
                    string reseller_company_name = "";
                    long reseller_owner_id = 0;
                    string distributor_email = "";

                    // Looks up the customer's record. Its owner_id links to the reseller, whose
                    // own owner_id links to the distributor, forming a chain of up to three
                    // user_master rows.
                    MySqlCommand cmdCustomer = new MySqlCommand("SELECT email1,owner_id,company_name FROM user_master where user_master_id=@user_master_id", connection);
                    cmdCustomer.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = expiredLicense.user_master_id;
                    dr = cmdCustomer.ExecuteReader();

                    if (dr.Read())
                    {
                        customer_email = dr["email1"].ToString();
                        owner_id = Convert.ToInt64(dr["owner_id"].ToString());
                        // A NULL column comes back as DBNull rather than null, so this test always
                        // passes. DBNull.ToString() then yields an empty string.
                        if (dr["company_name"] != null)
                        {
                            company_name = dr["company_name"].ToString();
                        }
                    }

                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                    // An owner_id of 0, or a customer row that is missing, stops the chain here.
                    // In that case no reseller or distributor mail is sent.
                    if (owner_id > 0)
                    {
                        MySqlCommand cmdReseller = new MySqlCommand("SELECT email1,owner_id,company_name FROM user_master where user_master_id=@user_master_id", connection);
                        cmdReseller.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = owner_id;
                        dr = cmdReseller.ExecuteReader();
                        if (dr.Read())
                        {
                            reseller_email = dr["email1"].ToString();
                            reseller_owner_id = Convert.ToInt64(dr["owner_id"].ToString());
                            if (dr["company_name"] != null)
                            {
                                reseller_company_name = dr["company_name"].ToString();
                            }
                        }

                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }
                    }

                    // The distributor is looked up only when the reseller itself has a positive
                    // owner_id.
                    if (reseller_owner_id > 0)
                    {
                        MySqlCommand cmdDistributor = new MySqlCommand("SELECT email1 FROM user_master where user_master_id=@user_master_id", connection);
                        cmdDistributor.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = reseller_owner_id;
                        dr = cmdDistributor.ExecuteReader();
                        if (dr.Read())
                        {
                            distributor_email = dr["email1"].ToString();
                        }

                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }
                    }

                    // The header is shared by every recipient. Each recipient's copy then adds its
                    // own reseller line and the license detail block.
                    string message = "The following licenses are <b>EXPIRED</b> on <b>" + expiredLicense.expirydate + "</b>";
                    message += "<br/>";
                    message += "<br/>";
                    message += "<hr/>";
                    message += "Customer Name: <b>" + company_name + "</b><br/>";
                    string license_detail = "License Start Date: <b>" + expiredLicense.start_date + "</b><br/>";
                    license_detail += "License Count: <b>" + expiredLicense.users + "</b><br/>";
                    license_detail += "License Expiry: <b>" + expiredLicense.expirydate + "</b><br/>";
                    // Only types 0 to 3 add a type line. Any other value leaves the line out of
                    // the mail.
                    switch (expiredLicense.license_type)
                    {
                        case 0:
                            license_detail += "License Type: <b>Free Trial</b><br/>";
                            break;
                        case 1:
                            license_detail += "License Type: <b>Proof of Concept</b><br/>";
                            break;
                        case 2:
                            license_detail += "License Type: <b>Pilot</b><br/>";
                            break;
                        case 3:
                            license_detail += "License Type: <b>Subscription</b><br/>";
                            break;
                    }
                    license_detail += "<hr/>";
                    license_detail += "<br/>";
                    license_detail += "<br/>";
                    // This warning appears only in the expiry notice. The reminder body further
                    // down uses a milder sentence instead.
                    license_detail += "<b>THE USERS WHO HAVE BEEN ASSIGNED THIS LICENSE WILL NOT BE ABLE TO USE QUATEFEN ANYMORE. THEIR IDENTITIES HAVE BEEN MADE INACTIVE. IN CASE YOU HAVE NEW LICENSES PRE-ASSIGNED, THE USERS WILL BE AUTOMATICALLY ASSIGNED THE NEW LICENSES.</b>";

                    // The distributor's copy includes the reseller's company name, while the
                    // reseller's copy below leaves it out.
                    if (!string.IsNullOrEmpty(distributor_email))
                    {
                        string message_full = message;
                        message_full += "Reseller: <b>" + reseller_company_name + "</b><br/>";
                        message_full += license_detail;
                        KMailManager.sendMail_license_expiry_notice(distributor_email, "License Expiry Notice", message_full);
                    }

                    // The reseller's mail is sent independently of the distributor's. Neither
                    // return value is checked for expiry notices, so a failed send changes nothing
                    // in the database.
                    if (!string.IsNullOrEmpty(reseller_email))
                    {
                        string message_full = message;
                        message_full += license_detail;
                        KMailManager.sendMail_license_expiry_notice(reseller_email, "License Expiry Notice", message_full);
                    }

                    string message1 = message;
                    message1 += "Reseller: <b>" + reseller_company_name + "</b><br/>";
                    message1 += license_detail;
                    // A copy goes to a fixed sales address for every expired license, even when no
                    // reseller or distributor was found.
                    KMailManager.sendMail_license_expiry_notice("sales@licensing.example", "License Expiry Notice", message1);
                }

                //Expiry reminder for corporate licenses
                List<CorpLicenseDetails> lstNearExpiryCorpLicenses = new List<CorpLicenseDetails>();
                // The reminder point is start_date plus days minus 8 percent, rounded. For
                // example, with days 365 the offset is round(365 - 29.2) = 336, so the reminder
                // goes out once 336 days have passed. Only licenses with reminder_sent 0 are
                // selected, so each license is reminded at most once.
                dr = new MySqlCommand("select corp_license.license_id,corp_license.user_master_id,corp_license.license_type,corp_license.users, corp_license.start_date, corp_license.days, date_add(corp_license.start_date, interval corp_license.days day) as expirydate,date_add(corp_license.start_date, interval round(corp_license.days-(corp_license.days*0.08)) day) AS reminderdate, status from corp_license WHERE date_add(corp_license.start_date, interval round(corp_license.days-(corp_license.days*0.08)) day) < now() AND corp_license.reminder_sent=0 AND corp_license.status=0 order by corp_license.start_date,corp_license.days ASC", connection).ExecuteReader();
                while (dr.Read())
                {
                    CorpLicenseDetails cl = new CorpLicenseDetails
                    {
                        license_id = Convert.ToInt64(dr["license_id"].ToString()),
                        user_master_id = Convert.ToInt64(dr["user_master_id"].ToString()),
                        license_type = Convert.ToInt32(dr["license_type"].ToString()),
                        users = Convert.ToInt32(dr["users"].ToString()),
                        start_date = Convert.ToDateTime(dr["start_date"]).ToString("dd-MMM-yyyy"),
                        days = Convert.ToInt32(dr["days"].ToString()),
                        expirydate = Convert.ToDateTime(dr["expirydate"]).ToString("dd-MMM-yyyy"),
                        reminderdate = Convert.ToDateTime(dr["reminderdate"]).ToString("dd-MMM-yyyy"),
                        status = Convert.ToInt32(dr["status"].ToString()) //0-active, 1-inactive
                    };
                    lstNearExpiryCorpLicenses.Add(cl);
                }
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                // Each license goes through the same recipient lookup chain and message layout as
                // in the expiry loop, but with reminder wording.
                foreach (CorpLicenseDetails nearExpiryLicense in lstNearExpiryCorpLicenses)
                {
                    //send email to the administrator of the company as well as the reseller as information
                    KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - Sending reminder for license id: " + nearExpiryLicense.license_id, false, "");
                    string company_name = "";
                    long owner_id = 0;
                    string customer_email = "";
                    string reseller_email = "";
                    string reseller_company_name = "";
                    long reseller_owner_id = 0;
                    string distributor_email = "";

                    MySqlCommand cmdCustomer = new MySqlCommand("SELECT email1,owner_id,company_name FROM user_master where user_master_id=@user_master_id", connection);
                    cmdCustomer.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nearExpiryLicense.user_master_id;
                    dr = cmdCustomer.ExecuteReader();
                    if (dr.Read())
                    {
                        customer_email = dr["email1"].ToString();
                        owner_id = Convert.ToInt64(dr["owner_id"].ToString());
                        if (dr["company_name"] != null)
                        {
                            company_name = dr["company_name"].ToString();
                        }
                    }

                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                    if (owner_id > 0)
                    {
                        MySqlCommand cmdReseller = new MySqlCommand("SELECT email1,owner_id,company_name FROM user_master where user_master_id=@user_master_id", connection);
                        cmdReseller.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = owner_id;
                        dr = cmdReseller.ExecuteReader();
                        if (dr.Read())
                        {
                            reseller_email = dr["email1"].ToString();
                            reseller_owner_id = Convert.ToInt64(dr["owner_id"].ToString());
                            if (dr["company_name"] != null)
                            {
                                reseller_company_name = dr["company_name"].ToString();
                            }
                        }

                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }
                    }

                    if (reseller_owner_id > 0)
                    {
                        MySqlCommand cmdDistributor = new MySqlCommand("SELECT email1 FROM user_master where user_master_id=@user_master_id", connection);
                        cmdDistributor.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = reseller_owner_id;
                        dr = cmdDistributor.ExecuteReader();
                        if (dr.Read())
                        {
                            distributor_email = dr["email1"].ToString();
                        }

                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }
                    }

                    string message = "The following licenses are due to expire on <b>" + nearExpiryLicense.expirydate + "</b>";
                    message += "<br/>";
                    message += "<br/>";
                    message += "<hr/>";
                    message += "Customer Name: <b>" + company_name + "</b><br/>";
                    string license_detail = "License Start Date: <b>" + nearExpiryLicense.start_date + "</b><br/>";
                    license_detail += "License Count: <b>" + nearExpiryLicense.users + "</b><br/>";
                    license_detail += "License Expiry: <b>" + nearExpiryLicense.expirydate + "</b><br/>";
                    switch (nearExpiryLicense.license_type)
                    {
                        case 0:
                            license_detail += "License Type: <b>Free Trial</b><br/>";
                            break;
                        case 1:
                            license_detail += "License Type: <b>Proof of Concept</b><br/>";
                            break;
                        case 2:
                            license_detail += "License Type: <b>Pilot</b><br/>";
                            break;
                        case 3:
                            license_detail += "License Type: <b>Subscription</b><br/>";
                            break;
                    }
                    license_detail += "<hr/>";
                    license_detail += "<br/>";
                    license_detail += "<br/>";
                    license_detail += "After the expiry date the licenses will become Inactive and the users who are assigned this license will not be able to use Quatefen";

                    // Starts out true, so a license with no reseller or distributor address is
                    // still marked as reminded.
                    bool msgStatus1 = true;

                    if (!string.IsNullOrEmpty(distributor_email))
                    {
                        string message_full = message;
                        message_full += "Reseller: <b>" + reseller_company_name + "</b><br/>";
                        message_full += license_detail;
                        // This result can be overwritten by the reseller send below, so only the
                        // last attempted send decides the flag.
                        msgStatus1 = KMailManager.sendMail_license_expiry_notice(distributor_email, "License Expiry Reminder", message_full);
                    }

                    if (!string.IsNullOrEmpty(reseller_email))
                    {
                        string message_full = message;
                        message_full += license_detail;
                        msgStatus1 = KMailManager.sendMail_license_expiry_notice(reseller_email, "License Expiry Reminder", message_full);
                    }
                    // Setting reminder_sent to 1 stops repeat reminders, and it also makes the
                    // license eligible for the expiry query on later runs. If the deciding send
                    // fails, the license is retried on the next run.
                    if (msgStatus1)
                    {
                        MySqlCommand cmdReminder = new MySqlCommand("UPDATE corp_license set reminder_sent=1, modified=@modified WHERE license_id=@license_id", connection);
                        cmdReminder.Parameters.Add("@license_id", MySqlDbType.Int64).Value = nearExpiryLicense.license_id;
                        cmdReminder.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                        cmdReminder.ExecuteNonQuery();
                    }

                    string message1 = message;
                    message1 += "Reseller: <b>" + reseller_company_name + "</b><br/>";
                    message1 += license_detail;
                    // The sales copy is sent after the flag update and whether or not the earlier
                    // sends succeeded. Its result is ignored.
                    KMailManager.sendMail_license_expiry_notice("sales@licensing.example", "License Expiry Reminder", message1);
                }
            }
            catch (Exception ex)
            {
                // Any exception abandons the remaining licenses in both loops for this run.
                // Updates already executed are not rolled back.
                KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }

            KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - End of function:" + MethodBase.GetCurrentMethod(), false, "");
        }


        /// <summary>
        /// Rewrites the validity window of every Active key that belongs to an active corporate
        /// license, so that the key's dates match the license's start and length. It also extends
        /// expired key_type 1 keys, and on the first day of the month it resets their monthly
        /// invite allowance.
        /// </summary>
        private void fnPerformSelfHealing(MySqlConnection connection)
        {
            KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - Start of function:" + MethodBase.GetCurrentMethod(), false, "");
            MySqlDataReader dr = null;

            try
            {
                List<Int64> lstLicenseId = new List<long>();
                List<DateTime> lstStartDate = new List<DateTime>();
                List<DateTime> lstEndDate = new List<DateTime>();

                // The license data is buffered into three parallel lists, indexed in step, so the
                // reader can be closed before the per-license commands run.
                dr = new MySqlCommand("select * from corp_license WHERE status=0", connection).ExecuteReader();
                while (dr.Read())
                {
                    long licenseId = Convert.ToInt64(dr["license_id"].ToString());

                    lstLicenseId.Add(licenseId);

                    // The start date is parsed from its string form by the helper, rather than
                    // read as a DateTime, unlike in fnPerformLicenseMonitoring.
                    DateTime startDate = KHelper.fnConvertToDateTimeAsDateTime(dr["start_date"].ToString());
                    int days = Convert.ToInt32(dr["days"].ToString());
                    DateTime endDate = startDate.AddDays(days);

                    lstStartDate.Add(startDate);
                    lstEndDate.Add(endDate);
                }

                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }


                // Index i refers to the same license in all three lists.
                for (int i = 0; i < lstLicenseId.Count; i++)
                {
                    long currentLicenseId = lstLicenseId[i];
                    DateTime startDate = lstStartDate[i];
                    DateTime endDate = lstEndDate[i];

                    // Pushes the end to the last second of its day. For example, a start at any
                    // time plus 30 days ends at 23:59:59 on the 30th day after it.
                    endDate = Convert.ToDateTime(endDate.ToString("yyyy-MM-dd") + " 23:59:59");

                    List<Int64> keysIdList = new List<long>();
                    MySqlCommand cmdLicenseKeys = new MySqlCommand("SELECT * FROM license_keys WHERE license_id=@license_id", connection);
                    cmdLicenseKeys.Parameters.Add("@license_id", MySqlDbType.Int64).Value = currentLicenseId;
                    dr = cmdLicenseKeys.ExecuteReader();
                    while (dr.Read())
                    {
                        keysIdList.Add(Convert.ToInt64(dr["keys_id"].ToString()));
                    }

                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }

                    if (keysIdList.Count > 0)
                    {
                        // The ids were parsed as longs, so the joined list holds only digits and
                        // commas. It is built into the IN clause because MySqlCommand has no
                        // parameter type for a list.
                        string strKeysList = string.Join(",", keysIdList);
                        if (!string.IsNullOrEmpty(strKeysList))
                        {
                            // Only keys marked Active are changed. Keys already made Inactive keep
                            // their old window.
                            MySqlCommand cmdValidity = new MySqlCommand("UPDATE keysdata SET validfrom=@validfrom, validto=@validto WHERE keys_id in (" + strKeysList + ") AND status='Active'", connection);
                            cmdValidity.Parameters.Add("@validfrom", MySqlDbType.DateTime).Value = startDate;
                            cmdValidity.Parameters.Add("@validto", MySqlDbType.DateTime).Value = endDate;
                            cmdValidity.ExecuteNonQuery();

                            KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - Updated license for:" + strKeysList + " from:" + startDate.ToString("dd-MM-yyyy") + " to:" + endDate.ToString("dd-MM-yyyy"), false, "");
                        }
                    }
                }

                // Free keys with key_type 1 whose validto has passed get one more year from the
                // current UTC time. Note that the comparison uses the database's now(), not UTC.
                MySqlCommand cmdFreeKeys = new MySqlCommand("UPDATE keysdata SET validto=@validto WHERE validto<now() and key_type=1", connection);
                cmdFreeKeys.Parameters.Add("@validto", MySqlDbType.DateTime).Value = DateTime.UtcNow.AddYears(1);
                cmdFreeKeys.ExecuteNonQuery();


                // Uses the local clock's day of the month, not UTC. Since runs start just after
                // midnight UTC, this reset happens on whichever local day that moment falls on.
                if (System.DateTime.Now.Day == 1)
                {
                    // Every key_type 1 key, expired or not, gets its monthly invite count set back
                    // to 10.
                    new MySqlCommand("UPDATE keysdata SET invite_count_left_this_month_for_free_account=10 where key_type=1", connection).ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }

            KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - End of function:" + MethodBase.GetCurrentMethod(), false, "");
        }

        /// <summary>
        /// Extends every key_type 1 key whose validto has passed to the end of the day 365 days
        /// from now in UTC, and stamps it as modified. The self-healing step has already extended
        /// keys matching the same filter earlier in the same run. The reader variable is never
        /// assigned here.
        /// </summary>
        private void fnPerformLicenseMonitoringForIndividualAccounts(MySqlConnection connection)
        {
            KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - Start of function:" + MethodBase.GetCurrentMethod(), false, "");
            MySqlDataReader dr = null;

            try
            {
                MySqlCommand cmdIndividual = new MySqlCommand("update keysdata set modified=@modified, validto=@validto WHERE validto < now() AND key_type = 1", connection);
                cmdIndividual.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
                cmdIndividual.Parameters.Add("@validto", MySqlDbType.DateTime).Value = Convert.ToDateTime(DateTime.UtcNow.AddDays(365).ToString("yyyy-MM-dd") + " 23:59:59");
                cmdIndividual.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }

            KHelper.fnCaptureInfoToLogs("DorriRia - License Monitoring - End of function:" + MethodBase.GetCurrentMethod(), false, "");
        }

        /// <summary>
        /// Deletes individual licenses for product id 16 that have run longer than their days
        /// allowance, and writes one audit entry per affected email. It opens and disposes its own
        /// connection, so it does not depend on the caller's.
        /// </summary>
        public void fnPerformTrialLicenseExpiry()
        {
            try
            {
                KHelper.fnCaptureInfoToLogs("Executing remove trial Licence Entry function", false, "");
                string quatefen_connectionstring = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                // With an empty connection string, nothing is read or deleted, and only a log line
                // is written.
                if (!string.IsNullOrEmpty(quatefen_connectionstring))
                {
                    using (MySqlConnection mysqlconn = new MySqlConnection(quatefen_connectionstring))
                    {
                        Dictionary<string, string> users = new Dictionary<string, string>();
                        mysqlconn.Open();
                        // datediff counts whole calendar days. For example, with days 14 a row is
                        // selected once 15 days have passed since start_date, but not at exactly
                        // 14.
                        using (MySqlCommand cmd = new MySqlCommand("select k.email, k.keys_id, a.start_date from quatefen.individual_license a inner join quatefen.keysdata k on k.keys_id = a.keys_id where a.product_id = 16 and datediff(NOW(), a.start_date) > a.days;", mysqlconn))
                        {
                            using (MySqlDataReader dr = cmd.ExecuteReader())
                            {
                                while (dr != null && dr.Read())
                                {
                                    try
                                    {
                                        string keyid = dr["keys_id"].ToString().Trim();
                                        string email = dr["email"].ToString().Trim();
                                        string startdate = dr["start_date"].ToString().Trim();
                                        // The map is keyed by email. A second expired row with the
                                        // same email throws here, is logged by the inner catch,
                                        // and is left out of the audit. Its license row is still
                                        // deleted by the next statement.
                                        users.Add(email, startdate);
                                        KHelper.fnCaptureInfoToLogs("Expiring trial for email Id: " + email + ", start date was: " + startdate, false, "");
                                    }
                                    catch (Exception ex)
                                    {
                                        KHelper.fnCaptureInfoToLogs("Exception occured while reading user details: " + ex.Message, false, "");
                                    }
                                }
                            }
                        }
                        // The delete repeats the select's filter instead of using the collected
                        // key ids. This must run only after the reader above is disposed, because
                        // both commands share the same connection.
                        using (MySqlCommand cmd2 = new MySqlCommand("delete FROM quatefen.individual_license where product_id=16 and datediff(NOW(), start_date)>days;", mysqlconn))
                        {
                            cmd2.ExecuteNonQuery();
                        }
                        foreach (KeyValuePair<string, string> user in users)
                        {
                            try
                            {
                                // The audit records the email both as the acting user and as the
                                // subject, along with the trial's original start date.
                                AuditLibrary.AuditLog.fnMakeLogEntry(user.Key, "", "Expire Trial license", "DorriRia", "", "", "Trial started on: " + user.Value, "", "", user.Key, System.DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"), false, -1L, "");
                            }
                            catch (Exception ex)
                            {
                                // A failed audit entry is logged and the loop continues with the
                                // remaining users. The deletions have already been made by then.
                                KHelper.fnCaptureInfoToLogs("Exception occured while making audit entry: " + ex.Message, false, "");
                            }
                        }
                        // Closing here is redundant with the using block, which also closes the
                        // connection when it is disposed.
                        mysqlconn.Close();
                    }
                }
                else
                {
                    KHelper.fnCaptureInfoToLogs("Error : No connection string specified.", false, "");
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia - License Monitoring", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "", "");
            }
        }
    }
}
