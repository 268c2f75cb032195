namespace GALVOLIN
{
    /// <summary>
    /// A user a secured file is encrypted for, with the rights recorded in the file.
    /// AsymmKey is the user's RSA public key as RSA XML.
    /// </summary>
    public class QuatefenUser
    {
        public string EmailId { get; set; }
        public string AsymmKey { get; set; }
        public bool Owner { get; set; }
        public string OriginalOwner { get; set; }
        public int BlockReplyForward { get; set; }
        public bool ForceConfirm { get; set; }
        public bool Revocable { get; set; }
    }
}
