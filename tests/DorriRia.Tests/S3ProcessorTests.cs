/*
 * Seeds quatefen and quatefenmails rows for a per-test domain and identity, puts objects into the
 * quatefeneu bucket through HybridTests.fnS3, starts the service and waits until its S3 workers
 * have consumed the rows. The first test checks that s3files and s3myfolderfiles rows are imported
 * into gwa_entries, counted into identity_stats and domain_stats, and removed, while rows that
 * cannot be processed stay with processed raised. The second checks that domain_uploads rows reach
 * the HybridTools.asmx endpoint, decrypting the recorded calls with IOSEXCHANGE. Everything is
 * keyed by strId so Dispose removes it, along with the identity's folder under emaildatapath.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Amazon.S3;
using Xunit;

namespace DorriRia.Tests
{
    /// <summary>
    /// The s3files / s3myfolderfiles imports and stats, and domain_uploads to the Hybrid stand-in, through the
    /// service's own start.
    /// </summary>
    public class S3ProcessorTests : IDisposable
    {
        readonly string strId = Guid.NewGuid().ToString("N");
        string Domain { get { return "s3-" + strId + ".example"; } }
        string Identity { get { return "id@" + Domain; } }

        void fnAddFile(string strTable, string strKey, int nSize)
        {
            // The table name is concatenated into the SQL; callers pass only s3files or
            // s3myfolderfiles.
            TestEnv.Exec("quatefenmails", "INSERT INTO " + strTable + " (`key`, eventtime, filesize) VALUES (@p0, NOW(), @p1)", strKey, nSize);
        }

        object fnFileColumn(string strTable, string strColumn, string strKey)
        {
            return TestEnv.Scalar("quatefenmails", "SELECT " + strColumn + " FROM " + strTable + " WHERE `key`=@p0", strKey);
        }

        public void Dispose()
        {
            // Stats rows go first because their subqueries find ids through keysdata and domains,
            // which are deleted next.
            TestEnv.Exec("quatefen", "DELETE FROM identity_stats WHERE keys_id IN (SELECT keys_id FROM keysdata WHERE email=@p0)", Identity);
            TestEnv.Exec("quatefen", "DELETE FROM domain_stats WHERE domain_id IN (SELECT domain_id FROM domains WHERE domain=@p0)", Domain);
            TestEnv.Exec("quatefen", "DELETE FROM keysdata WHERE email=@p0", Identity);
            TestEnv.Exec("quatefen", "DELETE FROM domains WHERE domain=@p0", Domain);
            TestEnv.Exec("quatefen", "DELETE FROM user_master WHERE email1=@p0", "owner@" + Domain);
            foreach (string strTable in new[] { "s3files", "s3myfolderfiles" })
            {
                // The LIKE on strId also catches strMissing and strNoDate, whose keys contain
                // strId but not Domain.
                TestEnv.Exec("quatefenmails", "DELETE FROM " + strTable + " WHERE `key` LIKE @p0", "%" + strId + "%");
            }
            TestEnv.Exec("quatefenmails", "DELETE FROM gwa_entries WHERE identity=@p0", Identity);
            TestEnv.Exec("quatefenmails", "DELETE FROM domain_uploads WHERE domain=@p0", Domain);
            TestEnv.Exec("quatefenmails", "DELETE FROM aws WHERE loginid=@p0", "s3-" + strId);
            // Deletes the folder named after Identity under emaildatapath, with its contents, when
            // it exists.
            string strFolder = Path.Combine(ConfigReader.ConfigReader.fnReadWebConfigData("emaildatapath", ""), Identity);
            if (Directory.Exists(strFolder))
            {
                Directory.Delete(strFolder, true);
            }
        }

        [Fact]
        public void FilesAreImportedCountedAndRemovedRevokedFallbackMissingRetriedZeroSizeDeleted()
        {
            // Seeds an aws login, an owner in user_master, a domain linked to that owner and a
            // keysdata row for Identity; the stats assertions join through domains and keysdata.
            TestEnv.Exec("quatefenmails", "INSERT INTO aws (loginid, password) VALUES (@p0, 'secret')", "s3-" + strId);
            TestEnv.Exec("quatefen", "INSERT INTO user_master (email1) VALUES (@p0)", "owner@" + Domain);
            TestEnv.Exec("quatefen", "INSERT INTO domains (domain, user_master_id) SELECT @p0, user_master_id FROM user_master WHERE email1=@p1", Domain, "owner@" + Domain);
            TestEnv.Exec("quatefen", "INSERT INTO keysdata (email) VALUES (@p0)", Identity);
            using (AmazonS3Client s3 = HybridTests.fnS3())
            {
                // Only a.galvolin and r.galvolin.revoked exist in the bucket; the rows for
                // r.galvolin, m.galvolin and zero.galvolin name no stored object.
                s3.PutObject(new Amazon.S3.Model.PutObjectRequest { BucketName = "quatefeneu", Key = Identity + "/Emails/a.galvolin", ContentBody = "A-" + strId });
                s3.PutObject(new Amazon.S3.Model.PutObjectRequest { BucketName = "quatefeneu", Key = Identity + "/Emails/r.galvolin.revoked", ContentBody = "R" });
            }
            string strMissing = "gone@gone-" + strId + ".example/Emails/m.galvolin";
            // a row whose event time is no date is a failed try, and the rows after it are still imported
            string strNoDate = "nodate@nodate-" + strId + ".example/Emails/n.galvolin";
            TestEnv.Exec("quatefenmails", "INSERT INTO s3files (`key`, eventtime, filesize) VALUES (@p0, '0000-00-00 00:00:00', 10)", strNoDate);
            // The key holds "@" as "%40", yet gwa_entries is checked under the plain key, so the
            // import must decode it.
            fnAddFile("s3files", Identity.Replace("@", "%40") + "/Emails/a.galvolin", 10);
            // The row names r.galvolin but only r.galvolin.revoked is stored; the gwa entry is
            // expected under the .revoked key.
            fnAddFile("s3files", Identity + "/Emails/r.galvolin", 10);
            // strMissing's domain differs from Domain, so its row does not count in the wait's
            // LIKE and must stay with processed at least 1.
            fnAddFile("s3files", strMissing, 10);
            // A zero-size row whose key contains Domain, so the wait for zero matching rows needs
            // it deleted.
            fnAddFile("s3files", Identity + "/Emails/zero.galvolin", 0);
            fnAddFile("s3myfolderfiles", Identity + "/MyFolder/f.txt", 10);
            GALVOLINService service = TestEnv.StartService();
            try
            {
                // Waits until no s3files rows for Domain remain, the MyFolder row is gone, and
                // both unprocessable rows have been tried at least once.
                Assert.True(TestEnv.WaitFor(() => Convert.ToInt32(TestEnv.Scalar("quatefenmails", "SELECT COUNT(*) FROM s3files WHERE `key` LIKE @p0", "%" + Domain + "%")) == 0
                    && fnFileColumn("s3myfolderfiles", "id", Identity + "/MyFolder/f.txt") == null
                    && Convert.ToInt32(fnFileColumn("s3files", "processed", strMissing)) >= 1
                    && Convert.ToInt32(fnFileColumn("s3files", "processed", strNoDate)) >= 1));
                string strPath = (string)TestEnv.Scalar("quatefenmails", "SELECT path FROM gwa_entries WHERE s3_key=@p0", Identity + "/Emails/a.galvolin");
                Assert.Equal("A-" + strId, File.ReadAllText(strPath));
                Assert.NotNull(TestEnv.Scalar("quatefenmails", "SELECT path FROM gwa_entries WHERE s3_key=@p0 AND identity=@p1", Identity + "/Emails/r.galvolin.revoked", Identity));
                // "2/1" is email_count/file_count: two emails (a and the revoked one) and one
                // MyFolder file, the same for the domain.
                Assert.Equal("2/1", TestEnv.Scalar("quatefen", "SELECT CONCAT(email_count, '/', file_count) FROM identity_stats s JOIN keysdata k ON k.keys_id=s.keys_id WHERE k.email=@p0", Identity));
                Assert.Equal("2/1", TestEnv.Scalar("quatefen", "SELECT CONCAT(email_count, '/', file_count) FROM domain_stats s JOIN domains d ON d.domain_id=s.domain_id WHERE d.domain=@p0", Domain));
            }
            finally
            {
                service.fnStopService();
                using (AmazonS3Client s3 = HybridTests.fnS3())
                {
                    // The bucket objects are removed in finally, so a failed test leaves none
                    // behind.
                    s3.DeleteObject("quatefeneu", Identity + "/Emails/a.galvolin");
                    s3.DeleteObject("quatefeneu", Identity + "/Emails/r.galvolin.revoked");
                }
            }
        }

        [Fact]
        public void DomainUploadReachesHybridAndIsDeletedUnreachableUrlGetsStatus1()
        {
            string strSql = "INSERT INTO domain_uploads (domain, email, gwaentry, hybrid_point_url) VALUES (@p0, @p1, @p2, @p3)";
            TestEnv.Exec("quatefenmails", strSql, Domain, Identity, "gwa-" + strId, "http://127.0.0.1:8085/HybridTools.asmx");
            TestEnv.Exec("quatefenmails", strSql, Domain, Identity, "dead-" + strId, "http://127.0.0.1:1/HybridTools.asmx");
            GALVOLINService service = TestEnv.StartService();
            try
            {
                // The reachable row must be deleted and the unreachable one kept with status 1.
                Assert.True(TestEnv.WaitFor(() => TestEnv.Scalar("quatefenmails", "SELECT 1 FROM domain_uploads WHERE gwaentry=@p0", "gwa-" + strId) == null
                    && Convert.ToInt32(TestEnv.Scalar("quatefenmails", "SELECT status FROM domain_uploads WHERE gwaentry=@p0", "dead-" + strId)) == 1));
                // Each recorded fnExecuteCommand call carries strXMLParameters whose entry element
                // is decrypted; one plain text must be the base64 of Identity, "|" and the
                // gwaentry.
                Assert.Contains(KHelperFunctions.KHelper.fnConvertToBase64(Identity) + "|gwa-" + strId, HybridTests.fnHybridCalls("fnExecuteCommand").Select(c =>
                {
                    string strPlain = "";
                    KSecure.SymmIOS.Decrypt(XElement.Parse((string)c["strXMLParameters"]).Element("entry").Value, KSecure.Constants.IOSEXCHANGE, ref strPlain);
                    return strPlain;
                }));
            }
            finally
            {
                service.fnStopService();
            }
        }
    }
}
