/*
 * Action states from Waiting at zero, with RequestCancellation added last as five.
 */
namespace HydraShared.Entities;

public enum ActionState
{
    Waiting = 0,
    Running = 1,
    Canceled = 2,
    Failed = 3,
    Completed = 4,
    RequestCancellation = 5,
}
