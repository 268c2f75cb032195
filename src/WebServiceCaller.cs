using DorriRia.Hybrid;
using System;
using System.Linq;
using System.Net;

namespace DorriRia
{
    /// <summary>
    /// Every wrapper forces TLS 1.0–1.2 and creates a new HybridTools client. Each then sets a 120
    /// s timeout and the target URL, applies the system proxy, and forwards the call.
    /// ServicePointManager settings are process-wide, so each call also changes them for every
    /// other HTTP connection in the service.
    /// </summary>
    public class WebServiceCaller
    {
        //quatefen api web service caller interaction
        internal static string fnExecuteCommand(string strObjectName, string strCommand, string strXMLParameters, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            // A new client per call means no URL, proxy or timeout carries over from a previous
            // call.
            HybridTools objHybridTools = new HybridTools();
            // Timeout is in milliseconds: 120000 ms = 120 s.
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            // Url must already be set, because the proxy setup builds a Uri from it.
            fnSetCredentialsAndProxyGWP(objHybridTools);

            // Returns the service's raw string reply without parsing it.
            return objHybridTools.fnExecuteCommand(strObjectName, strCommand, strXMLParameters);
        }

        internal static bool fnResetKeysForDomainIdentities(long nUserID, string strSecuredAdminPassword, string strSecuredAdminPrivateKeyFileName, string[] lstDecryptionFileNames, string strTemporaryPassword, string strEmailAddressOfPrivateKeyHolder, ref string strError, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            // strError is filled in by the web service call.
            return objHybridTools.fnResetKeysForDomainIdentities(nUserID, strSecuredAdminPassword, strSecuredAdminPrivateKeyFileName, lstDecryptionFileNames, strTemporaryPassword, strEmailAddressOfPrivateKeyHolder, ref strError);
        }

        internal static bool fnCheckStatus(string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnCheckStatus();
        }

        internal static bool fnCheckKeysFolders(out string strError, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnCheckKeysFolders(out strError);
        }

        internal static bool IsFilePresentInCorporateFolder(string strDecryptionFileName, out string strError, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.IsFilePresentInCorporateFolder(strDecryptionFileName, out strError);
        }

        internal static bool fnGenerateKeys(string strDecryptionKeyFileName, string strEncryptionKeyFileName, string strSecuredPassword, string strSecurePasswordForAdministratorKeySet, int nKeySize, bool bCopyAdministratorKeySetAlso, string strAdministratorsUserMasterID, ServiceAccountDetailsHybrid[] lstSharedIdentities, out string strEncryptionKey, out string strError, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnGenerateKeys(strDecryptionKeyFileName, strEncryptionKeyFileName, strSecuredPassword, strSecurePasswordForAdministratorKeySet, nKeySize, bCopyAdministratorKeySetAlso, strAdministratorsUserMasterID, lstSharedIdentities, out strEncryptionKey, out strError);
        }

        internal static bool fnReplacePasswordOnKeyFile(string strDecryptionKeyFileName, long nUserType, string strSecuredOldPassword, string strSecuredNewPassword, out string strNewFileName, out string strOldFileName, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnReplacePasswordOnKeyFile(strDecryptionKeyFileName, nUserType, strSecuredOldPassword, strSecuredNewPassword, out strNewFileName,out strOldFileName);
        }

        internal static bool fnStoreKeys(string strEncryptionFileName, string strDecryptionFileName, string strIndividualDecryptionKey, string strIndividualEncryptionKey, string strAdminDecryptionKey, string strAdminEncryptionKey, out string strError, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnStoreKeys(strEncryptionFileName, strDecryptionFileName, strIndividualDecryptionKey, strIndividualEncryptionKey, strAdminDecryptionKey, strAdminEncryptionKey, out strError);
        }

        internal static bool fnRevokeKeys(string strCurrentEncryptFileName, string strCurrentDecryptFileName, string strNewEncryptFileName, string strNewDecryptFileName, int nKeyType, out string strError, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnRevokeKeys(strCurrentEncryptFileName, strCurrentDecryptFileName, strNewEncryptFileName, strNewDecryptFileName, nKeyType, out strError);
        }

