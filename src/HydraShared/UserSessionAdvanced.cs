/*
 * Extra per-user-session data: disconnect time, last auto-logoff action and the host VM resource
 * id.
 */
using System;

namespace HydraShared;

public class UserSessionAdvanced
{
    public DateTime? DisconnectedTime { get; set; }
    public DateTime? LastAutoLogoffAction { get; set; }

    public string VmResourceId { get; set; }
}
