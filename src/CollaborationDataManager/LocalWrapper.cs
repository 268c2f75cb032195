using System;
using System.IO;
using System.Reflection;
using KHelperFunctions;

namespace CollaborationDataManager
{
    /// <summary>
    /// Workspaces in local storage: each entity's files live under
    /// storage root/workspaces/Domain/EntityID/.
    /// </summary>
    public class LocalWrapper
    {
        public string Error { get; set; }
        string strStorageRoot;

        /// <summary>
        /// strIdentity and nAccountId name the acting user, whom local storage does not check;
        /// an empty strRoot means the workspace_action_base_folder setting.
        /// </summary>
        public LocalWrapper(string strIdentity, int nAccountId, string strRoot)
        {
            strStorageRoot = strRoot != "" ? strRoot : ConfigReader.ConfigReader.fnReadWebConfigData("workspace_action_base_folder", "");
        }

        /// <summary>
        /// Copies the secured file into the entity's workspace as the file's name (the last part
        /// of collabFile.Path) + ".galvolin". False with Error set when it cannot.
        /// </summary>
        public bool fnAddFileData(string strSecuredFile, CollaborationFile collabFile, CollaborationGroup collabGroup, CollaborationEntity collabEntity, bool bOverwrite)
        {
            try
            {
                if (!File.Exists(strSecuredFile))
                {
                    Error = "Secured file not found: " + strSecuredFile;
                    return false;
                }
                string strFolder = Path.Combine(strStorageRoot, "workspaces", collabEntity.Domain, collabEntity.EntityID);
                Directory.CreateDirectory(strFolder);
                File.Copy(strSecuredFile, Path.Combine(strFolder, Path.GetFileName(collabFile.Path.Replace('\\', '/')) + ".galvolin"), bOverwrite);
                return true;
            }
            catch (Exception ex)
            {
                Error = ex.Message;
                KHelper.fnCaptureExceptionToLogs("DorriRia", "Application", MethodBase.GetCurrentMethod().ToString(), ex);
                return false;
            }
        }
    }
}
