/*
 * Static holder for one shared log analytics engine, which is null until something assigns it.
 */
using HydraShared.Entities;

namespace HydraShared;

public static class LogAnalyticsData
{
    public static LogAnalyticsEngineModern Engine;
}
