/*
 * Drives BackupService end to end against real files in a temporary folder. Jobs are added,
 * started, queued, cancelled and scheduled, and the results are read back from disk and from each
 * job's LastRun. Several tests make a new BackupService midway, so the next step works only from
 * what the previous service saved. A job built on BigFolder keeps the worker busy long enough that
 * later jobs must wait in the queue. Watch and Wait hand back a chosen job's run and record once
 * it finishes.
 */
using Xunit;

namespace LantaTix.Tests;

/// <summary>The jobs of the window and the tray, through BackupService as the program joins it.</summary>
public class JobTests : TempFolder
{
    [Fact]
    public void QuickBackup_CopiesNewFiles_ThenNothing_ThenWhatChanged()
    {
        // The helper writes each file's relative path as its text, which the check on sub/b.txt
        // below relies on.
        string source = Folder("Work", "a.txt", Path.Combine("sub", "b.txt"));
        var service = new BackupService();
        service.AddOrUpdate(Job("Work", source));

        // The first run copies both files into dest/Work, the subfolder named after the source
        // folder.
        var first = RunOnce(service, service.Jobs[0]);
        Assert.Equal(RunOutcome.Success, first.Outcome);
        Assert.Equal(2, first.FilesCopied);
        Assert.Equal(Path.Combine("sub", "b.txt"), File.ReadAllText(Path.Combine(Root, "dest", "Work", "sub", "b.txt")));
        Assert.Contains("Copied 2 files", File.ReadAllText(first.LogPath!));

        // A new service reads the result back from config.json.
        service = new BackupService();
        Assert.Equal(first.Message, service.Jobs[0].LastRun!.Message);
        // Nothing has changed since the first run, so a quick backup copies 0 files.
        var second = RunOnce(service, service.Jobs[0]);
        Assert.Equal(0, second.FilesCopied);
        Assert.Equal("Everything was already up to date", second.Message);

        // Rewriting one file makes it the only one a quick backup copies on the third run.
        File.WriteAllText(Path.Combine(source, "a.txt"), "changed");
        service = new BackupService();
        var third = RunOnce(service, service.Jobs[0]);
        Assert.Equal(1, third.FilesCopied);
        Assert.Equal("changed", File.ReadAllText(Path.Combine(Root, "dest", "Work", "a.txt")));
    }

    [Fact]
    public void FullBackup_CopiesEveryFileAgain()
    {
        var service = new BackupService();
        service.AddOrUpdate(Job("Work", Folder("Work", "a.txt", "b.txt")));
        RunOnce(service, service.Jobs[0]);

        service = new BackupService();
        // With full set, both files are copied again even though neither changed since the first
        // run.
        var full = RunOnce(service, service.Jobs[0], full: true);
        Assert.True(full.Full);
        Assert.Equal(2, full.FilesCopied);
    }

    [Fact]
    public void Stop_DropsAQueuedRun_AndCancelsTheRunningOne()
    {
        var service = new BackupService();
        // BigFolder keeps Big running while Small is started, so Small has to wait in the queue.
        var running = Job("Big", BigFolder("Big"));
        var queued = Job("Small", Folder("Small", "a.txt"));
        service.AddOrUpdate(running);
        service.AddOrUpdate(queued);
        var done = Watch(service, running);

        service.Start(running);
        service.Start(queued);
        // Cancelling a queued job removes it from the queue, so it never runs and its LastRun
        // stays null.
        service.Cancel(queued);
        Assert.False(service.IsQueued(queued));
        // Cancelling the running job ends its run with a Cancelled outcome, after which the
        // service is idle.
        service.Cancel(running);

        Assert.Equal(RunOutcome.Cancelled, Wait(done).Record.Outcome);
        Assert.Null(queued.LastRun);
        Assert.False(service.IsBusy);
    }

    [Fact]
    public void StartAll_RunsEveryBackupOnce_AndStartIgnoresOneAlreadyWaiting()
    {
        var service = new BackupService();
        var a = Job("A", BigFolder("A"));
        var b = Job("B", Folder("B", "b.txt"));
        service.AddOrUpdate(a);
        service.AddOrUpdate(b);
        int finished = 0;
        // Interlocked keeps the count exact whichever thread raises Finished.
        service.Finished += (_, _) => Interlocked.Increment(ref finished);
        var last = Watch(service, b);

        // StartAll starts A at once and queues B behind it.
        service.StartAll();
        Assert.True(service.IsRunning(a));
        Assert.True(service.IsQueued(b));
        // Both Start calls are ignored: A is already running, and B stays a quick run instead of
        // becoming a full one.
        service.Start(a);
        service.Start(b, full: true);
        Assert.False(service.IsQueuedFull(b));

        Assert.Equal(RunOutcome.Success, Wait(last).Record.Outcome);
        Assert.False(service.IsBusy);
        // Two Finished events show that A and B each ran exactly once despite the extra Start
        // calls.
        Assert.Equal(2, finished);
        Assert.NotNull(a.LastRun);
    }

