/*
 * Holds a sliding time window of cloned host pool statistic samples. Each Add prunes old samples
 * and recomputes three average per-minute rates of change. JSON serialization skips the window
 * length and the sample list, keeping StatisticDetail and the three deltas.
 */
using HydraShared.Entities;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace HydraShared.Classes;

public class HostPoolHistoryList
{
    /// <summary>
    /// Window length, ten minutes by default; samples older than the current UTC time minus this
    /// are dropped.
    /// </summary>
    [JsonIgnore]
    public TimeSpan TimeSpanForMeasurement { get; set; } = new(0, 10, 0);

    [JsonIgnore]
    public List<HostPoolStatisticDetail> HostPoolStatisticDetails { get; set; } = new();

    public HostPoolStatisticDetail StatisticDetail { get; set; } = new();

    public double DeltaUserSessionsPerMinute { get; set; }
    public double DeltaUserSessionsConnectedPerMinute { get; set; }
    public double DeltaSessionHostsAvailablePerMinute { get; set; }

    public void Add(HostPoolStatisticDetail hostPoolStatisticDetail)
    {
        var newClone = hostPoolStatisticDetail.Clone();
        HostPoolStatisticDetails.Add(newClone);
        // Pruning runs after adding, so a sample that is already older than the window is dropped
        // at once.
        HostPoolStatisticDetails.RemoveAll(n => n.DateTimeUtc < DateTime.UtcNow - TimeSpanForMeasurement);

        // Two or more samples give at least one interval, so iMax is never zero in the divisions
        // below.
        if (HostPoolStatisticDetails.Count > 1)
        {
            var ordList = HostPoolStatisticDetails.OrderBy(n => n.DateTimeUtc).ToArray();
            double accelerationUserSessionsPerMinute = 0;
            double accelerationUserSessionsConnectedPerMinute = 0;
            double accelerationSessionHostsAvailablePerMinute = 0;
            var iMax = ordList.Length - 1;

            // If the samples span no more than the configured minimum seconds, the sums stay zero
            // and all three deltas become zero.
            if ((ordList[^1].DateTimeUtc - ordList[0].DateTimeUtc).TotalSeconds > Config.SkipSessionAccelerationCalculationIfHavingToLessDataInSeconds)
                for (var i = 0; i < iMax; i++)
                {
                    var minuteDiff = (ordList[i+1].DateTimeUtc - ordList[i].DateTimeUtc).TotalMinutes;
                    // Samples sharing a timestamp are skipped but still counted in iMax, which
                    // dilutes the average.
                    if (minuteDiff > 0)
                    {
                        accelerationUserSessionsPerMinute += ((ordList[i+1].UserSessions - ordList[i].UserSessions)/ minuteDiff);
                        // A missing connected-session count is treated as zero.
                        accelerationUserSessionsConnectedPerMinute += (((ordList[i+1].UserSessionsConnected??0) - (ordList[i].UserSessionsConnected??0))/ minuteDiff);
                        accelerationSessionHostsAvailablePerMinute += ((ordList[i+1].SessionHostsAvailable - ordList[i].SessionHostsAvailable)/ minuteDiff);
                    }
                }
            
            // Mean of the per-interval slopes: 10, 14 and 14 sessions at minutes 0, 2 and 4 give
            // (2 + 0) / 2 = 1 per minute.
            DeltaUserSessionsPerMinute = accelerationUserSessionsPerMinute / iMax;
            DeltaUserSessionsConnectedPerMinute = accelerationUserSessionsConnectedPerMinute / iMax;
            DeltaSessionHostsAvailablePerMinute = accelerationSessionHostsAvailablePerMinute / iMax;
        }
        else
        {
            DeltaUserSessionsPerMinute = 0;
            DeltaUserSessionsConnectedPerMinute = 0;
            DeltaSessionHostsAvailablePerMinute = 0;
        }
    }
}
