/*
 * Opens a new MySQL connection for every call to one of three databases named in App.config, binds
 * the arguments as @p0, @p1, … in order, and disposes the connection once the command ends. Test
 * parallelization is turned off for the assembly, so tests sharing these databases, the maildir
 * and the service never run at once.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorriRia.Tests
{
    /// <summary>
    /// Shared helpers: SQL on the three databases of App.config, polling, the SMTP stand-in's maildir and the
    /// service's own start.
    /// </summary>
    internal static class TestEnv
    {
        public const string SmtpMaildir = "/tmp/dorriria/smtp";

        static MySqlCommand fnCommand(MySqlConnection connection, string sql, object[] args)
        {
            MySqlCommand cmd = new MySqlCommand(sql, connection);
            for (int i = 0; i < args.Length; i++)
            {
                // Arguments bind by position: Exec(db, "... @p0 ... @p1", a, b) gives @p0 = a and
                // @p1 = b.
                cmd.Parameters.AddWithValue("@p" + i, args[i]);
            }
            return cmd;
        }

        static MySqlConnection fnOpen(string db)
        {
            // Any name other than quatefen and quatefenmails maps to quatefenexceptionsdb, as
            // "quatefen_exceptions" does.
            string name = db == "quatefen" ? "quatefendb" : db == "quatefenmails" ? "quatefenmaildb" : "quatefenexceptionsdb";
            MySqlConnection connection = new MySqlConnection(ConfigurationManager.ConnectionStrings[name].ConnectionString);
            connection.Open();
            return connection;
        }

        public static int Exec(string db, string sql, params object[] args)
        {
            using (MySqlConnection connection = fnOpen(db))
            {
                return fnCommand(connection, sql, args).ExecuteNonQuery();
            }
        }

        public static object Scalar(string db, string sql, params object[] args)
        {
            using (MySqlConnection connection = fnOpen(db))
            {
                object value = fnCommand(connection, sql, args).ExecuteScalar();
                // DBNull becomes null, so callers test == null for both a NULL value and no row at
                // all.
                return value == DBNull.Value ? null : value;
            }
        }

        /// <summary>
        /// Polls every 250 ms until cond holds or the time runs out, then checks once more, so a
        /// condition met during the last sleep still counts.
        /// </summary>
        public static bool WaitFor(Func<bool> cond, int seconds = 30)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                if (cond())
                {
                    return true;
                }
                Thread.Sleep(250);
            }
            return cond();
        }

        public static List<string> SentMails()
        {
            string strNew = Path.Combine(SmtpMaildir, "new");
            // Returns the text of each file in the maildir's new folder, or an empty list while
            // that folder does not exist.
            return Directory.Exists(strNew) ? Directory.GetFiles(strNew).Select(File.ReadAllText).ToList() : new List<string>();
        }

        /// <summary>
        /// Starts through fnStartService, and the caller must call fnStopService, as every test
        /// does in finally.
        /// </summary>
        public static GALVOLINService StartService()
        {
            GALVOLINService service = new GALVOLINService();
            service.fnStartService();
            return service;
        }
    }
}
