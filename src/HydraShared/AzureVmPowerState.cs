/*
 * Named power states of an Azure virtual machine, with Unknown as the zero default.
 */
namespace HydraShared;

public enum AzureVmPowerState
{
    Unknown = 0,
    Running = 1,
    Stopped = 2,
    Deallocated = 3,
    Deallocating = 4,
    Starting = 5,
    Stopping = 6
}
