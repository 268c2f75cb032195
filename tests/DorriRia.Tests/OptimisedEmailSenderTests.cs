/*
 * Builds JSON mail items, encrypts them with KSecure.SymmIOS and HYBRIDEMAILKEY, inserts them into
 * mailqueue_optimised, starts the service and checks both the delivered mails in the maildir and
 * the row's columns. A sent row is deleted, so a null failed_count from fnColumn means the row is
 * gone, while a failing row stays with failed_count and failure_message set. Every item gets the
 * same subject and one attachment named after TempFile, and rows carry sender strId so Dispose
 * removes whatever remains.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorriRia.Tests
{
    /// <summary>
    /// Rows of quatefen.mailqueue_optimised made of KSecure-encrypted JSON, through the service's own start.
    /// </summary>
    public class OptimisedEmailSenderTests : IDisposable
    {
        readonly string strId = Guid.NewGuid().ToString("N");
        // The attachment's contents, as they are sent and as the SMTP stand-in stores them (base64).
        string Contents { get { return Convert.ToBase64String(Encoding.ASCII.GetBytes("attached-" + strId)); } }
        /// <summary>
        /// The tests assert no file is left at this path once an item is sent.
        /// </summary>
        string TempFile { get { return Path.Combine(Path.GetTempPath(), "att-" + strId + ".txt"); } }

        string A(string strName)
        {
            return strName + "-" + strId + "@oe.example";
        }

        /// <summary>
        /// Mutates the passed JObject by adding subject and the attachment, so callers give only
        /// recipient, copy and body fields; returns the ciphertext string.
        /// </summary>
        string fnEncrypt(JObject json)
        {
            json["subject"] = "oe-" + strId;
            json["attachments"] = new JArray(new JObject { ["filename"] = Path.GetFileName(TempFile), ["contents"] = Contents });
            return KSecure.SymmIOS.Encrypt(json.ToString(), KSecure.Constants.HYBRIDEMAILKEY);
        }

        long fnQueue(string strData)
        {
            // recipients is left empty; the recipients come from the decrypted JSON.
            return Convert.ToInt64(TestEnv.Scalar("quatefen", "INSERT INTO mailqueue_optimised (sender, data, recipients) VALUES (@p0, @p1, ''); SELECT LAST_INSERT_ID()", strId, strData));
        }

        object fnColumn(string strColumn, long lId)
        {
            // The column name is concatenated into the SQL and callers pass only fixed names; the
            // result is null both for a NULL value and for a deleted row.
            return TestEnv.Scalar("quatefen", "SELECT " + strColumn + " FROM mailqueue_optimised WHERE mailqueue_optimised_id=@p0", lId);
        }

        public void Dispose()
        {
            TestEnv.Exec("quatefen", "DELETE FROM mailqueue_optimised WHERE sender=@p0", strId);
        }

        [Fact]
        public void EncryptedRowArrivesWithCcBccPreambleAndAttachmentAndIsDeleted()
        {
            // The body wraps the preamble in [PREAMBLE_START] markers ahead of the body text.
            long lId = fnQueue(fnEncrypt(new JObject { ["recipient"] = A("to"), ["cc"] = A("cc"), ["bcc"] = A("bcc"), ["body_type"] = "Text body",
                ["body"] = "[PREAMBLE_START]Preamble-" + strId + "[/PREAMBLE_START]\nBody-" + strId }));
            GALVOLINService service = TestEnv.StartService();
            try
            {
                // Waits until the row has been deleted.
                Assert.True(TestEnv.WaitFor(() => fnColumn("failed_count", lId) == null));
                Assert.Equal(1, EmailQueueTests.fnMailsTo(A("to") + ", " + A("cc") + ", " + A("bcc"), "Body-" + strId));
                string strMail = TestEnv.SentMails().Find(m => m.Contains("Body-" + strId));
                Assert.Contains("Cc: " + A("cc"), strMail);
                Assert.Contains("Preamble-" + strId, strMail);
                // The markers are stripped while the preamble text itself is kept.
                Assert.DoesNotContain("PREAMBLE_START", strMail);
                Assert.Contains(Contents, strMail);
                Assert.False(File.Exists(TempFile));
            }
            finally
            {
                service.fnStopService();
            }
        }

        [Fact]
        public void UndecryptableRowFailsOnceAndFileRowIsReadFromItsFileThenRemoved()
        {
            // The encrypted JSON is written to a file, and the row's data "$FILE$|" + path points
            // the service at it.
            string strFile = TempFile + ".json";
            File.WriteAllText(strFile, fnEncrypt(new JObject { ["recipient"] = A("file"), ["body"] = "File-" + strId }));
            // "$FILE$" with no path must end with the same failure message as undecryptable data.
            long lNoPath = fnQueue("$FILE$");
            // The first of the two recipients is not a valid address, so split mode sends to one
            // and fails on the other.
            long lSplit = fnQueue(fnEncrypt(new JObject { ["recipient"] = "not-an-address," + A("split"), ["split_email_to_recipients"] = "true", ["body"] = "Split" }));
            long lFile = fnQueue("$FILE$|" + strFile);
            long lBad = fnQueue("not-encrypted-" + strId);
            GALVOLINService service = TestEnv.StartService();
            try
            {
                // The bad row is retried on each pass (500 ms apart); the service stops right after its first failure.
                Assert.True(TestEnv.WaitFor(() => Convert.ToInt32(fnColumn("failed_count", lBad)) > 0));
            }
            finally
            {
                service.fnStopService();
            }
            // Exactly 1 holds because the service was stopped right after the first failure was
            // seen.
            Assert.Equal(1, Convert.ToInt32(fnColumn("failed_count", lBad)));
            Assert.Equal("Can not decrypt email json.", fnColumn("failure_message", lBad));
            Assert.Equal("Can not decrypt email json.", fnColumn("failure_message", lNoPath));
            // in split mode one failed recipient fails the item, whichever comes last, and only it is tried again
            Assert.Equal(1, Convert.ToInt32(fnColumn("failed_count", lSplit)));
            Assert.Equal(1, EmailQueueTests.fnMailsTo(A("split"), Contents));
            string strRetry = "";
            // The row's data is read back and decrypted; after the partial failure its recipient
            // must hold only the failed address.
            KSecure.SymmIOS.Decrypt((string)fnColumn("data", lSplit), KSecure.Constants.HYBRIDEMAILKEY, ref strRetry);
            Assert.Equal("not-an-address", (string)JObject.Parse(strRetry)["recipient"]);
            // The file row is deleted, its file removed and its mail delivered.
            Assert.Null(fnColumn("failed_count", lFile));
            Assert.False(File.Exists(strFile));
            Assert.Equal(1, EmailQueueTests.fnMailsTo(A("file"), "File-" + strId));
        }

        [Fact]
        public void SplitModeItemWithAttachmentReachesEachRecipientOnceAndIsDeleted()
        {
            // Two comma-separated recipients in split mode must each get their own mail with the
            // attachment.
            long lId = fnQueue(fnEncrypt(new JObject { ["recipient"] = A("s1") + "," + A("s2"), ["split_email_to_recipients"] = "true", ["body"] = "Split" }));
            GALVOLINService service = TestEnv.StartService();
            try
            {
                Assert.True(TestEnv.WaitFor(() => fnColumn("failed_count", lId) == null));
                Assert.Equal(1, EmailQueueTests.fnMailsTo(A("s1"), Contents));
                Assert.Equal(1, EmailQueueTests.fnMailsTo(A("s2"), Contents));
                Assert.False(File.Exists(TempFile));
            }
            finally
            {
                service.fnStopService();
            }
        }
    }
}
