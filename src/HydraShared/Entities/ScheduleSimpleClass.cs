/*
 * Holds a simple schedule: enabled flag, integer start time, start and end dates as strings, month
 * and week repeat modes, and a weekdays object created by default.
 */
namespace HydraShared.Entities;

public class ScheduleSimpleClass
{
    public bool Enabled { get; set; }
    public int TimeFrom { get; set; }

    public string DateStart { get; set; }

    public string DateEnd { get; set; }

    public GenericScheduleClass.RepeatMonthEnum RepeatMonth { get; set; }

    public GenericScheduleClass.RepeatWeekEnum RepeatWeek { get; set; }

    public HostPoolConfiguration.WeekdaysClass Weekdays { get; set; } = new ();
}
