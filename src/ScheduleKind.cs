/*
 * Names the four schedule choices, from manual only up to weekly.
 */
namespace LantaTix;

public enum ScheduleKind
{
    Manual = 0,
    Hourly = 1,
    Daily = 2,
    Weekly = 3,
}
