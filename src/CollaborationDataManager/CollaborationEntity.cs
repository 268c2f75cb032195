namespace CollaborationDataManager
{
    /// <summary>
    /// The workspace (entity) a file is added to; the caller fills it from the entity JSON.
    /// </summary>
    public class CollaborationEntity
    {
        public string EntityUrl { get; set; }
        public string Domain { get; set; }
        public string EntityID { get; set; }
        public string Name { get; set; }
    }
}
