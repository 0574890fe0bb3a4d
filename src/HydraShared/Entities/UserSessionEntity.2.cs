using System;
using System.ComponentModel.DataAnnotations;
using HydraShared.SystemState;
using MemoryPack;

namespace HydraShared.Entities;

[MemoryPackable]
public partial class UserSessionEntity
{
    /// <summary>
    /// Each session record is keyed by this Guid, and the other identifiers stay free text so rows
    /// can be stored before the host is known.
    /// </summary>
    [Key] public Guid Id { get; set; }
    public Guid Scene { get; set; }
    public Guid HostPoolId { get; set; }
    public string? SessionHostResourceId { get; set; }
    public string? Upn { get; set; }
    public string? ResourceId { get; set; }
    public string? Resource { get; set; }
    public string? Advanced { get; set; }
    /// <summary>
    /// Defaults to the creation time in UTC; callers updating the row must set it again.
    /// </summary>
    public DateTime ChangedUtc { get; set; } = DateTime.UtcNow;
}
