using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using KHelperFunctions;

namespace GALVOLIN
{
    /// <summary>
    /// Builds a secured (.galvolin) file: the documents added are encrypted for the users added.
    /// Layout written by fnSecure, all binary values base64:
    /// &lt;galvolin&gt;
    ///   &lt;user id="EmailId" owner=".." original_owner=".." block_reply_forward=".." force_confirm=".." revocable=".."&gt;
    ///     the AES key encrypted with the user's RSA public key (OAEP SHA-1)&lt;/user&gt; ...
    ///   &lt;document id="GALVOLINId" name="Name" type="REGULAR" iv="AES IV"&gt;
    ///     the document's bytes encrypted with AES-256-CBC, PKCS7 padding&lt;/document&gt; ...
    /// &lt;/galvolin&gt;
    /// One fresh AES key per fnSecure, a fresh IV per document. A user's AsymmKey is the RSA
    /// public key as RSA XML (RSACryptoServiceProvider.ToXmlString(false)).
    /// </summary>
    public class GALVOLINFile
    {
        public string GALVOLINPath { get; set; }
        List<QuatefenUser> lstUsers = new List<QuatefenUser>();
        List<SecuredDocument> lstDocuments = new List<SecuredDocument>();

        public void fnAddUser(QuatefenUser objUser)
        {
            lstUsers.Add(objUser);
        }

        public void fnAddDocument(SecuredDocument objDocument)
        {
            lstDocuments.Add(objDocument);
        }

        /// <summary>
        /// Writes GALVOLINPath. nError gets 0 on success, 2 (file not found) when a source file
        /// is missing, or the HResult of the failure when a user's key cannot be used.
        /// </summary>
        public APISTATUS fnSecure(ref int nError)
        {
            nError = 0;
            if (lstDocuments.Any(d => !File.Exists(d.SourcePath)))
            {
                nError = 2;
                return APISTATUS.API_FILE_NOT_FOUND;
            }
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.GenerateKey();
                XElement xRoot = new XElement("galvolin");
                try
                {
                    foreach (QuatefenUser objUser in lstUsers)
                    {
                        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                        {
                            rsa.FromXmlString(objUser.AsymmKey);
                            xRoot.Add(new XElement("user", new XAttribute("id", objUser.EmailId ?? ""),
                                new XAttribute("owner", objUser.Owner), new XAttribute("original_owner", objUser.OriginalOwner ?? ""),
                                new XAttribute("block_reply_forward", objUser.BlockReplyForward),
                                new XAttribute("force_confirm", objUser.ForceConfirm), new XAttribute("revocable", objUser.Revocable),
                                Convert.ToBase64String(rsa.Encrypt(aes.Key, true))));
                        }
                    }
                }
                catch (Exception ex)
                {
                    KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "Unusable user key.");
                    nError = ex.HResult;
                    return APISTATUS.API_INVALID_KEY;
                }
                foreach (SecuredDocument objDocument in lstDocuments)
                {
                    aes.GenerateIV();
                    byte[] aData = File.ReadAllBytes(objDocument.SourcePath);
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        xRoot.Add(new XElement("document", new XAttribute("id", objDocument.GALVOLINId ?? ""),
                            new XAttribute("name", objDocument.Name ?? ""), new XAttribute("type", objDocument.Type),
                            new XAttribute("iv", Convert.ToBase64String(aes.IV)),
                            Convert.ToBase64String(encryptor.TransformFinalBlock(aData, 0, aData.Length))));
                    }
                }
                xRoot.Save(GALVOLINPath);
            }
            return APISTATUS.API_SUCCESS;
        }
    }
}
