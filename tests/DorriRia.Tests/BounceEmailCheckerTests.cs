using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace DorriRia.Tests
{
    /// <summary>
    /// Bounced invitations from quatefenmails.mailqueue and from the Exchange mailbox of emailLoginID (the
    /// stand-in store under EWS_MAILBOX_ROOT), through the service's own start. The first pass runs at start, so
    /// everything is put in place before it.
    /// </summary>
    public class BounceEmailCheckerTests : IDisposable
    {
        /// <summary>
        /// Every address and key file name carries strId, so Dispose can remove this test's rows
        /// and files by pattern without touching others.
        /// </summary>
        readonly string strId = Guid.NewGuid().ToString("N").Substring(0, 12);
        readonly string strRoot = Path.Combine(Path.GetTempPath(), "ews-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can restore it. fnMailbox reads the variable on each call, so it has to
        /// be set before the service starts.
        /// </summary>
        readonly string strOldRoot = Environment.GetEnvironmentVariable("EWS_MAILBOX_ROOT");
        readonly string strInbox;
        readonly string strIndividual = ConfigurationManager.AppSettings["individualfolder"];
        readonly string strCorporate = ConfigurationManager.AppSettings["corporateadminfolder"];

        public BounceEmailCheckerTests()
        {
            // AutodiscoverUrl fails unless this mailbox folder exists, so it is made before any
            // service starts.
            strInbox = Directory.CreateDirectory(Path.Combine(strRoot, "bounces@mailer.example", "Inbox")).FullName;
            Environment.SetEnvironmentVariable("EWS_MAILBOX_ROOT", strRoot);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("EWS_MAILBOX_ROOT", strOldRoot);
            Directory.Delete(strRoot, true);
            foreach (string strFile in Directory.GetFiles(strIndividual, "*" + strId + "*"))
            {
                File.Delete(strFile);
            }
            foreach (string strFile in Directory.GetFiles(strCorporate, "*" + strId + "*"))
            {
                File.Delete(strFile);
            }
            // temporary_hold rows point at keysdata through keys_id, so they are removed before
            // the keysdata rows.
            TestEnv.Exec("quatefen", "DELETE FROM temporary_hold WHERE inviteemail=@p0", fnAddress("inviter"));
            TestEnv.Exec("quatefen", "DELETE FROM keysdata WHERE email LIKE @p0", "%-" + strId + "@bounce.example");
            TestEnv.Exec("quatefen", "DELETE FROM mailqueue WHERE `to`=@p0", fnAddress("inviter"));
            TestEnv.Exec("quatefenmails", "DELETE FROM mailqueue WHERE recipient LIKE @p0", "%-" + strId + "@bounce.example");
        }

        string fnAddress(string strName)
        {
            return strName + "-" + strId + "@bounce.example";
        }

        // an invited key (keysdata row and key files), held in temporary_hold unless bHeld is false
        void fnInvite(string strName, bool bHeld = true)
        {
            TestEnv.Exec("quatefen", "INSERT INTO keysdata (email, encryptionkey, decryptionkey, created) VALUES (@p0, @p1, @p2, NOW())", fnAddress(strName), strName + strId + ".pub", strName + strId + ".prv");
            if (bHeld)
            {
                // In MySQL, LAST_INSERT_ID() is per connection, so this links to the key just
                // inserted only when both statements run on one connection.
                TestEnv.Exec("quatefen", "INSERT INTO temporary_hold (keys_id, inviteemail) VALUES (LAST_INSERT_ID(), @p0)", fnAddress("inviter"));
            }
            File.WriteAllText(Directory.CreateDirectory(strIndividual).FullName + "/" + strName + strId + ".prv", "key");
            File.WriteAllText(Directory.CreateDirectory(strCorporate).FullName + "/" + strName + strId + ".pub", "key");
        }

        bool fnKept(string strName)
        {
            // Kept means the keysdata row and both key files still exist. The paths are joined
            // without a separator, so both folder settings must end in one.
            return TestEnv.Scalar("quatefen", "SELECT keys_id FROM keysdata WHERE email=@p0", fnAddress(strName)) != null
                && File.Exists(strIndividual + strName + strId + ".prv") && File.Exists(strCorporate + strName + strId + ".pub");
        }

        void fnBounceRow(string strName, string strResponse)
        {
            TestEnv.Exec("quatefenmails", "INSERT INTO mailqueue (recipient, replyto_email, subject, sns_response, bounce_reason) VALUES (@p0, @p1, 'Quatefen Invitation', @p2, 'mailbox full')", fnAddress(strName), fnAddress("inviter"), strResponse);
        }

        object fnNotified(string strName)
        {
            return TestEnv.Scalar("quatefenmails", "SELECT sender_notified_if_failure FROM mailqueue WHERE recipient=@p0", fnAddress(strName));
        }

        void fnMail(string strFile, string strTo, string strSubject, string strBody)
        {
            // Header lines, one blank line, then the body, which is where the store splits a
            // message into headers and body.
            File.WriteAllText(Path.Combine(strInbox, strFile + ".eml"), "To: " + strTo + "\r\nSubject: " + strSubject + "\r\n\r\n" + strBody + "\r\n");
        }

        bool fnIn(string strFolder, string strFile)
        {
            return File.Exists(Path.Combine(strRoot, "bounces@mailer.example", strFolder, strFile + ".eml"));
        }

        [Fact]
        public void BouncesDeleteTheInvitedKeysInformTheInviterAndSortTheInbox()
        {
            fnInvite("row");
            fnBounceRow("row", "Bounce");
            fnInvite("ndr");
            fnMail("ndr", fnAddress("ndr"), "Delivery Status Notification", "Remote server returned #5.1.1 user unknown");
            fnInvite("body");
            fnInvite("body2");
            // One non-delivery report names two invited addresses; body2 is checked only through
            // its key at 408, since it has no mail of its own.
            fnMail("body", "Bounce Desk <bounces@mailer.example>", "Undeliverable: Quatefen Invitation", "Your message from bounces@mailer.example could not be delivered to these recipients:\r\n  " + fnAddress("body") + "\r\n  " + fnAddress("body2"));
            // only the mail in 511 and Undeliverable deletes keys
            fnInvite("delayed");
            fnMail("delayed", fnAddress("delayed"), "Delayed", "retrying #4.4.1 timeout");
            fnMail("ignore", "bounces@mailer.example", "Please IGNORE", "nothing");
            fnMail("away", "bounces@mailer.example", "Automatic reply: Quatefen Invitation", "I am away");
            fnMail("note", "bounces@mailer.example", "Hello", "just a note");
            GALVOLINService service = TestEnv.StartService();
            try
            {
                // Handled reports move to Deleted Items, under their own file names, unless a file
                // of that name is already there.
                Assert.True(TestEnv.WaitFor(() => fnIn("Deleted Items", "ndr") && fnIn("Deleted Items", "body")));
                Assert.Equal(1, Convert.ToInt32(fnNotified("row")));
                Assert.True(TestEnv.WaitFor(() => !fnKept("body2")));
                Assert.False(fnKept("row") || fnKept("ndr") || fnKept("body"));
                Assert.True(fnKept("delayed"));
                // Unhandled mail is sorted into Inbox subfolders by kind; mail of no known kind
                // stays in the Inbox.
                Assert.True(fnIn("Inbox/441", "delayed") && fnIn("Inbox/Ignore", "ignore") && fnIn("Inbox/OutOfOffice", "away") && fnIn("Inbox", "note"));
                Assert.True(TestEnv.WaitFor(() => EmailQueueTests.fnMailsTo(fnAddress("inviter"), fnAddress("row")) == 1
                    && EmailQueueTests.fnMailsTo(fnAddress("inviter"), fnAddress("ndr")) == 1 && EmailQueueTests.fnMailsTo(fnAddress("inviter"), fnAddress("body")) == 1));
            }
            finally
            {
                service.fnStopService();
            }
        }

        // A self-signed certificate (CN=exchange.mailer.example), as a default Exchange installation presents it.
        const string SelfSigned = "MIICIjCCAYugAwIBAgIUcQeqh4HHsePpeFTPDIeLAp3fVZgwDQYJKoZIhvcNAQELBQAwIjEgMB4GA1UEAwwXZXhjaGFuZ2UubWFpbGVyLmV4YW1wbGUwIBcNMjYxMjE0MDkxNjA0WhgPMjEyNjExMjAwOTE2MDRaMCIxIDAeBgNVBAMMF2V4Y2hhbmdlLm1haWxlci5leGFtcGxlMIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQDNw5QS7K6oxoiq/Uf9EkfEcHDVxNYfnIxc4K5YbzsmidNOkIieDkdk/68OFkAzhZH4fpjVNfrMZYf8Cx9yIEUXyDn5gpUv35I/0BsUHf5yyWcI29oPw4vpiA3v87dkM6f5k52W6X+xEU9iaFVC998TYIEQF/9boeIn3sim2KufrwIDAQABo1MwUTAdBgNVHQ4EFgQUvhwEPQrFeuW0AJGTPUgKMCeHRhkwHwYDVR0jBBgwFoAUvhwEPQrFeuW0AJGTPUgKMCeHRhkwDwYDVR0TAQH/BAUwAwEB/zANBgkqhkiG9w0BAQsFAAOBgQDFzwJfC97I7E5EGh4mfSqRm088QUnyueXEFPcIQseb34uJeS4eQxjFEj1i2/kxATlLHRw2U15xFBebKmBRsE5c2ylppmcjh3zFP84Dalj3oi2mqiCYYutIpBO5keUAcUc+ahMc4fVQkETCBpc+Env8H0lV8oDC2loGnYMWj9BWKA==";

        [Fact]
        public void ExchangeClientsRefuseASelfSignedCertificateAndListAFolderFullerThanTheInbox()
        {
            X509Certificate2 cert = new X509Certificate2(Convert.FromBase64String(SelfSigned));
            X509Chain chain = new X509Chain();
            chain.Build(cert);
            string strUrl = new MailClient { Username = "bounces@mailer.example", Password = "secret" }.AutodiscoverSettings("bounces@mailer.example");
            // Checked after MailClient's autodiscover and again after the cron client's login, so
            // neither may leave a callback that accepts chain errors.
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(this, cert, chain, SslPolicyErrors.RemoteCertificateChainErrors));
            KExchangeClientForCron client = new KExchangeClientForCron();
            Assert.True(client.fnAuthenticateExchangeUser("bounces@mailer.example", "secret", strUrl));
            Assert.False(ServicePointManager.ServerCertificateValidationCallback(this, cert, chain, SslPolicyErrors.RemoteCertificateChainErrors));
            FolderId folder = client.fnGetFolderByName("511");
            // File.WriteAllText creates no folders, so Inbox/511 has to exist before these two
            // lines.
            fnMail("511/one", fnAddress("one"), "Undeliverable:", "#5.1.1");
            fnMail("511/two", fnAddress("two"), "Undeliverable:", "#5.1.1");
            // The Inbox itself holds no mail, so the count must come from the folder that was
            // looked up.
            Assert.Equal(2, client.fnGetEmailsIn(folder).Count());
        }

        /// <summary>
        /// Static fields are per AppDomain, so this holds the service of whichever domain ran
        /// fnStartInDomain; DoCallBack of a static method needs no serializable target.
        /// </summary>
        static GALVOLINService serviceInDomain;

        static void fnStartInDomain()
        {
            serviceInDomain = TestEnv.StartService();
        }

        static void fnStopInDomain()
        {
            serviceInDomain.fnStopService();
        }

        [Fact]
        public void OnlyHeldInvitesOfBounceRowsAreDeletedAndAMissingPasswordIsLogged()
        {
            fnInvite("accepted", false);
            fnBounceRow("accepted", "Bounce");
            fnInvite("delivered");
            fnBounceRow("delivered", "Delivery");
            fnMail("ndr", fnAddress("delivered"), "Undeliverable:", "#5.1.1");
            string strMessage = "You need to enter a valid login id and password in the app settings";
            // The log table is shared, so the test counts before starting and waits for the count
            // to grow.
            long lLogged = Convert.ToInt64(TestEnv.Scalar("quatefen_exceptions", "SELECT COUNT(*) FROM log WHERE message=@p0", strMessage));
            // the checker reads the password from its config file, so the service runs in a domain of its own with a copy
            // of that file whose emailPassword is empty
            string strConfig = Path.Combine(strRoot, "nopassword.config");
            // Only the value is emptied: key="emailPassword" value="secret" becomes
            // key="emailPassword" value="".
            File.WriteAllText(strConfig, Regex.Replace(File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile), "(key=\"emailPassword\" value=\")[^\"]*", "$1"));
            AppDomain domain = AppDomain.CreateDomain("no password", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = strConfig });
            domain.DoCallBack(fnStartInDomain);
            try
            {
                Assert.True(TestEnv.WaitFor(() => Convert.ToInt64(TestEnv.Scalar("quatefen_exceptions", "SELECT COUNT(*) FROM log WHERE message=@p0", strMessage)) > lLogged));
                // The mailqueue pass still runs without a password: accepted is reported to its
                // inviter, yet its key stays, since it was never held.
                Assert.Equal(1, Convert.ToInt32(fnNotified("accepted")));
                // A row whose sns_response is Delivery is not treated as a bounce.
                Assert.Equal(0, Convert.ToInt32(fnNotified("delivered")));
                Assert.True(fnKept("accepted") && fnKept("delivered"));
                // Without a password the mailbox is never read, so the report stays in the Inbox.
                Assert.True(fnIn("Inbox", "ndr"));
            }
            finally
            {
                // (Mono's AppDomain.Unload hangs here; the stopped domain goes with the process)
                domain.DoCallBack(fnStopInDomain);
            }
        }
    }
}
