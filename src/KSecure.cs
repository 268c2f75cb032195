using System;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using KHelperFunctions;

namespace KSecure
{
    /// <summary>
    /// AES-256-CBC (PKCS7) with the SHA-256 of the UTF-8 key string as key; the output is
    /// base64 of a random 16-byte IV followed by the cipher text of the UTF-8 plain text.
    /// </summary>
    public static class SymmIOS
    {
        public static string Encrypt(string strPlain, string strKey)
        {
            using (Aes aes = fnCreateAes(strKey))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] bytePlain = Encoding.UTF8.GetBytes(strPlain);
                return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(bytePlain, 0, bytePlain.Length)).ToArray());
            }
        }

        /// <summary>
        /// Sets strOutput to the plain text; leaves it as it is when strCipher cannot be decrypted.
        /// </summary>
        public static void Decrypt(string strCipher, string strKey, ref string strOutput)
        {
            try
            {
                byte[] byteCipher = Convert.FromBase64String(strCipher);
                using (Aes aes = fnCreateAes(strKey))
                {
                    aes.IV = byteCipher.Take(16).ToArray();
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        strOutput = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(byteCipher, 16, byteCipher.Length - 16));
                    }
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureExceptionToLogs("DorriRia - KSecure", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
            }
        }

        private static Aes fnCreateAes(string strKey)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(strKey));
            }
            return aes;
        }
    }

    public static class Constants
    {
        public const string HYBRIDEMAILKEY = "DorriRia-hybrid-email-key";
        public const string IOSEXCHANGE = "DorriRia-ios-exchange-key";
    }
}
