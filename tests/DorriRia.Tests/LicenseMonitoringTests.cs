using System;
using System.Configuration;
using System.Reflection;
using MySql.Data.MySqlClient;
using Xunit;

namespace DorriRia.Tests
{
    /// <summary>
    /// The run fires only at 00:01 UTC, so its steps are called in the order fnExecuteLicenseMonitoring
    /// calls them; the service then sends the notices they queued.
    /// </summary>
    public class LicenseMonitoringTests : IDisposable
    {
        readonly string strId = Guid.NewGuid().ToString("N");

        static object Q(string strSql, params object[] args)
        {
            return TestEnv.Scalar("quatefen", strSql, args);
        }

        // Inserts one row and returns its id.
        static long Id(string strSql, params object[] args)
        {
            // Both statements go in one call, so LAST_INSERT_ID reads this insert's id on the same
            // connection.
            return Convert.ToInt64(Q(strSql + "; SELECT LAST_INSERT_ID()", args));
        }

        long fnUser(string strName, long lOwner)
        {
            return Id("INSERT INTO user_master (email1, owner_id, company_name) VALUES (@p0, @p1, @p0)", strName + "-" + strId + "@lm.example", lOwner);
        }

        static long fnLicense(long lUser, int nDaysAgo, int nDays, int nUsers, int nReminderSent)
        {
            // start_date is nDaysAgo days back, so the licence ends in nDays - nDaysAgo days: 30 -
            // 40 = -10 (lapsed), 105 - 100 = 5 (near expiry), 365 - 1 = 364.
            return Id("INSERT INTO corp_license (user_master_id, users, start_date, days, reminder_sent) VALUES (@p0, @p1, DATE_SUB(NOW(), INTERVAL @p2 DAY), @p3, @p4)", lUser, nUsers, nDaysAgo, nDays, nReminderSent);
        }

        long fnKey(string strName, int nKeyType, int nValidDays, long lLicense = 0)
        {
            // Every key gets a license_keys row, and keys made without lLicense are linked to
            // license_id 0.
            long lKey = Id("INSERT INTO keysdata (email, key_type, validto) VALUES (@p0, @p1, DATE_ADD(NOW(), INTERVAL @p2 DAY))", strName + "-" + strId + "@lm.example", nKeyType, nValidDays);
            TestEnv.Exec("quatefen", "INSERT INTO license_keys (license_id, keys_id) VALUES (@p0, @p1)", lLicense, lKey);
            return lKey;
        }

        public void Dispose()
        {
            // Links and licences go before the keysdata and user_master rows they point at;
            // "%-<id>%" matches both the emails and the mail bodies.
            foreach (string strSql in new[] { "license_keys WHERE keys_id IN (SELECT keys_id FROM keysdata WHERE email LIKE @p0)",
                "individual_license WHERE keys_id IN (SELECT keys_id FROM keysdata WHERE email LIKE @p0)", "keysdata WHERE email LIKE @p0",
                "corp_license WHERE user_master_id IN (SELECT user_master_id FROM user_master WHERE email1 LIKE @p0)",
                "user_master WHERE email1 LIKE @p0", "audit_log WHERE email LIKE @p0", "mailqueue WHERE body LIKE @p0" })
            {
                TestEnv.Exec("quatefen", "DELETE FROM " + strSql, "%-" + strId + "%");
            }
        }

