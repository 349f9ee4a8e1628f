using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace LantaTix;

/// <summary>
/// NextAfter always returns a time strictly after the given moment. For a daily run at 2:00, after
/// 1:30 gives 2:00 the same day, and after exactly 2:00 gives 2:00 the next day. Weekly looks
/// across 8 days so that the same weekday a week on can still be reached once today's time has
/// passed: Sundays at 2:00, after Sunday 3:00, gives the next Sunday. Hourly treats any EveryHours
/// below 1 as 1.
/// </summary>
public class Schedule
{
    public ScheduleKind Kind { get; set; } = ScheduleKind.Manual;

    /// <summary>Hourly only: hours between runs.</summary>
    public int EveryHours { get; set; } = 1;

    /// <summary>Daily and weekly: time of day in minutes from midnight. Default 2 AM.</summary>
    public int TimeOfDayMinutes { get; set; } = 2 * 60;

    /// <summary>Weekly only.</summary>
    public List<DayOfWeek> Days { get; set; } = new() { DayOfWeek.Sunday };

    /// <summary>First run after the given moment, or null for manual-only.</summary>
    public DateTime? NextAfter(DateTime after) => Kind switch
    {
        ScheduleKind.Hourly => after.AddHours(Math.Max(1, EveryHours)),
        ScheduleKind.Daily =>
            after.Date.AddMinutes(TimeOfDayMinutes) is var t ? (t > after ? t : t.AddDays(1)) : null,
        ScheduleKind.Weekly when Days.Count == 0 => null,
        ScheduleKind.Weekly =>
            Enumerable.Range(0, 8)
                .Select(d => after.Date.AddDays(d).AddMinutes(TimeOfDayMinutes))
                .Where(t => t > after && Days.Contains(t.DayOfWeek))
                .Select(t => (DateTime?)t)
                .FirstOrDefault(),
        _ => null,
    };

    public string Describe()
    {
        // The date part is only a carrier for formatting. Under an English culture, 120 minutes
        // comes out as "2:00 AM".
        var time = DateTime.Today.AddMinutes(TimeOfDayMinutes).ToString("h:mm tt");
        // Weekly days are listed Monday first, because (d + 6) % 7 maps Monday (1) to 0 and Sunday
        // (0) to 6. Each name is cut to three letters, as in "Mon, Wed at 2:00 AM".
        return Kind switch
        {
            ScheduleKind.Hourly => EveryHours > 1 ? $"Every {EveryHours} hours" : "Every hour",
            ScheduleKind.Daily => $"Every day at {time}",
            ScheduleKind.Weekly when Days.Count == 0 => "Weekly (no days picked)",
            ScheduleKind.Weekly when Days.Count == 7 => $"Every day at {time}",
            ScheduleKind.Weekly =>
                string.Join(", ", Days.OrderBy(d => ((int)d + 6) % 7).Select(d => d.ToString()[..3]))
                + $" at {time}",
            _ => "Manual only",
        };
    }

    /// <summary>
    /// Days gets a new list so that editing the clone's days leaves the original's untouched.
    /// </summary>
    public Schedule Clone() => new()
    {
        Kind = Kind,
        EveryHours = EveryHours,
        TimeOfDayMinutes = TimeOfDayMinutes,
        Days = new List<DayOfWeek>(Days),
    };
}

/// <summary>Outcome of the most recent run, shown on the backup's card.</summary>
public class RunRecord
{
    public DateTime Started { get; set; }
    public DateTime Finished { get; set; }
    public RunOutcome Outcome { get; set; }
    public bool Full { get; set; }
    public long FilesCopied { get; set; }
    public long BytesCopied { get; set; }
    public long FilesChecked { get; set; }
    public int Problems { get; set; }
    public string Message { get; set; } = "";
    public string? LogPath { get; set; }
}

public class BackupJob
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "My Backup";
    public List<string> Sources { get; set; } = new();
    public string Destination { get; set; } = "";
    public bool UseSubfolders { get; set; } = true;
    public Schedule Schedule { get; set; } = new();
    public DateTime ScheduleAnchor { get; set; } = DateTime.Now;

    /// <summary>The next overdue full backup, armed when a schedule is saved and spent by the
    /// next scheduled run.</summary>
    public bool ScheduledFull { get; set; }

    public RunRecord? LastRun { get; set; }

    [JsonIgnore]
    public DateTime? NextRun
    {
        get
        {
            if (Schedule.Kind == ScheduleKind.Manual) return null;
            // The schedule counts from the later of the anchor and the last run's start, so any
            // run restarts the interval. With every 3 hours from a 09:00 anchor, a run started at
            // 10:30 moves the next one to 13:30.
            var after = ScheduleAnchor;
            if (LastRun is { } last && last.Started > after) after = last.Started;
            return Schedule.NextAfter(after);
        }
    }

    /// <summary>The actual destination a source is mirrored into.</summary>
    public string TargetFor(string source) =>
        UseSubfolders ? Path.Combine(Destination, SubfolderNameFor(source)) : Destination;

    /// <summary>"Pictures" for a Pictures folder, "Drive C" for the C: root. A whole drive
    /// keeps its drive letter in the folder name, which is what file managers call it.</summary>
    public static string SubfolderNameFor(string source)
    {
        // Trailing separators are trimmed before comparing and before GetFileName, which would
        // otherwise return an empty name for "D:\Photos\".
        var full = Path.GetFullPath(source);
        var root = Path.GetPathRoot(full) ?? "";

        if (string.Equals(full.TrimEnd('\\'), root.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
        {
            var letter = root.TrimEnd('\\', ':');
            // A root without a single drive letter, such as a network share, is named plain
            // "Drive".
            return letter.Length == 1 ? $"Drive {letter.ToUpperInvariant()}" : "Drive";
        }
        return Path.GetFileName(full.TrimEnd('\\'));
    }
}

/// <summary>The saved settings.</summary>
public class AppConfig
{
    public List<BackupJob> Jobs { get; set; } = new();
    public bool CloseToTray { get; set; } = true;
    public bool TrayHintShown { get; set; }
}
