/*
 * Short statistic entries plus a last-update time; the list starts empty.
 */
namespace HydraShared.Entities
{
    public class HostPoolStatisticShortList
    {
        public DateTime LastUpdate { get; set; }
        public List<HostPoolStatisticShortEntity> HostPoolStatisticShortEntities { get; set; } = new();
    }
}
