/*
 * Checks the rules beneath the jobs without the service's queue. BackupEngine.Run is called
 * directly through the Run helper, and Schedule, BackupJob, ConfigStore and Format are tested as
 * plain values. The engine tests trace which items are copied, skipped or refused, and how each
 * case shows in the outcome, the message and the log. The schedule and format tests pin exact
 * times and texts at the edges where one rule gives way to the next. They work from fixed dates,
 * or from today so the expected text follows the clock.
 */
using Xunit;

namespace LantaTix.Tests;

/// <summary>The rules the jobs rest on: the engine's paths, schedules, names, settings and texts.</summary>
public class RuleTests : TempFolder
{
    /// <summary>
    /// Runs one job straight on the engine, with no service or queue around it.
    /// </summary>
    private static RunRecord Run(BackupJob job) => BackupEngine.Run(new BackupRun(job, false, false));

    [Fact]
    public void Engine_FailsOrSkips_WithAReason()
    {
        // A job with no sources gives this reason.
        Assert.Equal("Nothing is selected to back up.", Run(Job("Empty")).Message);

        var noDestination = Job("NoDest", Folder("Work", "a.txt"));
        // A destination of only whitespace counts as none set.
        noDestination.Destination = " ";
        var failed = Run(noDestination);
        Assert.Equal(RunOutcome.Failed, failed.Outcome);
        Assert.Equal("No destination folder is set.", failed.Message);

        // A source path that no longer exists is skipped, which gives Warnings instead of Failed.
        var gone = Run(Job("Gone", Path.Combine(Root, "gone")));
        Assert.Equal(RunOutcome.Warnings, gone.Outcome);
        Assert.Equal("Nothing new to copy, 1 item was skipped", gone.Message);

        // A folder can't be backed up into itself.
        var self = Job("Self", Path.Combine(Root, "dest"));
        // Without subfolders the target is dest itself, the same folder as the source, so the
        // engine skips it and says why in the log.
        self.UseSubfolders = false;
        Folder("dest", "a.txt");
        var same = Run(self);
        Assert.Equal(RunOutcome.Warnings, same.Outcome);
        Assert.Contains("the destination is this same folder", File.ReadAllText(same.LogPath!));
    }

    [Fact]
    public void Engine_SkipsPartFiles_AndPutsASingleFileStraightIntoTheDestination()
    {
        // The .lantatix-part file is left out entirely, so FilesChecked counts only a.txt and
        // c.txt, 2 in all.
        string folder = Folder("Work", "a.txt", "b.txt.lantatix-part");
        string file = Path.Combine(Folder("Loose", "c.txt"), "c.txt");

        var record = Run(Job("Mixed", folder, file));

        Assert.Equal(RunOutcome.Success, record.Outcome);
        Assert.Equal(2, record.FilesChecked);
        Assert.True(File.Exists(Path.Combine(Root, "dest", "Work", "a.txt")));
        Assert.False(File.Exists(Path.Combine(Root, "dest", "Work", "b.txt.lantatix-part")));
        // A selected single file lands in the destination root, not in a subfolder.
        Assert.True(File.Exists(Path.Combine(Root, "dest", "c.txt")));

        // A second selected file of the same name is skipped, not copied over the first.
        string other = Path.Combine(Folder("Other"), "c.txt");
        File.WriteAllText(other, "other c");
        var twice = Run(Job("Twice", file, other));
        Assert.Equal(RunOutcome.Warnings, twice.Outcome);
        // The first c.txt, whose text is its own name, is still the one in dest.
        Assert.Equal("c.txt", File.ReadAllText(Path.Combine(Root, "dest", "c.txt")));
    }

    [Fact]
    public void Engine_SkipsTheDestinationWhenItLiesInsideTheSource()
    {
        string source = Folder("Home", "a.txt", Path.Combine("backup", "old.txt"));
        var job = Job("Home", source);
        // The destination is a folder inside the source, so the engine leaves it out of the copy.
        job.Destination = Path.Combine(source, "backup");

        var record = Run(job);

        // Only a.txt is copied, since backup/old.txt lies in the destination. No
        // backup/Home/backup nesting appears.
        Assert.Equal(1, record.FilesCopied);
        Assert.False(Directory.Exists(Path.Combine(source, "backup", "Home", "backup")));
    }

