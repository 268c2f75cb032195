/*
 * Wraps one Exchange Web Services session for an unattended job. fnAuthenticateExchangeUser must
 * run first, since it creates the shared service, installs a process-wide certificate check and
 * binds the Inbox, and the Exchange methods read those fields. The folder helpers work on direct
 * subfolders of the Inbox, which fnGetFolderByName finds or creates by display name before items
 * are listed or emptied. Failures are mostly caught and reported as a null, empty, zero or false
 * result, often with text in strErrorMessage; fnGetFolderByName is the only method that rethrows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Exchange.WebServices.Data;

namespace DorriRia
{
    internal class KExchangeClientForCron
    {
        #region "Global Variables"

        /// <summary>
        /// Created by fnAuthenticateExchangeUser with the caller's credentials and EWS URL, and
        /// null until then, so the Exchange methods need that call first.
        /// </summary>
        public ExchangeService service;
        /// <summary>
        /// Bound during authentication; its TotalCount is the value loaded at that bind, which
        /// fnGetEmailCount and fnGetEmailsInInbox read without refreshing it.
        /// </summary>
        private Folder inbox;

        /// <summary>
        /// Cleared only at the start of fnAuthenticateExchangeUser; other methods overwrite it on
        /// failure but never clear it, so after a later success it still holds the last failure
        /// text.
        /// </summary>
        public string strErrorMessage { get; set; }

        #endregion

        #region "Public Functions"

        public bool fnAuthenticateExchangeUser(string strLoginID, string strPassword, string strURLToEWS)
        {
            bool bIsAuthenticated = false;

            // Cleared here so the catch below can tell whether the certificate callback stored a
            // specific message during this attempt.
            strErrorMessage = "";
            try
            {
                service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                // The certificate callback that follows is installed on ServicePointManager, so it
                // governs every HTTPS request in the process, not only this service, and it must
                // be in place before the Inbox bind sends the first request.
                service.Credentials = new WebCredentials(strLoginID, strPassword); //authentication process

                //  Certificate check: only a valid certificate is accepted
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((obj, certificate, chain, sslPolicyErrors) =>
                {
                    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                    {
                        return true; //Is valid
                    }
                    else
                    {
                        // If there are errors in the certificate chain, look at each error to determine the cause.
                        if ((sslPolicyErrors & System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                        {
                            if (chain != null && chain.ChainStatus != null)
                            {
                                foreach (var status in chain.ChainStatus)
                                {
                                    // A self-signed certificate whose status is an untrusted root
                                    // skips that entry; any other status that is not NoError
                                    // rejects at once.
                                    if (certificate.Subject == certificate.Issuer && status.Status == X509ChainStatusFlags.UntrustedRoot)
                                    {
                                        // A self-signed root is reported as chain errors after the loop.
                                        continue;
                                    }
                                    else
                                    {
                                        if (status.Status != X509ChainStatusFlags.NoError)
                                        {
                                            // If there are any other errors in the certificate chain, the certificate is invalid,
                                            // so the method returns false.
                                            switch (sslPolicyErrors)
                                            {
                                                // The switch compares the exact flag value, so
                                                // combined errors such as chain errors plus a name
                                                // mismatch match no case and leave strErrorMessage
                                                // empty; the catch then derives the message from the
                                                // exception text instead.
                                                case SslPolicyErrors.RemoteCertificateChainErrors:
                                                    strErrorMessage = "Remote SSL Certificate Chain Errors";
                                                    break;
                                                case SslPolicyErrors.RemoteCertificateNameMismatch:
                                                    strErrorMessage = "Remote SSL Certificate Name Mismatch";
                                                    break;
                                                case SslPolicyErrors.RemoteCertificateNotAvailable:
                                                    strErrorMessage = "Remote SSL Certificate Not Available";
                                                    break;
                                            }
                                            return false;
                                        }
                                    }
                                }
                            }

                            // Any error in the certificate chain, a self-signed root included, makes the
                            // certificate invalid.
                            strErrorMessage = "Remote SSL Certificate Chain Errors";
                            return false;
                        }
                        else
                        {
                            // In all other cases, return false.
                            switch (sslPolicyErrors)
                            {
                                // Reached when the chain-error bit is clear: a lone name mismatch
                                // or missing certificate gets its own message, while both together
                                // match no case and leave the message to the catch.
                                case SslPolicyErrors.RemoteCertificateChainErrors:
                                    strErrorMessage = "Remote SSL Certificate Chain Errors";
                                    break;
                                case SslPolicyErrors.RemoteCertificateNameMismatch:
                                    strErrorMessage = "Remote SSL Certificate Name Mismatch";
                                    break;
                                case SslPolicyErrors.RemoteCertificateNotAvailable:
                                    strErrorMessage = "Remote SSL Certificate Not Available";
                                    break;
                            }
                            return false;
                        }
                    }
                });
                //  End of certificate check

                service.Url = new Uri(strURLToEWS);
                // Constructing the service and setting credentials send nothing, so this bind is
                // the first request and is what actually tests the credentials, the URL and the
                // certificate; only when it succeeds does the method return true.
                inbox = Folder.Bind(service, WellKnownFolderName.Inbox);

                bIsAuthenticated = true;
            }
            catch (Exception error)
            {
                // A message set by the certificate callback is kept; otherwise the exception text
                // is mapped to a code and then to a message, e.g. text containing both "401" and
                // "Unauthorized" becomes "Authentication Failure!".
                if (strErrorMessage == null || strErrorMessage == "")
                {
                    strErrorMessage = fnGetErrorMessage(fnGetErrorCodeFromException(error.Message));
                }
                bIsAuthenticated = false;
            }


            return bIsAuthenticated;
        }



        public string fnGetErrorMessage(int nErrorCode)
        {
            // Any code without a case below returns this general text.
            string strMessage = "General Failure, please contact administrator";

            switch (nErrorCode)
            {
                case (int)ERRORCODES.AuthenticationFailure:
                    strMessage = "Authentication Failure!";
                    break;
                case (int)ERRORCODES.GeneralException:
                    strMessage = "There is a failure in downloading your email!";
                    break;
                case (int)ERRORCODES.SecureFileNotFound:
                    strMessage = "Could not find your secured file. The file is missing from the mail store or has not been synchronised!";
                    break;
                case (int)ERRORCODES.ServerURLInvalid:
                    strMessage = "The URL for the Microsoft Exchange EWS Service is not valid. Please check again!";
                    break;
                case (int)ERRORCODES.StorePathInvalid:
                    strMessage = "The path to the temporary store folder is invalid!";
                    break;
                case (int)ERRORCODES.Success:
                    strMessage = "Success";
                    break;

            }
            return strMessage;

        }

        private int fnGetErrorCodeFromException(string strExceptionError)
        {
            // A blank or whitespace-only message leaves the result at 1; otherwise the first
            // matching test wins, in the order shown, and anything unmatched becomes
            // GeneralException.
            int nError = 1;

            if (strExceptionError.Trim() != "")
            {

                // String.Contains is case-sensitive and both parts must appear, so "(401)
                // Unauthorized" maps to AuthenticationFailure while a bare "401" falls through to
                // the later tests.
                if (strExceptionError.Contains("401") && strExceptionError.Contains("Unauthorized"))
                {
                    nError = (int)ERRORCODES.AuthenticationFailure;
                }
                else if (strExceptionError.Contains("remote name could not be resolved") || strExceptionError.Contains("the service didn't contain valid XML") || strExceptionError.Contains("404") || strExceptionError.Contains("The request failed"))
                {
                    nError = (int)ERRORCODES.ServerURLInvalid;
                }
                else if (strExceptionError.Contains("Could not find a part of the path"))
                {
                    nError = (int)ERRORCODES.StorePathInvalid;
                }
                else
                {
                    nError = (int)ERRORCODES.GeneralException;
                }

            }
            return nError;
        }


        public int fnGetEmailCount()
        {
            int nCount = 0;
            try
            {
                // Returns the count loaded when the Inbox was bound, not a fresh server count;
                // before authentication inbox is null, and the resulting exception is caught so 0
                // is returned.
                nCount = inbox.TotalCount;
            }
            catch (Exception)
            {
                nCount = 0;
            }
            return nCount;
        }



        public FindItemsResults<Item> fnGetEmailsIn(FolderId folderID)
        {
            FindItemsResults<Item> results = null;
            try
            {
                // The folder is bound again to read its current total, and Math.Max keeps the page
                // size at least 1, e.g. an empty folder gives a view of 1 and 250 items give 250,
                // so one FindItems call covers the whole folder.
                ItemView view = new ItemView(Math.Max(Folder.Bind(service, folderID).TotalCount, 1));
                // Only item ids are fetched; callers must bind items themselves to read any other
                // property.
                view.PropertySet = new PropertySet(BasePropertySet.IdOnly);
                // If the bind or the search throws, the caller gets null with the exception text
                // in strErrorMessage.
                results = service.FindItems(folderID, "", view);

            }
            catch (Exception error)
            {
                strErrorMessage = error.Message;
            }
            return results;
        }




        public FolderId fnGetFolderByName(string strFolderName)
        {
            FolderId folderID = null;
            try
            {
                // Only direct subfolders of the Inbox are searched, at most 100 per call, with an
                // exact case-sensitive name comparison; with duplicate names the last match in the
                // results wins.
                FolderView view = new FolderView(100); //USE THIS Maximum view size.
                //list folders
                foreach (Folder item in service.FindFolders(WellKnownFolderName.Inbox, view))
                {
                    if (item.DisplayName == strFolderName)
                    {
                        folderID = item.Id;
                    }
                }

                // When nothing matched, a folder is created under the Inbox and the same search is
                // repeated to read back its id, so fnGetEmailsFromFolder and fnDeleteAllEmailsFrom
                // create the folder as a side effect.
                if (folderID == null)
                {
                    Folder folder = new Folder(service);
                    folder.DisplayName = strFolderName;
                    folder.Save(WellKnownFolderName.Inbox);

                    //list folders
                    foreach (Folder item in service.FindFolders(WellKnownFolderName.Inbox, view))
                    {
                        if (item.DisplayName == strFolderName)
                        {
                            folderID = item.Id;
                        }
                    }
                }

            }
            catch (Exception)
            {

                // Errors here reach the caller; fnGetEmailsFromFolder and fnDeleteAllEmailsFrom
                // catch them into strErrorMessage.
                throw;
            }
            return folderID;
        }


        public FindItemsResults<Item> fnGetEmailsInInbox(string strSearchString, PropertyDefinition schema)
        {
            FindItemsResults<Item> results = null;
            try
            {
                // The page size comes from the Inbox count loaded at authentication, at least 1,
                // e.g. 40 items at that time gives a page of 40 results.
                ItemView view = new ItemView(Math.Max(inbox.TotalCount, 1));
                view.PropertySet = new PropertySet(BasePropertySet.IdOnly);

                //filter
                SearchFilter filter = new SearchFilter.ContainsSubstring(schema, strSearchString);
                // Matches items whose given property contains strSearchString; any failure is
                // swallowed and returns null without setting strErrorMessage.
                results = service.FindItems(WellKnownFolderName.Inbox, filter, view);

            }
            catch (Exception)
            {
            }
            return results;
        }




        internal List<string> fnGetEmailsFromFolder(string strFolderName)
        {
            List<string> arrEmails = new List<string>();
            try
            {

                // The lookup creates the folder when missing, so a new empty folder yields an
                // empty list rather than an error.
                FolderId fldFolder = fnGetFolderByName(strFolderName);
                Folder folder = Folder.Bind(service, fldFolder);
                int folderItemCount = folder.TotalCount;
                ItemView iv = new ItemView(Math.Max(folderItemCount, 1));
                iv.PropertySet = new PropertySet(BasePropertySet.IdOnly);
                FindItemsResults<Item> items = service.FindItems(fldFolder, "", iv);
                if (items != null && items.TotalCount > 0)
                {
                    foreach (Item item in items)
                    {
                        // Each item is bound again, one request per message, to load DisplayTo,
                        // the display string of the To recipients; identical strings are kept
                        // once, in first-seen order.
                        EmailMessage msg = EmailMessage.Bind(service, item.Id, new PropertySet(BasePropertySet.IdOnly, ItemSchema.InternetMessageHeaders, ItemSchema.DisplayTo));
                        if (!arrEmails.Contains(msg.DisplayTo))
                        {
                            Console.WriteLine("Email: " + msg.DisplayTo);
                            arrEmails.Add(msg.DisplayTo);
                        }
                    }
                }

            }
            catch (Exception error)
            {
                strErrorMessage = error.Message;
            }
            // If a failure happens partway, the strings gathered so far are still returned, with
            // the error text in strErrorMessage.
            return arrEmails;
        }
        #endregion

        #region "Exchange Deletion"
        internal void fnDeleteAllEmailsFrom(string strFolder)
        {
            try
            {
                // The folder is created if missing; Empty with true also removes its subfolders,
                // and MoveToDeletedItems moves the contents to Deleted Items rather than purging
                // them, with failures reported only through strErrorMessage.
                FolderId folderID = fnGetFolderByName(strFolder);
                Folder folder = Folder.Bind(service, folderID);
                folder.Empty(DeleteMode.MoveToDeletedItems, true); //You can use HardDelete, SoftDelete, MoveToDeletedItems values in the first parameter.
            }
            catch (Exception error)
            {
                strErrorMessage = error.Message;
            }
        }
        #endregion
    }


}
