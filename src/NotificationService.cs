/*
 * Reads pending notifications from the notifications table over a connection that the caller
 * supplies and must have opened. It first flags every REQUEST-event row as notified, then selects
 * the unflagged rows of all other events. Each selected row is mapped onto a Notifications object,
 * and the reader is closed before the list is returned.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using Microsoft.Exchange.WebServices.Data;

namespace DorriRia
{
    public class NotificationService
    {
        public static List<Notifications> fnGetPendingNotifications(MySqlConnection connection)
        {
            List<Notifications> NotificationList = new List<Notifications>();
            MySqlDataReader rdr = null;
            try
            {
                // This runs before the reader opens, because the connection can hold only one open
                // reader at a time; the select below excludes REQUEST rows either way.
                MySqlCommand update_cmd = new MySqlCommand("UPDATE notifications SET notified=true WHERE event=@event", connection);
                update_cmd.Parameters.AddWithValue("@event", "REQUEST");
                update_cmd.ExecuteNonQuery();

                MySqlCommand cmd = new MySqlCommand("SELECT * FROM notifications WHERE notified=false AND event != @event", connection);
                cmd.Parameters.AddWithValue("@event", "REQUEST");
                rdr = cmd.ExecuteReader();
                // Each row becomes one list entry, so a query with no matching rows returns an
                // empty list rather than null.
                while (rdr.Read())
                {
                    Notifications notification = new Notifications();
                    // A NULL column leaves the matching property at its default value instead of
                    // storing the text of DBNull.
                    if (!DBNull.Value.Equals(rdr["notification_id"])) { notification.notification_id = rdr["notification_id"].ToString(); }
                    if (!DBNull.Value.Equals(rdr["keys_id"])) { notification.keys_id = rdr["keys_id"].ToString(); }
                    if (!DBNull.Value.Equals(rdr["refid"])) { notification.refid = rdr["refid"].ToString(); }
                    if (!DBNull.Value.Equals(rdr["notification_from_email_identity"])) { notification.notification_from_email_identity = rdr["notification_from_email_identity"].ToString(); }
                    if (!DBNull.Value.Equals(rdr["notification_datetime"])) { notification.notification_datetime = rdr["notification_datetime"].ToString(); }
                    if (!DBNull.Value.Equals(rdr["details"])) { notification.details = rdr["details"].ToString(); }
                    // Converts the column's text form into a bool.
                    if (!DBNull.Value.Equals(rdr["notified"])) { notification.notified = Convert.ToBoolean(rdr["notified"].ToString()); }
                    if (!DBNull.Value.Equals(rdr["notified_datetime"])) { notification.notified_datetime = rdr["notified_datetime"].ToString(); }
                    if (!DBNull.Value.Equals(rdr["userhostaddress"])) { notification.userhostaddress = rdr["userhostaddress"].ToString(); }
                    if (!DBNull.Value.Equals(rdr["event"])) { notification.notification_event = rdr["event"].ToString(); }
                    NotificationList.Add(notification);
                }
            }
            catch (Exception)
            {
                // Rethrows with the original stack trace, so database errors reach the caller.
                throw;
            }
            finally
            {
                // Closing the reader frees the connection for the caller's next command, including
                // after an exception.
                if (rdr != null)
                {
                    rdr.Close();
                    rdr = null;
                }
            }
            return NotificationList;
        }

    }
}
