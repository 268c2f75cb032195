/*
 * Seeds notification rows in the quatefen database, starts the service and polls until its
 * notification worker has acted, then checks each row's notified flag, the mail queue and the
 * exceptions log. The second test calls NotificationsSender.fnSendExceptionNotification directly
 * and checks the hourly exception count against its threshold. Each instance takes a fresh strId
 * that tags every row it writes (refid "ref-" + strId, emails containing "-" + strId, log source
 * strId), so Dispose deletes only those rows.
 */
using System;
using System.Configuration;
using Xunit;

namespace DorriRia.Tests
{
    /// <summary>
    /// Rows of quatefen.notifications become mails to the key's owner; the hourly exception check.
    /// </summary>
    public class NotificationsTests : IDisposable
    {
        readonly string strId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// 900000000000 plus a non-negative int below 2^31 keeps this keys_id in a high range,
        /// differing per instance, for a notification whose key has no keysdata row.
        /// </summary>
        readonly long lOrphan = 900000000000L + new Random().Next();

        /// <summary>
        /// Returns the new notification_id. With a null email the row points at lOrphan; otherwise
        /// a keysdata row is inserted first and its id becomes keys_id.
        /// </summary>
        long fnNotification(string strEmail, string strEvent)
        {
            long lKeysId = lOrphan;
            if (strEmail != null)
            {
                // Both statements run in one command on one connection, so LAST_INSERT_ID returns
                // the id of this insert and not of another session's.
                lKeysId = Convert.ToInt64(TestEnv.Scalar("quatefen", "INSERT INTO keysdata (email) VALUES (@p0); SELECT LAST_INSERT_ID()", strEmail));
            }
            return Convert.ToInt64(TestEnv.Scalar("quatefen", "INSERT INTO notifications (keys_id, refid, notification_datetime, event) VALUES (@p0, @p1, NOW(), @p2); SELECT LAST_INSERT_ID()",
                lKeysId, "ref-" + strId, strEvent));
        }

        static bool fnNotified(long lId)
        {
            // Scalar turns NULL or a missing row into null, and Convert.ToBoolean(null) gives
            // false, so a vanished row reads as not notified.
            return Convert.ToBoolean(TestEnv.Scalar("quatefen", "SELECT notified FROM notifications WHERE notification_id=@p0", lId));
        }

        public void Dispose()
        {
            TestEnv.Exec("quatefen", "DELETE FROM notifications WHERE refid=@p0", "ref-" + strId);
            // The LIKE pattern matches the "n-" and "r-" addresses built as prefix + "-" +
            // strId... or rather any email holding "-" + strId.
            TestEnv.Exec("quatefen", "DELETE FROM keysdata WHERE email LIKE @p0", "%-" + strId + "%");
            TestEnv.Exec("quatefen", "DELETE FROM mailqueue WHERE `to` LIKE @p0", "%-" + strId + "%");
            // Removes the error logged for lOrphan and the rows the threshold test inserted with
            // source strId.
            TestEnv.Exec("quatefen_exceptions", "DELETE FROM log WHERE message=@p0 OR source=@p1", "Unable to get the email for the keys_id:" + lOrphan, strId);
        }

        [Fact]
        public void NotificationIsMailedToTheKeysEmailRequestIsMarkedAndUnknownKeyStaysPending()
        {
            long lNotify = fnNotification("n-" + strId + "@nt.example", "FILE_OPENED");
            long lRequest = fnNotification("r-" + strId + "@nt.example", "REQUEST");
            long lPending = fnNotification(null, "FILE_OPENED");
            GALVOLINService service = TestEnv.StartService();
            try
            {
                // Waits until exactly one mail carrying the ref reaches the n- address.
                Assert.True(TestEnv.WaitFor(() => EmailQueueTests.fnMailsTo("n-" + strId, "ref-" + strId) == 1));
                Assert.True(fnNotified(lNotify));
                Assert.True(fnNotified(lRequest));
                // The row with no keysdata stays pending, and an error naming its keys_id is
                // logged.
                Assert.False(fnNotified(lPending));
                Assert.NotNull(TestEnv.Scalar("quatefen_exceptions", "SELECT log_id FROM log WHERE message=@p0 LIMIT 1", "Unable to get the email for the keys_id:" + lOrphan));
                // The REQUEST row is marked notified but no mail to its address is counted.
                Assert.Equal(0, EmailQueueTests.fnMailsTo("r-" + strId, ""));
            }
            finally
            {
                service.fnStopService();
            }
        }

        [Fact]
        public void ExceptionAlertIsQueuedToAllThreeAtTheThresholdAndNotBelow()
        {
            const string strCount = "SELECT COUNT(*) FROM log WHERE created >= DATE_SUB(NOW(), INTERVAL 1 HOUR)";
            int nMax = int.Parse(ConfigurationManager.AppSettings["maxexceptionsperhour"]);
            // Other tests log exceptions too; when they already reach the threshold, they are moved out of the last hour.
            if (Convert.ToInt32(TestEnv.Scalar("quatefen_exceptions", strCount)) >= nMax)
            {
                // Moves every log row back two hours, so rows created within the last hour fall
                // outside the one-hour window.
                TestEnv.Exec("quatefen_exceptions", "UPDATE log SET created = DATE_SUB(created, INTERVAL 2 HOUR)");
            }
            // Tops the last-hour count up to nMax - 1: with nMax 5 and 2 rows already counted, n
            // runs 2 and 3, inserting two rows.
            for (int n = Convert.ToInt32(TestEnv.Scalar("quatefen_exceptions", strCount)); n < nMax - 1; n++)
            {
                TestEnv.Exec("quatefen_exceptions", "INSERT INTO log (source, created) VALUES (@p0, NOW())", strId);
            }
            // Remembers the highest mailqueueid, so only alerts queued by this test are counted;
            // COALESCE gives 0 on an empty queue.
            long lLast = Convert.ToInt64(TestEnv.Scalar("quatefen", "SELECT COALESCE(MAX(mailqueueid), 0) FROM mailqueue"));
            Func<object> fnAlerts = () => TestEnv.Scalar("quatefen", "SELECT COUNT(*) FROM mailqueue WHERE subject='50 Exceptions' AND mailqueueid > @p0"
                + " AND `to`='alerts.one@ops.example;alerts.two@ops.example;alerts.three@ops.example'", lLast);
            try
            {
                new NotificationsSender().fnSendExceptionNotification();
                // At nMax - 1 rows no alert is queued.
                Assert.Equal(0L, fnAlerts());
                // One more row brings the count to nMax, which must queue exactly one alert to all
                // three addresses joined by semicolons.
                TestEnv.Exec("quatefen_exceptions", "INSERT INTO log (source, created) VALUES (@p0, NOW())", strId);
                new NotificationsSender().fnSendExceptionNotification();
                Assert.Equal(1L, fnAlerts());
            }
            finally
            {
                // Deletes only alerts queued after lLast, even when an assertion fails.
                TestEnv.Exec("quatefen", "DELETE FROM mailqueue WHERE subject='50 Exceptions' AND mailqueueid > @p0", lLast);
            }
        }
    }
}
