/*
 * Deployment states, with zero as default and FailedCritical set apart at eleven.
 */
namespace HydraShared.Entities;

public enum DeploymentState
{
    Default = 0,
    InCreation = 1,
    InDeletion = 2,
    Starting = 3,
    Stopping = 4,
    FailedCritical = 11
}
