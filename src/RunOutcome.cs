/*
 * Names the four ways a backup run can end, numbered 0 to 3.
 */
namespace LantaTix;

public enum RunOutcome
{
    Success = 0,
    Warnings = 1,
    Failed = 2,
    Cancelled = 3,
}
