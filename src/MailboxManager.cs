using System;
using System.IO;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using MySql.Data.MySqlClient;

namespace MailboxManager
{
    /// <summary>
    /// Imports files stored in S3 as mail entries of the mail database.
    /// </summary>
    public class MailboxManager
    {
        public string strError = "";

        /// <summary>
        /// Downloads the object strKey of strBucket into strTempFile, keeps it under
        /// strEmailDataFolderRoot/identity/ (identity = first segment of the key) and records it in
        /// gwa_entries. False with strError set when the object is missing or anything else fails;
        /// the caller logs strError.
        /// </summary>
        public bool writeGWAEntryFromS3(string strKey, string strLoginID, string strPassword, string strBucket, string strRegionName, string strTempFile, DateTime dtCreated, string strEmailDataFolderRoot, MySqlConnection connectionMailDB, MySqlConnection connectionMain)
        {
            bool bSuccess = false;
            strError = "";
            try
            {
                RegionEndpoint region = (RegionEndpoint)typeof(RegionEndpoint).GetField(strRegionName).GetValue(null);
                using (AmazonS3Client s3Client = new AmazonS3Client(strLoginID, strPassword, region))
                using (GetObjectResponse response = s3Client.GetObject(strBucket, strKey))
                {
                    response.WriteResponseStreamToFile(strTempFile);
                }

                string strIdentity = strKey.TrimStart('/').Split('/')[0];
                string strFolder = Path.Combine(strEmailDataFolderRoot, strIdentity);
                Directory.CreateDirectory(strFolder);
                string strPath = Path.Combine(strFolder, Path.GetFileName(strKey));
                File.Copy(strTempFile, strPath, true);

                MySqlCommand cmd = new MySqlCommand("INSERT INTO gwa_entries(s3_key, identity, created, path) VALUES(@s3_key, @identity, @created, @path);", connectionMailDB);
                cmd.Parameters.AddWithValue("@s3_key", strKey);
                cmd.Parameters.AddWithValue("@identity", strIdentity);
                cmd.Parameters.AddWithValue("@created", dtCreated);
                cmd.Parameters.AddWithValue("@path", strPath);
                cmd.ExecuteNonQuery();
                bSuccess = true;
            }
            catch (Exception ex)
            {
                strError = "DorriRia - MailboxManager - Unable to import " + strKey + " from " + strBucket + ": " + ex.Message;
            }
            return bSuccess;
        }
    }
}
