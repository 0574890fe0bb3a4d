using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities
{
    /// <summary>
    /// A host pool with its configuration, last statistic and resource, each stored as JSON.
    /// </summary>
    public class HostPoolEntity
    {
        [Key] public Guid Id { get; set; }
        public Guid Scene { get; set; }
        public string ResourceId { get; set; }
        public string? Configuration { get; set; }
        public string? LastStatistic { get; set; }
        public string? Resource { get; set; }
        public bool Exist { get; set; }
        public DateTime ChangedUtc { get; set; } = DateTime.UtcNow;
    }
}
