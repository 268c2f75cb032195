using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DorriRia.Tests
{
    /// <summary>
    /// Rows of quatefen.mailqueue sent directly by SMTP, through the service's own start.
    /// </summary>
    public class EmailQueueTests : IDisposable
    {
        /// <summary>
        /// The full guid is the subject of every row queued here; Dispose deletes by it.
        /// </summary>
        readonly string strId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// How many mails the SMTP stand-in received for strRcpt (envelope) that contain strText.
        /// </summary>
        internal static int fnMailsTo(string strRcpt, string strText)
        {
            // X-RcptTo holds the envelope recipients; Contains matches part of an address, so a
            // prefix plus strId is enough.
            return TestEnv.SentMails().Count(m => Regex.Match(m, "^X-RcptTo: (.*)$", RegexOptions.Multiline).Groups[1].Value.Contains(strRcpt) && m.Contains(strText));
        }

        long fnQueue(string strTo, int nTries)
        {
            // Two statements in one call, so the connection must allow multiple statements; the id
            // of the new row comes back.
            return Convert.ToInt64(TestEnv.Scalar("quatefen", "INSERT INTO mailqueue (`to`, subject, body, additional_data, no_of_tries, mailtype, reply_to, senders_name)"
                + " VALUES (@p0, @p1, 'Body', '', @p2, 1, 'notifications@mailer.example', 'Quatefen Security'); SELECT LAST_INSERT_ID()", strTo, "eq-" + strId, nTries));
        }

        object fnTries(long lId)
        {
            return TestEnv.Scalar("quatefen", "SELECT no_of_tries FROM mailqueue WHERE mailqueueid=@p0", lId);
        }

        public void Dispose()
        {
            TestEnv.Exec("quatefen", "DELETE FROM mailqueue WHERE subject=@p0", "eq-" + strId);
        }

        [Fact]
        public void RowReachesEachSemicolonRecipientAndIsDeleted()
        {
            long lId = fnQueue("a-" + strId + "@eq.example; b-" + strId + "@eq.example", 0);
            GALVOLINService service = TestEnv.StartService();
            try
            {
                Assert.True(TestEnv.WaitFor(() => fnMailsTo("a-" + strId, "eq-" + strId) == 1 && fnMailsTo("b-" + strId, "eq-" + strId) == 1));
                // A null count means the row has been deleted.
                Assert.True(TestEnv.WaitFor(() => fnTries(lId) == null));
            }
            finally
            {
                service.fnStopService();
            }
        }

        [Fact]
        public void FailedSendRaisesTriesUpToFiveAndRowsAtFiveAreLeftAlone()
        {
            // the reached recipient is not sent to again; the row keeps the one that failed
            long lBad = fnQueue("d-" + strId + "@eq.example;not an address " + strId, 0);
            long lDone = fnQueue("c-" + strId + "@eq.example", 5);
            GALVOLINService service = TestEnv.StartService();
            try
            {
                Assert.True(TestEnv.WaitFor(() => Convert.ToInt32(fnTries(lBad)) == 5));
                // Waits past further passes to show a row at five tries is not retried.
                System.Threading.Thread.Sleep(2000);
                Assert.Equal(5, Convert.ToInt32(fnTries(lBad)));
                Assert.Equal(5, Convert.ToInt32(fnTries(lDone)));
                // The delivered recipient is dropped from `to`, so only the failed one is left.
                Assert.Equal("not an address " + strId, TestEnv.Scalar("quatefen", "SELECT `to` FROM mailqueue WHERE mailqueueid=@p0", lBad));
                Assert.Equal(1, fnMailsTo("d-" + strId, "eq-" + strId));
                Assert.Equal(0, fnMailsTo("c-" + strId, "eq-" + strId));
            }
            finally
            {
                service.fnStopService();
            }
        }
    }
}
