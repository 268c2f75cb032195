using System;
using System.Linq;
using System.Xml;
using KHelperFunctions;
namespace DorriRia
{
	/// <summary>Arguments to pass the data from the comm object back to the Form object</summary>
	/// <remarks>
	///   <para>This object contains the data retrieved from the web 
	///   service.</para> 
	/// </remarks>
	
	public class KCommEventArgs : EventArgs
	{

		/// <summary>result text from the call.</summary>
		/// <remarks>
		///   <para>This object's string contains the actual call 
		///   result.</para> 
		/// </remarks>
		public string m_strResultData;

		/// <summary>true of the request was successful.</summary>
		/// <remarks>
		///   <para>This object's boolean 
		///   contains the success flag.</para> 
		/// </remarks>
		public bool m_bResult;

		/// <summary>message text from the call.</summary>
		/// <remarks>
		///   <para>This object's string contains the message 
		///   result.</para> 
		/// </remarks>
		public string m_strMessage;
        /// <summary>
        /// This function parses each of the input string to get the result content containing the above information
        /// </summary>
        /// <param name="strResult"></param>
        public void fnParseResult(string strResult)
        {
            //we will do a very thorough error checking to provide better error handling
            m_bResult = false;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(strResult);
                // Only the exact text "false" marks failure; "False", "0" or an empty element
                // count as success. The first "result" element anywhere in the document is used,
                // and a missing one throws, which the catch turns into failure.
                if (xmldoc.GetElementsByTagName("result")[0].InnerText == "false")
                {
                    m_bResult = false;
                }
                else
                {
                    m_bResult = true;
                }
                // A missing message or data element throws after m_bResult was set true; the catch
                // resets it, but fields already assigned keep their new values.
                m_strMessage = xmldoc.GetElementsByTagName("message")[0].InnerText;

                // InnerXml keeps the child markup of the data element, not just its text.
                m_strResultData = xmldoc.GetElementsByTagName("data")[0].InnerXml;
            }
            catch (Exception e)
            {
                // A reply without its result, message or data is no success.
                m_bResult = false;
                KHelper.fnCaptureExceptionToLogs("", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), e);
            }
        }

	}

}
