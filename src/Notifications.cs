/*
 * Holds one notification record as string properties plus a notified flag, and can mark its
 * database row as sent. The constructor sets empty-string defaults and sets notified to false.
 */
using System;
using MySql.Data.MySqlClient;

namespace DorriRia
{
    public class Notifications
    {
        public string notification_id { get; set; }
        public string keys_id { get; set; }
        public string refid { get; set; }
        public string notification_from_email_identity { get; set; }
        public string notification_datetime { get; set; }
        public string details { get; set; }

        public bool notified { get; set; }
        public string notified_datetime { get; set; }

        public string userhostaddress { get; set; }
        public string notification_event { get; set; }


        public Notifications()
        {
            notification_id = "";
            keys_id = "";
            refid = "";
            notification_from_email_identity = "";
            notification_datetime = "";
            details = "";
            notified = false;
            notification_datetime = "";
            userhostaddress = "";
            notification_event = "";
        }
        /// <summary>
        /// The caller must pass an open connection. The row is matched on notification_id, and the
        /// timestamp comes from the database server's UTC clock. The catch only rethrows, so errors
        /// reach the caller unchanged.
        /// </summary>
        internal void fnNotificationDone(MySqlConnection connection)
        {
            try
            {
                // If no row has this id, the update changes nothing and raises no error.
                string strQuery = @"UPDATE notifications set notified=true, notified_datetime=UTC_TIMESTAMP WHERE notification_id=@notification_id";
                MySqlCommand cmd = new MySqlCommand(strQuery, connection);
                cmd.Parameters.AddWithValue("@notification_id", notification_id);
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
        }

    }
}
