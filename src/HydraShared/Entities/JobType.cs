/*
 * Job kinds; System, at zero, is the only member.
 */
namespace HydraShared.Entities;

public enum JobType
{
    System = 0,
}
