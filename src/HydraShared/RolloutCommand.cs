/*
 * Pairs a rollout configuration with a bucket size and a host count, which defaults to 1.
 */
namespace HydraShared;

public class RolloutCommand
{
    public RolloutClass RolloutConfiguration { get; set; } = new();
    public int BucketSize { get; set; }
    public int Count { get; set; } = 1;
}
