using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace HydraShared.Entities;

/// <summary>
/// Automation record for one resource in a scene; ConfigurationJson holds settings specific to the
/// Type.
/// </summary>
public class AzResourceAutomation
{
    /// <summary>
    /// azResourceId
    /// </summary>
    [Key]
    public Guid Id { get; set; }
    /// <summary>
    /// Enabled
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// Scene
    /// </summary>
    public Guid Scene { get; set; }
    /// <summary>
    /// ResourceId of the resource
    /// </summary>
    public string ResourceId { get; set; }
    /// <summary>
    /// Time the resource was last found during discovery.
    /// </summary>
    public DateTime LastTimeSeenUtc { get; set; }
    public AzResourceAutomationType Type { get; set; }
    public string ConfigurationJson { get; set; }
    /// <summary>
    /// Datetime of next automtic run
    /// </summary>
    public DateTime NextRunUtc { get; set; } = DateTime.MinValue;
    /// <summary>
    /// RescheduleJson
    /// </summary>
    public string ReScheduleJson { get; set; } = "";

    /// <summary>
    /// Datetime of latest run time
    /// </summary>
    public DateTime LastRunTimeUtc { get; set; }
    /// <summary>
    /// LastRunOk
    /// </summary>
    public bool LastRunOk { get; set; }
    /// <summary>
    /// LastRunMessage
    /// </summary>
    public string LastRunMessage { get; set; }
}