        [Fact]
        public void DailyRunDoesEachStepOnItsRowsAndTheNoticesArriveAsMail()
        {
            // dist has owner 0, res sits under dist, and both customers sit under res, so notices
            // should reach both levels above the customers.
            long lReseller = fnUser("res", fnUser("dist", 0));
            long lCustomer = fnUser("cust", lReseller);
            // Lapsed 10 days ago with its reminder already sent. lNext has only 1 seat, so exactly
            // one of the two keys can move to it.
            long lExpired = fnLicense(lCustomer, 40, 30, 5, 1);
            long lNext = fnLicense(lCustomer, 1, 365, 1, 0);
            long lKey1 = fnKey("k1", 0, 0, lExpired), lKey2 = fnKey("k2", 0, 0, lExpired);
            long lNear = fnLicense(fnUser("cust2", lReseller), 100, 105, 5, 0);
            long lHealed = fnKey("k3", 0, 0, lNear);
            // A free key (key_type 1) whose validity ended a day ago.
            long lFree = fnKey("free", 1, -1);
            long lTrial = fnKey("trial", 0, 0);
            // A 14-day trial that started 20 days ago, so it ran out 6 days ago.
            TestEnv.Exec("quatefen", "INSERT INTO individual_license (keys_id, product_id, start_date, days) VALUES (@p0, 16, DATE_SUB(NOW(), INTERVAL 20 DAY), 14)", lTrial);

            LicenseMonitoring monitoring = new LicenseMonitoring();
            // The steps are not public, so they are reached by reflection.
            Func<string, MethodInfo> fnStep = s => typeof(LicenseMonitoring).GetMethod(s, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            using (MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings["quatefendb"].ConnectionString))
            {
                connection.Open();
                // Same order as fnExecuteLicenseMonitoring: corporate licences, then individual
                // accounts, then trial expiry, which takes no connection.
                fnStep("fnPerformLicenseMonitoring").Invoke(monitoring, new object[] { connection });
                fnStep("fnPerformLicenseMonitoringForIndividualAccounts").Invoke(monitoring, new object[] { connection });
            }
            fnStep("fnPerformTrialLicenseExpiry").Invoke(monitoring, null);

            // The expired licence hands as many keys as the next one has seats, and turns inactive with the rest.
            Assert.Equal(1, Convert.ToInt32(Q("SELECT status FROM corp_license WHERE license_id=@p0", lExpired)));
            long lMoved = Convert.ToInt64(Q("SELECT keys_id FROM license_keys WHERE license_id=@p0", lNext));
            Assert.Contains(lMoved, new[] { lKey1, lKey2 });
            Assert.Equal("Active", Q("SELECT status FROM keysdata WHERE keys_id=@p0", lMoved));
            Assert.Equal("Inactive", Q("SELECT status FROM keysdata WHERE keys_id=@p0", lMoved == lKey1 ? lKey2 : lKey1));
            // Key validity follows the active licence; the near-expiry licence is flagged.
            Assert.NotNull(Q("SELECT k.keys_id FROM keysdata k, corp_license c WHERE k.keys_id=@p0 AND c.license_id=@p1 AND k.validfrom=c.start_date"
                + " AND k.validto=TIMESTAMP(DATE(DATE_ADD(c.start_date, INTERVAL c.days DAY)), '23:59:59')", lHealed, lNear));
            Assert.Equal(1, Convert.ToInt32(Q("SELECT reminder_sent FROM corp_license WHERE license_id=@p0", lNear)));
            // The lapsed free key gets another year; on the 1st free keys get 10 invites.
            Assert.True(Convert.ToDateTime(Q("SELECT validto FROM keysdata WHERE keys_id=@p0", lFree)) > DateTime.Now.AddDays(364));
            // The expected value depends on the day the test runs.
            Assert.Equal(DateTime.Now.Day == 1 ? 10 : 0, Convert.ToInt32(Q("SELECT invite_count_left_this_month_for_free_account FROM keysdata WHERE keys_id=@p0", lFree)));
            // The expired trial is deleted with its audit entry.
            Assert.Null(Q("SELECT keys_id FROM individual_license WHERE keys_id=@p0", lTrial));
            Assert.Equal("Expire Trial license", Q("SELECT action FROM audit_log WHERE email=@p0", "trial-" + strId + "@lm.example"));

            GALVOLINService service = TestEnv.StartService();
            try
            {
                foreach (string strTo in new[] { "dist-" + strId, "res-" + strId })
                {
                    // Exactly one of each per address: the lapsed licence gives the notice and the
                    // near-expiry one gives the reminder.
                    Assert.True(TestEnv.WaitFor(() => EmailQueueTests.fnMailsTo(strTo, "License Expiry Notice") == 1 && EmailQueueTests.fnMailsTo(strTo, "License Expiry Reminder") == 1));
                }
                // The sales copies are sent as well.
                Assert.True(TestEnv.WaitFor(() => Q("SELECT mailqueueid FROM mailqueue WHERE body LIKE @p0 LIMIT 1", "%-" + strId + "%") == null));
            }
            finally
            {
                service.fnStopService();
            }
        }
    }
}
