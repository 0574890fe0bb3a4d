/*
 * Holds only two nested enums, neither of which has values.
 */
namespace HydraShared
{
    public class GenericScheduleClass
    {
        public enum RepeatMonthEnum
        {
        }

        public enum RepeatWeekEnum
        {
        }
    }
}
