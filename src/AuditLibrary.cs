/*
 * Writes one row of audit_log per call, binding each of the fourteen arguments to its column in a
 * single INSERT. Nothing is checked or converted first, so created is sent as the caller's string
 * and the database must accept its format.
 */
using MySql.Data.MySqlClient;

namespace AuditLibrary
{
    public static class AuditLog
    {
        /// <summary>
        /// Records one audit entry as a row of quatefen.audit_log; strCreated is
        /// "yyyy-MM-dd HH:mm:ss" (UTC). Throws when it cannot be written.
        /// </summary>
        public static void fnMakeLogEntry(string strEmail, string strIdentity, string strAction, string strApplication, string strIPAddress, string strUserAgent, string strDetails, string strFileName, string strFileID, string strTargetEmail, string strCreated, bool bIsAdmin, long lRefID, string strAdditionalData)
        {
            // A new connection is opened for each entry and disposed when the using block ends, so
            // nothing is held between calls. Its connection string is the quatefendb entry of the
            // config file.
            using (MySqlConnection connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb")))
            {
                connection.Open();
                // Values are bound as parameters rather than spliced into the SQL, so quotes or
                // other characters in fields such as details or user_agent reach the row as
                // written.
                MySqlCommand cmd = new MySqlCommand("INSERT INTO audit_log (email, identity, action, application, ip_address, user_agent, details, file_name, file_id, target_email, created, is_admin, ref_id, additional_data) "
                    + "VALUES (@email, @identity, @action, @application, @ip_address, @user_agent, @details, @file_name, @file_id, @target_email, @created, @is_admin, @ref_id, @additional_data)", connection);
                cmd.Parameters.AddWithValue("@email", strEmail);
                cmd.Parameters.AddWithValue("@identity", strIdentity);
                cmd.Parameters.AddWithValue("@action", strAction);
                cmd.Parameters.AddWithValue("@application", strApplication);
                cmd.Parameters.AddWithValue("@ip_address", strIPAddress);
                cmd.Parameters.AddWithValue("@user_agent", strUserAgent);
                cmd.Parameters.AddWithValue("@details", strDetails);
                cmd.Parameters.AddWithValue("@file_name", strFileName);
                cmd.Parameters.AddWithValue("@file_id", strFileID);
                cmd.Parameters.AddWithValue("@target_email", strTargetEmail);
                cmd.Parameters.AddWithValue("@created", strCreated);
                cmd.Parameters.AddWithValue("@is_admin", bIsAdmin);
                cmd.Parameters.AddWithValue("@ref_id", lRefID);
                cmd.Parameters.AddWithValue("@additional_data", strAdditionalData);
                cmd.ExecuteNonQuery();
            }
        }
    }
}
