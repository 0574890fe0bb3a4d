/*
 * Kinds of system notifications, from principal issues to several orphaned resource types.
 */
namespace HydraShared.Entities;

public enum SystemNotificationType 
{
    PrincipalIssue = 0,
    FileShareAlert = 1,
    OrphanVms = 2,
    OrphanAvdAgents = 3,
    OrphanSessionHosts = 4,
    OrphanTempResources = 5
}
