/*
 * Recurrence options for a recording, each pinned to an explicit integer value.
 */
namespace EnregistreurRadio
{
    public enum Repeat
    {
        Once = 0,
        Daily = 1,
        Weekdays = 2,
        Weekly = 3,
    }
}
