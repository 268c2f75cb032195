using System;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;

namespace KHelperFunctions
{
    public static class KHelper
    {
        // Seven worker threads log at once, so every write to the file takes this lock.
        private static readonly object objLogLock = new object();
        // Beside the program, not the working folder (under mono-service that is /).
        private static readonly string strLogFile = Path.Combine(Path.GetDirectoryName(typeof(KHelper).Assembly.Location), "DorriRia.log");

        /// <summary>
        /// Appends a time-stamped line to DorriRia.log, marked ERROR when bError is set and
        /// prefixed by strSource when one is given. Never throws.
        /// </summary>
        public static void fnCaptureInfoToLogs(string strMessage, bool bError = false, string strSource = "")
        {
            try
            {
                string strLine = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + (bError ? " ERROR " : " ")
                    + (string.IsNullOrEmpty(strSource) ? "" : strSource + ": ") + strMessage + Environment.NewLine;
                lock (objLogLock)
                {
                    File.AppendAllText(strLogFile, strLine);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Logs the exception and message to DorriRia.log and as a row of quatefen_exceptions.log,
        /// which NotificationsSender.fnSendExceptionNotification counts each hour. Never throws,
        /// as it is called inside catch blocks.
        /// </summary>
        public static void fnCaptureExceptionToLogs(string strSource, string strLogName, string strMethod, Exception ex, string strMessage = "", string strExtra = "")
        {
            string strText = (strMessage + " " + ex).Trim();
            fnCaptureInfoToLogs(strMethod + " " + strText + " " + strExtra, true, strSource);
            try
            {
                using (MySqlConnection connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefenexceptionsdb")))
                {
                    connection.Open();
                    MySqlCommand cmd = new MySqlCommand("INSERT INTO log (source, log_name, method, message, extra, created) VALUES (@source, @log_name, @method, @message, @extra, NOW())", connection);
                    cmd.Parameters.AddWithValue("@source", strSource);
                    cmd.Parameters.AddWithValue("@log_name", strLogName);
                    cmd.Parameters.AddWithValue("@method", strMethod);
                    cmd.Parameters.AddWithValue("@message", strText);
                    cmd.Parameters.AddWithValue("@extra", strExtra);
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                fnCaptureInfoToLogs("Cannot log the exception to the database: " + e.Message, true, strSource);
            }
        }

        /// <summary>
        /// A date as the data reader's ToString gives it (current culture).
        /// </summary>
        public static DateTime fnConvertToDateTimeAsDateTime(string strDate)
        {
            return DateTime.Parse(strDate);
        }

        public static string fnConvertToBase64(string strText)
        {
            return Convert.ToBase64String(Encoding.Default.GetBytes(strText));
        }

        public static string fnConvertFromBase64(string strBase64)
        {
            return Encoding.Default.GetString(Convert.FromBase64String(strBase64));
        }

        public static string fnConvertFromBase64ForUTF8(string strBase64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(strBase64));
        }
    }

    public static class KValidation
    {
        /// <summary>
        /// True when the whole text is one email address (name@domain.tld).
        /// </summary>
        public static bool ValidateEmail(string strEmail)
        {
            return strEmail != null && Regex.IsMatch(strEmail, @"^[\w.'+-]+@([\w-]+\.)+[A-Za-z]{2,}$");
        }
    }

    /// <summary>
    /// Builds a parameter document such as &lt;parameters&gt;&lt;entry&gt;..&lt;/entry&gt;&lt;/parameters&gt;.
    /// </summary>
    public class KParameterXmlGenerator
    {
        private readonly StringBuilder sbParameters = new StringBuilder();

        /// <summary>
        /// Adds &lt;strName&gt;strValue&lt;/strName&gt;, the value in a CDATA section when bCData is
        /// set, else XML-escaped.
        /// </summary>
        public void fnAddParameter(string strName, string strValue, bool bCData)
        {
            sbParameters.Append("<" + strName + ">" + (bCData ? "<![CDATA[" + strValue + "]]>" : SecurityElement.Escape(strValue)) + "</" + strName + ">");
        }

        /// <summary>
        /// The parameters inside a strRootName element, after an XML declaration when bDeclaration is set.
        /// </summary>
        public string fnGetXml(string strRootName, bool bDeclaration)
        {
            return (bDeclaration ? "<?xml version=\"1.0\" encoding=\"utf-8\"?>" : "") + "<" + strRootName + ">" + sbParameters + "</" + strRootName + ">";
        }
    }
}
