using System;
using System.Collections;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;

namespace DorriRia
{
    public class MailClient
    {
        #region member var
        private string strServerUrl;
        private string strUsername;
        private string strPassword;
        private ArrayList arrRecipients = new ArrayList();
        private ArrayList arrCCRecipients = new ArrayList();
        private ArrayList arrBccRecipients = new ArrayList();
        private ArrayList arrAttachments = new ArrayList();
        private string strBody;
        private string strSubject;
        private BodyType enumBodyType;
        private bool bSaveInSentItems;
        private string strError = "";
        private bool bUseDefaultCredentials;
        #endregion

        #region constructor
        /// <summary>
        /// bUseDefaultCredentials is left at false unless the property is set.
        /// </summary>
        public MailClient()
        {
            strServerUrl = "";
            strUsername = "";
            strPassword = "";
            strBody = "";
            strSubject = "";
            arrRecipients.Clear();
            arrCCRecipients.Clear();
            arrBccRecipients.Clear();
            arrAttachments.Clear();
            strError = "";
            bSaveInSentItems = true;
            enumBodyType = BodyType.Text;
        }
        #endregion

        #region property
        public string ServerUrl
        {
            get
            {
                return strServerUrl;
            }
            set
            {
                strServerUrl = value;
            }
        }
        public string Username
        {
            get
            {
                return strUsername;
            }
            set
            {
                strUsername = value;
            }
        }
        public string Password
        {
            get
            {
                return strPassword;
            }
            set
            {
                strPassword = value;
            }
        }
        public string Body
        {
            get
            {
                return strBody;
            }
            set
            {
                strBody = value;
            }
        }
        public string Subject
        {
            get
            {
                return strSubject;
            }
            set
            {
                strSubject = value;
            }
        }
        public ArrayList Recipients
        {
            get
            {
                return arrRecipients;
            }
            set
            {
                arrRecipients = value;
            }
        }
        public ArrayList CcRecipients
        {
            get
            {
                return arrCCRecipients;
            }
            set
            {
                arrCCRecipients = value;
            }
        }
        public ArrayList BccRecipients
        {
            get
            {
                return arrBccRecipients;
            }
            set
            {
                arrBccRecipients = value;
            }
        }
        public ArrayList Attachments
        {
            get
            {
                return arrAttachments;
            }
            set
            {
                arrAttachments = value;
            }
        }
        public BodyType BodyType
        {
            get
            {
                return enumBodyType;
            }
            set
            {
                enumBodyType = value;
            }
        }
        public bool SaveInSentItems
        {
            get
            {
                return bSaveInSentItems;
            }
            set
            {
                bSaveInSentItems = value;
            }
        }
        public string Error
        {
            get
            {
                return strError;
            }
            set
            {
                strError = value;
            }
        }
        public bool UseDefaultCredentials
        {
            get
            {
                return bUseDefaultCredentials;
            }
            set
            {
                bUseDefaultCredentials = value;
            }
        }


        #endregion

        #region method

        static bool RedirectionUrlValidationCallback(string redirectionUrl, string strEmailAddress)
        {
            // The default for the validation callback is to reject the URL.
            bool result = false;

            // A malformed redirection URL throws here, and AutodiscoverSettings turns that into
            // its generic failure message.
            Uri redirectionUri = new Uri(redirectionUrl);
            string strDomain = strEmailAddress.Substring(strEmailAddress.LastIndexOf('@') + 1);

            // Validate the contents of the redirection URL. The redirection URL is considered valid
            // if it is using HTTPS to encrypt the authentication credentials, and its host is the
            // mailbox's domain or a host under it, so the credentials go to no foreign host.
            if (redirectionUri.Scheme == "https" && (redirectionUri.Host.Equals(strDomain, StringComparison.OrdinalIgnoreCase)
                || redirectionUri.Host.EndsWith("." + strDomain, StringComparison.OrdinalIgnoreCase)))
            {
                result = true;
            }
            return result;
        }

        //callback to validate SSL cert of the ews server
        private static bool CertificateValidationCallBack(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // If the certificate is a valid, signed certificate, return true.
            if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                return true;
            }

