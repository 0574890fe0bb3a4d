namespace HydraShared
{
    /// <summary>
    /// A file share as Resource Manager lists it (with usage when stats are expanded).
    /// </summary>
    public class StorageAccountFileShare
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public StorageAccountFileShareProperties Properties { get; set; } = new();
    }
}
