namespace HydraShared
{
    /// <summary>
    /// A virtual machine size of a location as Resource Manager lists it.
    /// </summary>
    public class VmSize
    {
        public string Name { get; set; }
        public int NumberOfCores { get; set; }
        public long MemoryInMB { get; set; }
        public int MaxDataDiskCount { get; set; }
        public long OsDiskSizeInMB { get; set; }
        public long ResourceDiskSizeInMB { get; set; }
    }
}