        internal static bool fnAuthenticateUserByPrivateKey(string strPasswordToReEncryptE, string strEncryptedDecryptionFileNames, int nUserType, string strEmailAddressOfThePrivateKeyHolder, string strAdminKeyFileName, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnAuthenticateUserByPrivateKey(strPasswordToReEncryptE, strEncryptedDecryptionFileNames, nUserType, strEmailAddressOfThePrivateKeyHolder, strAdminKeyFileName);
        }

        internal static bool fnGenerateGALVOLINForAdminKey(string[] lstDecryptionKeyFileName, string strAdminPasswordE, string strAdminEmailAddressE, string strAdminPublicKeyE, bool bGenerateOnlyForAdminKey, out string[] lstFilesThatNeedRegeneration, out string strError, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnGenerateGALVOLINForAdminKey(lstDecryptionKeyFileName, strAdminPasswordE, strAdminEmailAddressE, strAdminPublicKeyE, bGenerateOnlyForAdminKey,out lstFilesThatNeedRegeneration, out strError);
        }

        internal static bool fnUpdateServiceAccountStatus(string[] lstDecryptionKeyFileName, string strAdminPasswordE, string strAdminEmailAddressE, string strAdminPrivateKeyE, string strServiceAccountEmailAddress, string strPublicKeyForServiceAccountHolder, bool bAdd, out string strError, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnUpdateServiceAccountStatus(lstDecryptionKeyFileName, strAdminPasswordE, strAdminEmailAddressE, strAdminPrivateKeyE, strServiceAccountEmailAddress, strPublicKeyForServiceAccountHolder, bAdd, out strError);
        }

        internal static bool fnCreateGALVOLINForKey(string strIdentityEmailAddress, ServiceAccountDetailsHybrid[] lstSharedIdentities, string strDecryptionKeyFileName, string strUserPasswordE, out string strError, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnCreateGALVOLINForKey(strIdentityEmailAddress, lstSharedIdentities, strDecryptionKeyFileName, strUserPasswordE, out strError);
        }


        /// <summary>
        /// contents is expected to be the already encrypted mail envelope. Exceptions from the web
        /// service are not caught here and go to the caller.
        /// </summary>
        internal static bool fnSendEmail(string contents, string strWebURL)
        {
            //ssl does not work if not specified - as company doesnt have keys that does not work with these protocols
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;

            HybridTools objHybridTools = new HybridTools();
            objHybridTools.Timeout = 120000;
            objHybridTools.Url = strWebURL;
            fnSetCredentialsAndProxyGWP(objHybridTools);
            return objHybridTools.fnSendEmail(contents);
        }

        //get the proxy settings from system, if any and consume it
        internal static int fnSetCredentialsAndProxyGWP(HybridTools service)
        {
            // Returns 0 when the proxy is set up and -1 when building the Uri or looking up the
            // proxy throws. On -1, service.Proxy is left as it was.
            int functionReturnValue = 0;

            try
            {
                //Get the system configured proxy information
                IWebProxy iWebProxy = WebRequest.GetSystemWebProxy();
                // An empty or relative Url throws here and results in -1.
                Uri uriHybridPoint = new Uri(service.Url);
                Uri uriProxy = iWebProxy.GetProxy(uriHybridPoint);
                // GetProxy returns the destination URI itself when the address bypasses the proxy,
                // so inequality means a proxy is configured.
                if (uriHybridPoint != uriProxy)
                {
                    //Proxy server configured
                    iWebProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    service.Proxy = iWebProxy;

                    ServicePointManager.Expect100Continue = false;
                }
                else
                {
                    //No proxy settings so set it to null
                    service.Proxy = null;
                }

                // Turns off the HTTP 100-Continue handshake process-wide, so POST bodies are sent
                // without waiting for an interim response. This applies whether or not a proxy is
                // used.
                ServicePointManager.Expect100Continue = false;
            }
            catch (Exception)
            {
                functionReturnValue = -1;
            }
            return functionReturnValue;
        }
    }
}
