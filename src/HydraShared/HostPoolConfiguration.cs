namespace HydraShared
{
    /// <summary>
    /// The host pool settings stored as JSON in HostPoolEntity.Configuration.
    /// </summary>
    public class HostPoolConfiguration
    {
        public BaseClass? Base { get; set; }
        public RolloutClass? RolloutConfiguration { get; set; }

        public class BaseClass
        {
            public string ServiceDomainPwEncrypted { get; set; }
        }

        public class WeekdaysClass
        {
        }
    }
}