    [Fact]
    public void CheckSchedules_StartsADueJobAsScheduled_AndLeavesManualOnesAlone()
    {
        var service = new BackupService();
        var due = Job("Due", Folder("Due", "a.txt"));
        // A daily schedule anchored two days back is overdue, and ScheduledFull makes its run a
        // full one.
        due.Schedule = new Schedule { Kind = ScheduleKind.Daily };
        due.ScheduleAnchor = DateTime.Now.AddDays(-2);
        due.ScheduledFull = true;
        var manual = Job("Manual", Folder("Manual", "b.txt"));
        // Manual keeps the default Manual schedule, so even an old anchor never makes it due.
        manual.ScheduleAnchor = DateTime.Now.AddDays(-2);
        service.AddOrUpdate(due);
        service.AddOrUpdate(manual);
        var done = Watch(service, due);

        service.CheckSchedules();
        Assert.False(service.IsQueued(manual));
        var (run, record) = Wait(done);

        Assert.True(run.Scheduled);
        Assert.True(record.Full);
        Assert.Null(manual.LastRun);
        // The run restarts the interval, so the job is no longer due.
        Assert.True(due.NextRun > DateTime.Now);
    }

    [Fact]
    public void RunHeadless_ReturnsTheWorstResult()
    {
        var service = new BackupService();
        var good = Job("Good", Folder("Good", "a.txt"));
        var skips = Job("Skips", Folder("Skips", "b.txt"), Path.Combine(Root, "gone"));
        var failed = Job("Failed");

        // The exit code is the worst outcome: 0 when all succeed, 1 for warnings (a missing path
        // is skipped), 2 for a failure. A job with nothing selected fails.
        Assert.Equal(0, service.RunHeadless([good], full: false));
        Assert.Equal(1, service.RunHeadless([good, skips], full: false));
        Assert.Equal(2, service.RunHeadless([failed, skips], full: true));
        // The full flag reaches the record of each job in a headless run.
        Assert.True(skips.LastRun!.Full);
    }

    [Fact]
    public void AddEditAndDelete_SurviveAReload()
    {
        var service = new BackupService();
        var job = Job("Photos", Folder("Photos"));
        service.AddOrUpdate(job);
        job.Name = "Pictures";
        // A second AddOrUpdate of the same job updates it rather than adding a copy, as the single
        // job after reload shows.
        service.AddOrUpdate(job);

        var reloaded = new BackupService();
        Assert.Equal("Pictures", Assert.Single(reloaded.Jobs).Name);

        // Remove also saves, so a fresh service finds no jobs.
        reloaded.Remove(reloaded.Jobs[0]);
        Assert.Empty(new BackupService().Jobs);
    }

    [Fact]
    public void Card_ShowsNeverRun_Waiting_WaitingFull_AndTheLastResult()
    {
        var service = new BackupService();
        var running = Job("Big", BigFolder("Big"));
        var quick = Job("Quick", Folder("Quick", "a.txt"));
        var full = Job("Full", Folder("Full", "b.txt"));
        foreach (var job in new[] { running, quick, full }) service.AddOrUpdate(job);
        var quickCard = new JobCard(quick, service);
        var fullCard = new JobCard(full, service);
        // A job that has never run shows this before any Start.
        Assert.Equal("Not backed up yet", quickCard.Status);

        var done = Watch(service, running);
        service.Start(running);
        service.Start(quick);
        // Quick and Full wait behind Big, and the card text tells a queued full run apart from a
        // quick one.
        service.Start(full, full: true);
        quickCard.Refresh();
        fullCard.Refresh();
        Assert.Equal("Waiting to run", quickCard.Status);
        Assert.Equal("Waiting to run a full backup", fullCard.Status);
        // CancelAll empties the queue and stops Big before the reload.
        service.CancelAll();
        Wait(done);

        service = new BackupService();
        // Jobs keep the order they were added in, so index 1 is Quick. Its a.txt holds the 5
        // characters of its own name, which gives 5 bytes.
        RunOnce(service, service.Jobs[1]);
        var card = new JobCard(service.Jobs[1], service);
        Assert.Equal("Copied 1 file (5 bytes)  ·  just now", card.Status);

        // The name follows an edit, and the window hears of it.
        var changed = new List<string?>();
        // Only changed properties are raised: the status text stays the same, so Name is the sole
        // event.
        card.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        service.Jobs[1].Name = "Renamed";
        card.Refresh();
        Assert.Equal("Renamed", card.Name);
        Assert.Equal([nameof(JobCard.Name)], changed);
    }
}
