/*
 * Deployment kinds: the zero default and one marked as built by autoscale.
 */
namespace HydraShared.Entities;

public enum DeploymentType
{
    Default = 0,
    DefaultBuiltByAutoscale = 5
}
