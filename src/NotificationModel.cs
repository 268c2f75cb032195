/*
 * Plain holders linking a key identifier to an email address, to a key type, or to a key type plus
 * a decryption file name; each constructor copies its arguments into public settable properties
 * without checking them.
 */
namespace DorriRia
{
    internal class KKeyEmailPair
    {
        public string strKeysID { get; set; }
        public string strEmail { get; set; }

        public KKeyEmailPair(string KeysID, string Email)
        {
            strKeysID = KeysID;
            strEmail = Email;
        }
    }
    internal class KKeyTypePair
    {
        public string strKeysID { get; set; }
        public string strKeyType { get; set; }

        public KKeyTypePair(string KeysID, string KeyType)
        {
            strKeysID = KeysID;
            strKeyType = KeyType;
        }
    }

    /// <summary>
    /// Carries the same pair as KKeyTypePair together with one more value, the decryption file
    /// name.
    /// </summary>
    internal class KKeyDetails
    {
        public string strKeysID { get; set; }
        public string strKeyType { get; set; }
        public string strDecryptionFileName { get; set; }

        public KKeyDetails(string KeysID, string KeyType, string DecryptionFileName)
        {
            strKeysID = KeysID;
            strKeyType = KeyType;
            strDecryptionFileName = DecryptionFileName;
        }
    }
}
