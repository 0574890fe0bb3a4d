/*
 * Summary record for one host pool, combining identifiers, configuration, an optional V2.HostPool
 * and optional history statistics.
 */
using System;
using System.ComponentModel.DataAnnotations;
using HydraShared.Classes;

namespace HydraShared.Entities;

public class HostPoolOverview
{
    public Guid Id { get; set; }
    public Guid Scene { get; set; }
    public string ResourceId { get; set; }
    public HostPoolConfiguration Configuration { get; set; }
    public V2.HostPool? V2HostPool { get; set; }
    public string SceneDisplayName { get; set; }
    public string SubscriptionId { get; set; }
    public string ResourceGroupName { get; set; }
    public HostPoolHistoryList? HostPoolHistoryAndStatistic { get; set; }

    /// <summary>
    /// Defaults to the UTC time at which the object is constructed.
    /// </summary>
    public DateTime ChangedUtc { get; set; } = DateTime.UtcNow;
}
