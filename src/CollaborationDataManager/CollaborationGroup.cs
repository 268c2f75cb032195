using System.Collections.Generic;
using Newtonsoft.Json;

namespace CollaborationDataManager
{
    /// <summary>
    /// A workspace group, filled from its JSON:
    /// {"GroupID":..,"Owner":..,"EncryptionKey":..,"Members":[{"Identity":..}]}.
    /// EncryptionKey is base64 of the group's RSA public key as RSA XML.
    /// </summary>
    public class CollaborationGroup
    {
        public string GroupID { get; set; }
        public string Owner { get; set; }
        public string EncryptionKey { get; set; }
        public List<CollaborationMember> Members { get; set; }

        public void setGroupJson(string strJson)
        {
            JsonConvert.PopulateObject(strJson, this);
        }
    }

    public class CollaborationMember
    {
        public string Identity { get; set; }
    }
}
