/*
 * Extra per-host data kept beside a session host. It holds session counts, the last message with
 * its time and deletion delay, spot, ephemeral and hybrid-cluster flags, the image, the last
 * connection, device info, a note and a list of start schedules. Each schedule combines weekday
 * flags, a local start time, a date range, monthly and weekly repeat settings and a priority.
 */
using System;
using System.Collections.Generic;
using Websockets;

namespace HydraShared;

public class SessionHostAdvanced
{
    // Count how many sessions are active from user list
    public int? SessionsActiveFromUserList { get; set; }


    public int? SessionsInactiveFromUserList { get; set; }

    public string AltVmResourceId { get; set; }

    public string LastMessageText { get; set; }
    public DateTime LastMessageUtc { get; set; }

    public int DeleteLastMessageAfterSeconds { get; set; }

    public bool ScriptEngineRunning { get; set; }

    public bool UseSpotInstance { get; set; }
    public bool IsSpotInstance { get; set; }

    public bool IsEphemeral { get; set; }

    public bool IsHci { get; set; }

    public string ImageId { get; set; }

    public DateTime? LastConnectionSeen { get; set; }
    public string LastUpnConnected { get; set; }

    public DateTime? SessionHostCreated { get; set; }

    public DeviceInformation Info { get; set; }

    public class SessionHostAdvancedWeekdaysClass
    {
        /// <summary>
        /// All seven day flags default to false, so a new schedule selects no day until one is set.
        /// </summary>
        public bool Mo { get; set; } = false;
        public bool Tu { get; set; } = false;
        public bool We { get; set; } = false;
        public bool Th { get; set; } = false;
        public bool Fr { get; set; } = false;
        public bool Sa { get; set; } = false;
        public bool Su { get; set; } = false;
    }

    public class SessionHostAdvancedScheduleClass
    {
        public bool Enabled { get; set; }
        public SessionHostAdvancedWeekdaysClass Weekdays { get; set; }
        public int LocalTimeFrom { get; set; }
        public string DateStart { get; set; }
        public string DateEnd { get; set; }
        public GenericScheduleClass.RepeatMonthEnum RepeatMonth { get; set; }
        public GenericScheduleClass.RepeatWeekEnum RepeatWeek { get; set; }


        public int Priority { get; set; }
    }

    /// <summary>
    /// Not initialized, so this is null until a list is assigned.
    /// </summary>
    public List<SessionHostAdvancedScheduleClass> StartSchedules { get; set; }
    public string Note { get; set; }
}
