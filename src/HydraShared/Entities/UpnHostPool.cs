/*
 * Links a session identifier and a user principal name to a host pool identifier.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace HydraShared.Entities;

public class UpnHostPool
{
    public Guid SessionId { get; set; }
    public string Upn { get; set; }
    public Guid HostPoolId { get; set; }
}
