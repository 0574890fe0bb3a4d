/*
 * Notification severities numbered from Info at zero up to Critical at three.
 */
namespace HydraShared.Entities;

public enum SystemNotificationSeverityType 
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Critical = 3
}
