using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Amazon.S3;
using Newtonsoft.Json.Linq;
using Xunit;

namespace DorriRia.Tests
{
    /// <summary>
    /// The mail queue's hybrid path (mailqueue rows of a hybrid domain identity go to the Hybrid stand-in) and the optimised sender's S3
    /// upload of .galvolin attachments, through the service's own start.
    /// </summary>
    public class HybridTests : IDisposable
    {
        /// <summary>
        /// Every row this class writes carries strId in a domain, subject, sender or loginid, so
        /// Dispose removes only this instance's rows and parallel runs stay apart.
        /// </summary>
        readonly string strId = Guid.NewGuid().ToString("N");

        /// <summary>
        /// Path-style addressing keeps the bucket in the URL path, so the client needs no
        /// per-bucket host name on the local endpoint.
        /// </summary>
        internal static AmazonS3Client fnS3()
        {
            return new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = "http://127.0.0.1:4566", ForcePathStyle = true, AuthenticationRegion = "eu-west-1" });
        }

        /// <summary>The parameters of every call of strOperation that the Hybrid stand-in recorded.</summary>
        internal static JObject[] fnHybridCalls(string strOperation)
        {
            // Each recorded call is one file named *_<operation>.json, and files from earlier runs
            // are read too, so callers filter the results by strId.
            return Directory.GetFiles("/tmp/dorriria/hybrid", "*_" + strOperation + ".json").Select(f => JObject.Parse(File.ReadAllText(f))).ToArray();
        }

        /// <summary>
        /// Used twice: once on a call's contents and again on the body inside the decrypted XML,
        /// because the body is encrypted separately.
        /// </summary>
        static string fnDecrypt(string strCipher)
        {
            string strPlain = "";
            KSecure.SymmIOS.Decrypt(strCipher, KSecure.Constants.HYBRIDEMAILKEY, ref strPlain);
            return strPlain;
        }

        /// <summary>A domain identity (key_type 0) of a hybrid user_master whose hybrid_point_url is strUrl.</summary>
        string fnHybridIdentity(string strName, string strUrl)
        {
            string strDomain = strName + "-" + strId + ".example";
            // Parents go first: domains needs the user id, the link joins domain and key by name,
            // and onsite_configuration carries the hybrid URL.
            TestEnv.Exec("quatefen", "INSERT INTO user_master (email1, ishybrid) VALUES (@p0, TRUE)", "owner@" + strDomain);
            object oUser = TestEnv.Scalar("quatefen", "SELECT user_master_id FROM user_master WHERE email1=@p0", "owner@" + strDomain);
            TestEnv.Exec("quatefen", "INSERT INTO domains (domain, user_master_id) VALUES (@p0, @p1)", strDomain, oUser);
            TestEnv.Exec("quatefen", "INSERT INTO keysdata (email, key_type) VALUES (@p0, 0)", "sender@" + strDomain);
            // Linked through a join so neither id has to be read back; the join matches one pair
            // because both the domain and the email contain strId.
            TestEnv.Exec("quatefen", "INSERT INTO r_domain_keys (domain_id, keys_id) SELECT d.domain_id, k.keys_id FROM domains d, keysdata k WHERE d.domain=@p0 AND k.email=@p1", strDomain, "sender@" + strDomain);
            TestEnv.Exec("quatefen", "INSERT INTO onsite_configuration (user_master_id, hybrid_point_url) VALUES (@p0, @p1)", oUser, strUrl);
            return "sender@" + strDomain;
        }

        public void Dispose()
        {
            // Matches the domains of both identities a test makes, such as hy-<id>.example and
            // hydead-<id>.example.
            string strLike = "%-" + strId + ".example";
            TestEnv.Exec("quatefen", "DELETE FROM mailqueue WHERE subject=@p0", "hy-" + strId);
            TestEnv.Exec("quatefen", "DELETE FROM mailqueue_optimised WHERE sender=@p0", "hy-" + strId);
            // Links and configuration are deleted before the keysdata, domains and user_master
            // rows they point at, which is the reverse of fnHybridIdentity.
            TestEnv.Exec("quatefen", "DELETE FROM r_domain_keys WHERE keys_id IN (SELECT keys_id FROM keysdata WHERE email LIKE @p0)", strLike);
            TestEnv.Exec("quatefen", "DELETE FROM onsite_configuration WHERE user_master_id IN (SELECT user_master_id FROM user_master WHERE email1 LIKE @p0)", strLike);
            TestEnv.Exec("quatefen", "DELETE FROM keysdata WHERE email LIKE @p0", strLike);
            TestEnv.Exec("quatefen", "DELETE FROM domains WHERE domain LIKE @p0", strLike);
            TestEnv.Exec("quatefen", "DELETE FROM user_master WHERE email1 LIKE @p0", strLike);
            TestEnv.Exec("quatefenmails", "DELETE FROM aws WHERE loginid=@p0", "hy-" + strId);
        }

        [Fact]
        public void HybridIdentityMailGoesEncryptedToHybridUrlAndUnreachableUrlRaisesTries()
        {
            string strSender = fnHybridIdentity("hy", "http://127.0.0.1:8085/HybridTools.asmx");
            // Port 1 on loopback gives the second identity a URL nothing answers, so its row must
            // stay queued with its try count raised.
            string strDead = fnHybridIdentity("hydead", "http://127.0.0.1:1/HybridTools.asmx");
            // Both rows share the subject hy-<id>, so Dispose removes them together. The ampersand
            // checks that from_name comes back unescaped from the XML.
            string strSql = "INSERT INTO mailqueue (`to`, subject, body, additional_data, mailtype, reply_to, senders_name) VALUES (@p0, @p1, @p2, '', 1, @p3, 'Hybrid & Sender')";
            TestEnv.Exec("quatefen", strSql, "rcpt-" + strId + "@hy.example", "hy-" + strId, "Body-" + strId, strSender);
            TestEnv.Exec("quatefen", strSql, "dead-" + strId + "@hy.example", "hy-" + strId, "Body-" + strId, strDead);
            GALVOLINService service = TestEnv.StartService();
            try
            {
                // Waits only for the reachable row, because the dead row never leaves the queue.
                Assert.True(TestEnv.WaitFor(() => TestEnv.Scalar("quatefen", "SELECT 1 FROM mailqueue WHERE reply_to=@p0", strSender) == null));
                // Single() fails if this mail reached the Hybrid URL twice or not at all.
                XElement mail = fnHybridCalls("fnSendEmail").Select(c => fnDecrypt((string)c["contents"])).Where(s => s.Contains("hy-" + strId)).Select(XElement.Parse).Single();
                Assert.Equal(strSender, (string)mail.Element("from_email"));
                Assert.Equal("Hybrid & Sender", (string)mail.Element("from_name"));
                // SecurityProtocol is process-wide, so this reads the setting the running service
                // left for its outgoing calls.
                Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
                Assert.Equal("rcpt-" + strId + "@hy.example", (string)mail.Element("to"));
                Assert.Equal("Body-" + strId, fnDecrypt((string)mail.Element("body")));
                // Uses >= 1 because further passes may raise the count again before the check
                // runs.
                Assert.True(TestEnv.WaitFor(() => Convert.ToInt32(TestEnv.Scalar("quatefen", "SELECT no_of_tries FROM mailqueue WHERE reply_to=@p0", strDead)) >= 1));
                // Hybrid mail must not also go out by SMTP.
                Assert.Equal(0, TestEnv.SentMails().Count(m => m.Contains("hy-" + strId)));
            }
            finally
            {
                service.fnStopService();
            }
        }

        [Fact]
        public void OptimisedGalvolinAttachmentIsUploadedUnderSenderEmails()
        {
            // The aws row's loginid carries strId so that Dispose removes it.
            TestEnv.Exec("quatefenmails", "INSERT INTO aws (loginid, password) VALUES (@p0, 'secret')", "hy-" + strId);
            // Mixed case on purpose, because the expected key uses the lower-cased address.
            string strFrom = "Hy7-" + strId + "@hy.example";
            JObject json = new JObject
            {
                ["from_email"] = strFrom, ["recipient"] = "rcpt7-" + strId + "@hy.example", ["subject"] = "hy-" + strId, ["body"] = "Body",
                ["attachments"] = new JArray(new JObject { ["filename"] = "x-" + strId + ".galvolin", ["contents"] = Convert.ToBase64String(new byte[] { 7, 1, 7 }) })
            };
            TestEnv.Exec("quatefen", "INSERT INTO mailqueue_optimised (sender, data, recipients) VALUES (@p0, @p1, '')", "hy-" + strId, KSecure.SymmIOS.Encrypt(json.ToString(), KSecure.Constants.HYBRIDEMAILKEY));
            string strKey = strFrom.ToLower() + "/Emails/x-" + strId + ".galvolin";
            GALVOLINService service = TestEnv.StartService();
            try
            {
                Assert.True(TestEnv.WaitFor(() => TestEnv.Scalar("quatefen", "SELECT 1 FROM mailqueue_optimised WHERE sender=@p0", "hy-" + strId) == null));
                using (AmazonS3Client s3 = fnS3())
                {
                    // Three bytes means the decoded attachment {7,1,7} was stored, not its
                    // four-character base64 text.
                    Assert.Equal(3, s3.GetObject("quatefeneu", strKey).ContentLength);
                    // Deleted here because Dispose clears only database rows.
                    s3.DeleteObject("quatefeneu", strKey);
                }
            }
            finally
            {
                service.fnStopService();
            }
        }
    }
}
