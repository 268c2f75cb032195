namespace GALVOLIN
{
    /// <summary>
    /// A document to secure: SourcePath is read, Name and GALVOLINId are recorded with it.
    /// </summary>
    public class SecuredDocument
    {
        public string Name { get; set; }
        public GXKFILETYPE Type { get; set; }
        public string SourcePath { get; set; }
        public string GALVOLINId { get; set; }
    }

    public enum GXKFILETYPE
    {
        REGULAR
    }

    public enum APISTATUS
    {
        API_SUCCESS,
        API_FILE_NOT_FOUND,
        API_INVALID_KEY
    }
}
