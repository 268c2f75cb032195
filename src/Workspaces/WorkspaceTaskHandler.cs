/*
 * Polls a configured folder for workspace task files and works through them oldest first, for as
 * long as the parent service reports that it is started. Each task holds Base64 XML that names a
 * source file, an identity and Base64 JSON for the file, group and entity. fnSecureAndAddFile
 * decodes the task, and fnGetEncryptedFile secures the source into a ".galvolin" copy keyed to the
 * group. That copy is then handed to LocalWrapper.fnAddFileData. A task that fails is rewritten
 * under a Failed subfolder, and the task file is deleted in both cases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using System.Data;
using System.Reflection;
using KHelperFunctions;
using MailboxManager;
using CollaborationDataManager;
namespace DorriRia.Workspaces
{
    internal class WorkspaceTaskHandler
    {
        /// <summary>
        /// Must be set before fnFileAdd runs. If it is null, the first read of BServiceStarted
        /// throws, the outer catch swallows the exception, and the loop ends without logging
        /// anything.
        /// </summary>
        public GALVOLINService parent { get; set; }
        /// <summary>
        /// Blocks until parent.BServiceStarted turns false, so it needs a thread of its own. Each
        /// pass handles every task file present and then pauses on objEvent.
        /// </summary>
        public void fnFileAdd()
        {
            try
            {
                KHelper.fnCaptureInfoToLogs("********* Wokspace service started *********", false);
                while (parent.BServiceStarted)
                {
                    try
                    {
                        // The setting is read on every pass, so a changed base folder takes effect
                        // on the next pass. An empty setting makes the path the relative
                        // "workspace_actions", which resolves against the process's current
                        // directory.
                        string strBasePath = ConfigReader.ConfigReader.fnReadWebConfigData("workspace_action_base_folder", "");
                        strBasePath = Path.Combine(strBasePath, "workspace_actions");
                        if (Directory.Exists(strBasePath))
                        {
                            DirectoryInfo dir = new DirectoryInfo(strBasePath);
                            // Sorting by creation time handles older tasks first. GetFiles lists
                            // only the top level, so entries already moved into Failed are not
                            // picked up again.
                            FileInfo[] files = dir.GetFiles().OrderBy(p => p.CreationTime).ToArray();
                            if (files.Length > 0)
                            {
                                for (int index = 0; index < files.Length; index++)
                                {
                                    string strFilePath = files[index].FullName;
                                    if ((files[index].Attributes & FileAttributes.Directory) != FileAttributes.Directory)
                                    {
                                        KHelper.fnCaptureInfoToLogs("Got a task to be done for workspaces, file : " + strFilePath, false);
                                        // A read error here jumps to the per-pass catch and skips
                                        // the rest of this pass. The same file is tried again on
                                        // the next pass.
                                        string strFileContents = File.ReadAllText(strFilePath);
                                        // An empty task file is neither processed nor deleted, so
                                        // it is read again on every pass.
                                        if (!string.IsNullOrEmpty(strFileContents))
                                        {
                                            if (!fnSecureAndAddFile(strFileContents))
                                            {
                                                string strFile = "", strReason = "";
                                                // The failed record keeps the untouched task text in
                                                // "content", and its "retries" count starts at "0".
                                                strFile = (new XElement("failed_task", new XElement("retries", "0"),
                                                            new XElement("failure_reason", strReason),
                                                            new XElement("content", strFileContents))).ToString();
                                                string strFileName = Path.GetFileName(strFilePath);
                                                // For example, a base of D:\data\workspace_actions
                                                // and a task named t1.xml give
                                                // D:\data\workspace_actions\Failed\t1.xml.
                                                string failurePath = strBasePath.TrimEnd('\\') + "\\Failed";
                                                if (!Directory.Exists(failurePath))
                                                {
                                                    Directory.CreateDirectory(failurePath);
                                                }
                                                File.WriteAllText(failurePath + "\\" + strFileName, strFile);
                                                // The original is deleted only after the failed copy
                                                // is written. If that write throws, the task stays
                                                // in place and is retried.
                                                File.Delete(strFilePath);
                                            }
                                            else
                                            {
                                                File.Delete(strFilePath);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        KHelper.fnCaptureInfoToLogs("Ignoring entry as it is a directory. Path : " + strFilePath, false);
                                    }


                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        KHelper.fnCaptureInfoToLogs("Ecrption in loop, ex : " + ex.Message, false);
                    }
                    // The event starts unsignaled, so this is a 500 ms pause between passes unless
                    // something sets objEvent first.
                    objEvent.WaitOne(500);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns false on any decoding, parsing, securing or adding failure, and it never throws.
        /// Its caller relies on the result alone to decide whether the task goes to Failed.
        /// </summary>
        bool fnSecureAndAddFile(string strContents)
        {
            bool bResult = true;
            try
            {
                XmlDocument xmlEmailDoc = new XmlDocument();
                // The whole task file is one Base64 string of UTF-8 XML.
                string strXml = Encoding.UTF8.GetString(Convert.FromBase64String(strContents));
                KHelper.fnCaptureInfoToLogs("Loading the xml.", false);
                xmlEmailDoc.LoadXml(strXml);
                string strCollabFile = "";
                string strGroupJson = "";
                string strEntityJson = "";
                string strSourceFile = "";
                string strIdentity = "";
                // collab_file, collab_group and collab_entity are themselves Base64 and are
                // decoded here. src_path and identity are used as plain text. A missing element
                // leaves its string empty.
                XmlNode node = xmlEmailDoc.DocumentElement.SelectSingleNode("collab_file");
                if (node != null)
                {
                    strCollabFile = node.InnerText;
                    strCollabFile = (Encoding.UTF8.GetString(Convert.FromBase64String(strCollabFile)));
                }
                XmlNode collabGroup = xmlEmailDoc.DocumentElement.SelectSingleNode("collab_group");
                if (collabGroup != null)
                {
                    strGroupJson = collabGroup.InnerText;
                    strGroupJson = Encoding.UTF8.GetString(Convert.FromBase64String(strGroupJson));
                }
                XmlNode collabEntity = xmlEmailDoc.DocumentElement.SelectSingleNode("collab_entity");
                if (collabEntity != null)
                {
                    strEntityJson = collabEntity.InnerText;
                    strEntityJson = Encoding.UTF8.GetString(Convert.FromBase64String(strEntityJson));
                }
                XmlNode srcFile = xmlEmailDoc.DocumentElement.SelectSingleNode("src_path");
                if (srcFile != null)
                {
                    strSourceFile = srcFile.InnerText;
                }
                XmlNode identity = xmlEmailDoc.DocumentElement.SelectSingleNode("identity");
                if (identity != null)
                {
                    strIdentity = identity.InnerText;
                }
                CollaborationFile collabFile = new CollaborationFile();
                collabFile.setJSON(strCollabFile, "", true);
                CollaborationGroup collabGrp = new CollaborationGroup();
                collabGrp.setGroupJson(strGroupJson);
                CollaborationEntity collabEntityObj = new CollaborationEntity();
                // An empty entity string, for example when collab_entity is missing, is rejected
                // by JObject.Parse. The method then ends in the catch and returns false.
                Newtonsoft.Json.Linq.JToken jEntityToken = Newtonsoft.Json.Linq.JObject.Parse(strEntityJson);
                // The other fields are read only when EntityURL exists. If DomainId, Id or Name is
                // absent, ToString on the null token throws and the method returns false.
                if (jEntityToken != null && jEntityToken["EntityURL"] != null)
                {
                    collabEntityObj.EntityUrl = (jEntityToken["EntityURL"]).ToString();
                    collabEntityObj.Domain = (jEntityToken["DomainId"]).ToString();
                    collabEntityObj.EntityID = (jEntityToken["Id"]).ToString();
                    collabEntityObj.Name = (jEntityToken["Name"]).ToString();
                }
                KHelper.fnCaptureInfoToLogs("Encrypting the file " + strSourceFile, false);
                // For example, a collabFile.Path of C:\a\b.docx gives "b.docx". A path with no
                // backslash gives LastIndexOf -1, so the start index is 0 and the whole path is
                // kept.
                string strFileName = collabFile.Path.Substring(collabFile.Path.LastIndexOf("\\") + 1);
                // The add below runs only on a file that was secured.
                bool bEncrypted = fnGetEncryptedFile(strSourceFile, collabGrp, strFileName, strSourceFile + ".galvolin");
                LocalWrapper lw = new LocalWrapper(strIdentity, 0, "");
                KHelper.fnCaptureInfoToLogs("Adding file to workspaces. " + strSourceFile, false);
                // Because of the short-circuit, fnAddFileData is not called at all when securing
                // failed.
                bool bSuccess = bEncrypted && lw.fnAddFileData(strSourceFile + ".galvolin", collabFile, collabGrp, collabEntityObj, true);
                // The encrypted copy is removed only once the add succeeded; the source is gone by then.
                if (bSuccess)
                {
                    File.Delete(strSourceFile + ".galvolin");
                }
                else
                {
                    bResult = false;
                    // lw.Error is reported only when the add itself failed. Otherwise the message
                    // names the securing step.
                    KHelper.fnCaptureInfoToLogs("Error while adding the file, Error : " + (bEncrypted ? lw.Error : "the file could not be secured"), false);
                }
            }
            catch (Exception ex)
            {
                KHelper.fnCaptureInfoToLogs("Exception while adding the file, Error : " + ex.Message, false);
                bResult = false;
            }
            return bResult;
        }
        /// <summary>
        /// Produces strDestinationFile and deletes strSourceFile only when fnSecure reports
        /// API_SUCCESS. Returns false on any other status or exception, and leaves the source in
        /// place in those cases.
        /// </summary>
        static internal bool fnGetEncryptedFile(string strSourceFile, CollaborationGroup collabGroup, string strFileName, string strDestinationFile)
        {
            bool returnStatus = false;
            try
            {

                List<string> aReceivers = new List<string>();
                for (int iCount = 0; iCount < collabGroup.Members.Count; iCount++)
                {
                    aReceivers.Add(collabGroup.Members[iCount].Identity.Trim().ToLower());
                }
                aReceivers.Add(collabGroup.Owner.Trim().ToLower());
                // A fresh GUID is drawn on every call, so securing the same source twice gives two
                // different ids.
                string strGALVOLINId = Guid.NewGuid().ToString();
                GALVOLIN.GALVOLINFile objGALVOLINFile = new GALVOLIN.GALVOLINFile();
                // The only user added is the group itself: its GroupID as EmailId, its decoded
                // EncryptionKey as the key, and ownership marked. Access is therefore tied to the
                // group's key.
                GALVOLIN.QuatefenUser NewUser = new GALVOLIN.QuatefenUser();
                NewUser.EmailId = collabGroup.GroupID;
                NewUser.AsymmKey = KHelper.fnConvertFromBase64(collabGroup.EncryptionKey);
                NewUser.Owner = true;
                NewUser.OriginalOwner = collabGroup.Owner;
                NewUser.BlockReplyForward = 0;
                NewUser.ForceConfirm = false;
                NewUser.Revocable = false;
                objGALVOLINFile.fnAddUser(NewUser);

                //Adding main file to the GALVOLIN file.
                GALVOLIN.SecuredDocument ItemToEncrypt = new GALVOLIN.SecuredDocument();
                ItemToEncrypt.Name = strFileName;
                ItemToEncrypt.Type = GALVOLIN.GXKFILETYPE.REGULAR;
                ItemToEncrypt.SourcePath = strSourceFile;
                ItemToEncrypt.GALVOLINId = strGALVOLINId;
                //Set the destination path.
                objGALVOLINFile.GALVOLINPath = strDestinationFile;
                //Add the main file to GALVOLIN File
                objGALVOLINFile.fnAddDocument(ItemToEncrypt);
                //Encrypt the GALVOLIN file

                int iRetStatus = 0;
                if (objGALVOLINFile.fnSecure(ref iRetStatus) != GALVOLIN.APISTATUS.API_SUCCESS)
                {
                    //Error occurred. Return Failure.
                    return false;
                }
                else
                {
                    returnStatus = true;

                    try
                    {
                        // A failed delete is ignored, so the result stays true even if the source
                        // file remains.
                        File.Delete(strSourceFile);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a null group or a malformed Base64 key, is logged here
                // and the method returns false.
                KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                returnStatus = false;
            }
            return returnStatus;
        }


        /// <summary>
        /// Waited on with a 500 ms timeout at the end of each polling pass in fnFileAdd.
        /// </summary>
        AutoResetEvent objEvent = new AutoResetEvent(false);
    }
}