            // If there are errors in the certificate chain, look at each error to determine the cause.
            if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
            {
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (System.Security.Cryptography.X509Certificates.X509ChainStatus status in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) && (status.Status == System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot))
                        {
                            continue;
                        }
                        else
                        {
                            if (status.Status != System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid,
                                // so the method returns false.
                                return false;
                            }
                        }
                    }
                }
                // Any error in the certificate chain, a self-signed root included, makes the
                // certificate invalid.
                return false;
            }
            // In all other cases, return false.
            return false;
        }

        /// <summary>
        /// Returns the EWS URL, or an empty string with strError set. Callers must check for the
        /// empty string.
        /// </summary>
        public string AutodiscoverSettings(string strEmailAddress)
        {
            string strAutoDiscoverEWSUrl = "";

            try
            {

                strError = "";
                //  Certificate check: only a valid certificate is accepted
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);


                ExchangeService serviceAutoDiscover = new ExchangeService(ExchangeVersion.Exchange2007_SP1);

                if (strUsername.Length == 0) { strError = "No username supplied"; return strAutoDiscoverEWSUrl; }
                // A password is required even when UseDefaultCredentials is set.
                if (strPassword.Length == 0) { strError = "No password supplied"; return strAutoDiscoverEWSUrl; }

                serviceAutoDiscover.UseDefaultCredentials = bUseDefaultCredentials;
                serviceAutoDiscover.Credentials = new WebCredentials(strUsername, strPassword);

                // The AutodiscoverUrl method sets the EWS endpoint used by an 
                // ExchangeService object. ExchangeService uses the Autodiscover service
                // to get the EWS endpoint for a specified email address. 

                serviceAutoDiscover.AutodiscoverUrl(strEmailAddress, strUrl => RedirectionUrlValidationCallback(strUrl, strEmailAddress));


                // The AutodiscoverUrl method creates a call to the Autodiscover service to 
                // retrieve the EWS URL for the specified account. You can now use the serviceAutoDiscover
                // object to call EWS to get account information.

                // This is the EWS URL used by ExchangeService.
                strAutoDiscoverEWSUrl = serviceAutoDiscover.Url.AbsoluteUri;
            }
            catch (Exception)
            {
                strError = "Exchange autodiscovery for passed email address and credentials failed";
                strAutoDiscoverEWSUrl = "";
            }

            return strAutoDiscoverEWSUrl;
        }


        /// <summary>
        /// Returns 0 on success or -1 on failure. Validation failures put a short code in Error
        /// ("530" for missing credentials, "100" for a missing server URL, "101" for no
        /// recipients), while exceptions put their message there.
        /// </summary>
        public int SendMail()
        {
            ExchangeService objES = null;
            EmailMessage msg = null;
            int nRetVal = 0;

            strError = "";

            try
            {
                // Certificate check: only a valid certificate is accepted
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(CertificateValidationCallBack);

                objES = new ExchangeService(ExchangeVersion.Exchange2007_SP1);

                // The checks run in this order: credentials, then server URL, then recipients.
                // Only the first failure is reported.
                if (strUsername.Length == 0) { strError = "530"; return -1; }
                if (strPassword.Length == 0) { strError = "530"; return -1; }
                objES.UseDefaultCredentials = bUseDefaultCredentials;
                objES.Credentials = new WebCredentials(strUsername, strPassword);

                //this will get the exchange server url .has to be entered manaully
                if (strServerUrl.Length == 0) { strError = "100"; return -1; }
                objES.Url = new Uri(strServerUrl);

                // At least one address in To, Cc or Bcc is enough.
                if (arrRecipients.Count == 0 && arrBccRecipients.Count == 0 && arrCCRecipients.Count == 0) { strError = "101"; return -1; }

                msg = new EmailMessage(objES);

                //--recepeint mail address
                for (int i = 0; i < arrRecipients.Count; i++)
                {
                    // Every element must be a string. Any other type throws, and SendMail returns
                    // -1.
                    string s = (string)arrRecipients[i];
                    msg.ToRecipients.Add(s);
                }
                for (int i = 0; i < arrCCRecipients.Count; i++)
                {
                    string s = (string)arrCCRecipients[i];
                    msg.CcRecipients.Add(s);
                }
                for (int i = 0; i < arrBccRecipients.Count; i++)
                {
                    string s = (string)arrBccRecipients[i];
                    msg.BccRecipients.Add(s);
                }

                //--subject
                msg.Subject = strSubject;

                //--attachments
                for (int i = 0; i < arrAttachments.Count; i++)
                {
                    string s = (string)arrAttachments[i];
                    // Each entry is a path to a local file.
                    msg.Attachments.AddFileAttachment(s);
                }

                //--body
                msg.Body = new MessageBody(enumBodyType, strBody);

                //--send message
                if (bSaveInSentItems)
                {
                    // Keeps a copy in Sent Items. Send() alone keeps none.
                    msg.SendAndSaveCopy();
                }
                else
                {
                    msg.Send();
                }
            }
            catch (Exception e)
            {
                strError = e.Message;
                nRetVal = -1;
            }
            finally
            {
                objES = null; msg = null;
            }
            return nRetVal;
        }
        #endregion
    }
}