    [Fact]
    public void LogFolder_KeepsTheNewest40Logs()
    {
        Directory.CreateDirectory(ConfigStore.LogDir);
        for (int i = 0; i < 45; i++)
        {
            string old = Path.Combine(ConfigStore.LogDir, $"old{i}.log");
            File.WriteAllText(old, "");
            // Each old log is a minute newer than the one before, so old0 is the oldest.
            File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1).AddMinutes(i));
        }

        var record = Run(Job("Work", Folder("Work", "a.txt")));

        var logs = Directory.GetFiles(ConfigStore.LogDir, "*.log");
        // 45 old logs plus the new one make 46. Keeping the newest 40 deletes the six oldest, old0
        // to old5, and leaves old6.
        Assert.Equal(40, logs.Length);
        Assert.Contains(record.LogPath, logs);
        Assert.DoesNotContain(Path.Combine(ConfigStore.LogDir, "old5.log"), logs);
        Assert.Contains(Path.Combine(ConfigStore.LogDir, "old6.log"), logs);
    }

    [Fact]
    public void Schedule_NextAfter_AtItsBoundaries()
    {
        var sunday = new DateTime(2026, 12, 13);
        var daily = new Schedule { Kind = ScheduleKind.Daily };
        // Starting from a Sunday at midnight: at 1:30 the default daily time of 2:00 is still
        // ahead that day. From exactly 2:00 the next run is the following day, so the next time is
        // always strictly after the given one.
        Assert.Equal(sunday.AddHours(2), daily.NextAfter(sunday.AddMinutes(90)));
        Assert.Equal(sunday.AddDays(1).AddHours(2), daily.NextAfter(sunday.AddHours(2)));

        var weekly = new Schedule { Kind = ScheduleKind.Weekly };
        // The default weekly days hold Sunday and no other day, since from Sunday 3:00 the next
        // run is the following Sunday at 2:00.
        Assert.Equal(sunday.AddDays(7).AddHours(2), weekly.NextAfter(sunday.AddHours(3)));
        weekly.Days.Clear();
        // With no days picked there is no next run.
        Assert.Null(weekly.NextAfter(sunday));

        // EveryHours of 0 is treated as 1 hour. A new Schedule is Manual and has no next run.
        Assert.Equal(sunday.AddHours(1), new Schedule { Kind = ScheduleKind.Hourly, EveryHours = 0 }.NextAfter(sunday));
        Assert.Null(new Schedule().NextAfter(sunday));
    }

    [Fact]
    public void Schedule_Describe()
    {
        Assert.Equal("Every hour", new Schedule { Kind = ScheduleKind.Hourly }.Describe());
        Assert.Equal("Every 3 hours", new Schedule { Kind = ScheduleKind.Hourly, EveryHours = 3 }.Describe());
        // The default time of day is 2:00 AM.
        Assert.Equal("Every day at 2:00 AM", new Schedule { Kind = ScheduleKind.Daily }.Describe());
        var weekly = new Schedule { Kind = ScheduleKind.Weekly, TimeOfDayMinutes = 13 * 60 + 30,
            Days = [DayOfWeek.Sunday, DayOfWeek.Wednesday, DayOfWeek.Monday] };
        // Days print Monday first whatever order they were picked in. 13 * 60 + 30 = 810 minutes,
        // which is 1:30 PM.
        Assert.Equal("Mon, Wed, Sun at 1:30 PM", weekly.Describe());
        weekly.Days = Enum.GetValues<DayOfWeek>().ToList();
        // All seven days picked reads as every day.
        Assert.Equal("Every day at 1:30 PM", weekly.Describe());
        weekly.Days.Clear();
        Assert.Equal("Weekly (no days picked)", weekly.Describe());
        Assert.Equal("Manual only", new Schedule().Describe());
    }

    [Fact]
    public void NextRun_CountsFromTheLaterOfAnchorAndLastRun()
    {
        var anchor = new DateTime(2026, 12, 14, 9, 0, 0);
        var job = new BackupJob { ScheduleAnchor = anchor, Schedule = new Schedule { Kind = ScheduleKind.Hourly, EveryHours = 3 } };
        // With no last run the interval counts from the anchor: 9:00 plus 3 hours is 12:00.
        Assert.Equal(anchor.AddHours(3), job.NextRun);

        job.LastRun = new RunRecord { Started = anchor.AddMinutes(90) };
        // A run at 10:30 is later than the anchor, so the next run is 10:30 plus 3 hours, 13:30,
        // which is the anchor plus 4.5 hours.
        Assert.Equal(anchor.AddHours(4.5), job.NextRun);

        job.LastRun.Started = anchor.AddHours(-5);
        // A run before the anchor is ignored, and the anchor counts again.
        Assert.Equal(anchor.AddHours(3), job.NextRun);

        job.Schedule.Kind = ScheduleKind.Manual;
        Assert.Null(job.NextRun);
    }

    [Fact]
    public void SubfolderNames_AndTargets()
    {
        string pictures = Path.Combine(Root, "Pictures");
        Assert.Equal("Pictures", BackupJob.SubfolderNameFor(pictures));
        // A drive root has no folder name, so its subfolder name starts with Drive.
        Assert.StartsWith("Drive", BackupJob.SubfolderNameFor(Path.GetPathRoot(Root)!));

        var job = new BackupJob { Destination = Path.Combine(Root, "dest") };
        Assert.Equal(Path.Combine(Root, "dest", "Pictures"), job.TargetFor(pictures));
        job.UseSubfolders = false;
        // Without subfolders every source targets the destination itself.
        Assert.Equal(Path.Combine(Root, "dest"), job.TargetFor(pictures));
    }

    [Fact]
    public void ConfigStore_RoundTrips_SetsABadFileAside_AndIgnoresABlankOverride()
    {
        var config = new AppConfig { CloseToTray = false };
        config.Jobs.Add(new BackupJob { Name = "Docs", Schedule = new Schedule { Kind = ScheduleKind.Weekly } });
        ConfigStore.Save(config);
        // Enum values are written by name, not as numbers.
        Assert.Contains("\"Weekly\"", File.ReadAllText(ConfigStore.ConfigPath));
        var loaded = ConfigStore.Load();
        Assert.False(loaded.CloseToTray);
        Assert.Equal(ScheduleKind.Weekly, Assert.Single(loaded.Jobs).Schedule.Kind);

        File.WriteAllText(ConfigStore.ConfigPath, "{ not json");
        // Unreadable JSON loads as an empty config, and the broken file is kept beside it with
        // .bad added.
        Assert.Empty(ConfigStore.Load().Jobs);
        Assert.Equal("{ not json", File.ReadAllText(ConfigStore.ConfigPath + ".bad"));

        // A whitespace-only override is ignored and the default data folder is used.
        Environment.SetEnvironmentVariable("LANTATIX_DATA", "  ");
        Assert.EndsWith(Path.Combine("LORVAREL Studios", "LORVAREL Backup"), ConfigStore.DataDir);
    }

    [Fact]
    public void Format_AtItsEdges()
    {
        // A size under 1,024 stays in bytes with digit grouping. 1,536 is 1.5 × 1,024, so it reads
        // 1.5 KB. TB is the largest unit, so 2,048 TB is not raised further.
        Assert.Equal("1,000 bytes", Format.Bytes(1000));
        Assert.Equal("1.5 KB", Format.Bytes(1536));
        Assert.Equal("2048 TB", Format.Bytes(2048L << 40));

        // Under a second reads as text and under a minute as seconds only. After that come two
        // units, minutes and seconds, then hours and minutes, with 26 hours staying in hours
        // rather than days.
        Assert.Equal("under a second", Format.Duration(TimeSpan.FromMilliseconds(999)));
        Assert.Equal("59 sec", Format.Duration(TimeSpan.FromSeconds(59)));
        Assert.Equal("1 min 0 sec", Format.Duration(TimeSpan.FromMinutes(1)));
        Assert.Equal("26 hr 0 min", Format.Duration(TimeSpan.FromHours(26)));

        var today = DateTime.Today;
        // A time already past reads as any moment now. Six days ahead gives the weekday name, and
        // seven or more gives the month and day.
        Assert.Equal("any moment now", Format.Upcoming(DateTime.Now.AddMinutes(-1)));
        Assert.Equal("tomorrow at 9:00 AM", Format.Upcoming(today.AddDays(1).AddHours(9)));
        Assert.Equal($"{today.AddDays(6):dddd} at 9:00 AM", Format.Upcoming(today.AddDays(6).AddHours(9)));
        Assert.Equal($"{today.AddDays(7):MMM d} at 9:00 AM", Format.Upcoming(today.AddDays(7).AddHours(9)));

        // 30 seconds back is just now, and 90 seconds rounds down to 1 minute. Yesterday is named,
        // and two days back gives the month and day.
        Assert.Equal("just now", Format.Ago(DateTime.Now.AddSeconds(-30)));
        Assert.Equal("1 minute ago", Format.Ago(DateTime.Now.AddSeconds(-90)));
        Assert.Equal("yesterday at 9:00 PM", Format.Ago(today.AddDays(-1).AddHours(21)));
        Assert.Equal($"{today.AddDays(-2):MMM d} at 9:00 AM", Format.Ago(today.AddDays(-2).AddHours(9)));
    }
}
