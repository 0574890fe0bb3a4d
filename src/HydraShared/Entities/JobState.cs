/*
 * Job states from Waiting at zero through Completed at four.
 */
namespace HydraShared.Entities;

public enum JobState
{
    Waiting = 0,
    Running = 1,
    Stopped = 2,
    Failed = 3,
    Completed = 4
}
