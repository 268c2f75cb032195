using System;
using Newtonsoft.Json;

namespace CollaborationDataManager
{
    /// <summary>
    /// A file of a workspace, filled from its JSON, e.g. {"Path":"Projects\\report.pdf"}.
    /// </summary>
    public class CollaborationFile
    {
        public string Path { get; set; }

        /// <summary>
        /// Fills the members from strJson; Path is strDefaultPath when the JSON has none.
        /// Bad JSON throws when bThrowOnError, else leaves the defaults.
        /// </summary>
        public void setJSON(string strJson, string strDefaultPath, bool bThrowOnError)
        {
            Path = strDefaultPath;
            try
            {
                JsonConvert.PopulateObject(strJson, this);
            }
            catch (Exception)
            {
                if (bThrowOnError)
                {
                    throw;
                }
            }
        }
    }
}
