/*
 * Holds one mailqueue row in memory, with every property filled by the constructor in parameter
 * order. The queue sender builds one per row it reads, overwrites additional_data with the
 * resolved hybrid URL or an empty string, and raises no_of_tries before writing the row back.
 */
using System;


namespace DorriRia
{
    public class MailQueueData
    {
        public Int64 mailqueueid {get; set;}
        public string serverurl {get; set;}
        public string username {get; set;}
        public string pass {get; set;}
        /// <summary>
        /// Semicolon-separated recipients; after a pass the sender writes back only those that
        /// failed.
        /// </summary>
        public string to {get; set;}
        public string subject {get; set;}
        public string body {get; set;}
        public string additional_data {get; set;}
        /// <summary>
        /// The sender skips rows whose count has reached 5.
        /// </summary>
        public Int64 no_of_tries {get; set;}
        public Int32 mailtype {get; set;}
        public string reply_to { get; set; }
        public string senders_name { get; set; }

        public MailQueueData(Int64 _mailqueueid, string _serverurl, string _username,
            string _pass, string _to, string _subject, string _body, string _additional_data,
            Int64 _no_of_tries,
            Int32 _mailtype,
            string _reply_to,
            string _senders_name)
        {
            mailqueueid =   _mailqueueid; 
		    serverurl =     _serverurl;
		    username  =     _username;  
		    pass      =     _pass;      
		    to        =     _to;       
		    subject   =     _subject;  
		    body      =     _body;    
		    additional_data =     _additional_data;    
		    no_of_tries = _no_of_tries;
            mailtype = _mailtype;
            reply_to = _reply_to;
            senders_name = _senders_name;
        }
    }
}
