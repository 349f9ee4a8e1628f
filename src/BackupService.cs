/*
 * Holds the loaded settings and runs backups one at a time. Start puts a BackupRun on a queue, and
 * PumpAsync takes runs off in order, runs BackupEngine.Run on a pool thread, stores the result as
 * the job's LastRun and saves the settings. Current and the queue together describe what is busy,
 * Changed fires after each change, and Finished reports each completed run. RunHeadless bypasses
 * the queue and runs jobs directly on the calling thread.
 */
namespace LantaTix;

/// <summary>
/// Runs one job at a time and keeps the settings and their schedule.
/// </summary>
public sealed class BackupService
{
    /// <summary>
    /// Holds waiting runs only; the running one moves to Current. The flag keeps a second pump loop
    /// from starting.
    /// </summary>
    private readonly List<BackupRun> _queue = [];
    private bool _pumping;

    public AppConfig Config { get; } = ConfigStore.Load();
    public IReadOnlyList<BackupJob> Jobs => Config.Jobs;
    public BackupRun? Current { get; private set; }
    public bool IsBusy => Current is not null || _queue.Count > 0;

    public event Action? Changed;
    public event Action<BackupRun, RunRecord>? Finished;

    /// <summary>
    /// Jobs are compared by reference.
    /// </summary>
    public bool IsRunning(BackupJob job) => Current?.Job == job;
    public bool IsQueued(BackupJob job) => _queue.Any(r => r.Job == job);
    public bool IsQueuedFull(BackupJob job) => _queue.Any(r => r.Job == job && r.Full);

    public void Save() => ConfigStore.Save(Config);

    public void AddOrUpdate(BackupJob job)
    {
        if (!Config.Jobs.Contains(job)) Config.Jobs.Add(job);
        Save();
        Changed?.Invoke();
    }

    public void Remove(BackupJob job)
    {
        // Cancelling first keeps a queued run of the removed job from starting afterwards.
        Cancel(job);
        Config.Jobs.Remove(job);
        Save();
        Changed?.Invoke();
    }

    public void Start(BackupJob job, bool scheduled = false, bool full = false)
    {
        // A job already running or waiting is not queued again, even when this call asks for a
        // full run and the waiting one is quick.
        if (IsRunning(job) || IsQueued(job)) return;

        _queue.Add(new BackupRun(job, scheduled, full));
        Changed?.Invoke();
        // Not awaited; if a pump is already looping it returns at once and the loop picks up the
        // new run.
        _ = PumpAsync();
    }

    public void StartAll()
    {
        foreach (var job in Config.Jobs.ToList()) Start(job);
    }

    public void Cancel(BackupJob job)
    {
        _queue.RemoveAll(r => r.Job == job);
        // The running job keeps going until the engine notices, and its record still arrives
        // through PumpAsync.
        if (Current?.Job == job) Current.Cancel.Cancel();
        Changed?.Invoke();
    }

    public void CancelAll()
    {
        _queue.Clear();
        Current?.Cancel.Cancel();
        Changed?.Invoke();
    }

    /// <summary>Starts every job whose next scheduled run is due.</summary>
    public void CheckSchedules()
    {
        var now = DateTime.Now;
        foreach (var job in Config.Jobs.ToList())
        {
            // Jobs without a NextRun are never started from here.
            if (job.NextRun is { } next && next <= now)
                Start(job, scheduled: true, full: job.ScheduledFull);
        }
    }

    /// <summary>The job that will start next, and when, for showing in the window.</summary>
    public (BackupJob Job, DateTime When)? NextScheduled()
    {
        (BackupJob Job, DateTime When)? next = null;
        foreach (var job in Config.Jobs)
        {
            if (job.NextRun is not { } at) continue;
            // Strict comparison means a tie keeps the job listed first.
            if (next is null || at < next.Value.When) next = (job, at);
        }
        return next;
    }

    private async Task PumpAsync()
    {
        if (_pumping) return;
        _pumping = true;
        try
        {
            // The count is re-checked after each run, so runs queued during the await are picked
            // up too.
            while (_queue.Count > 0)
            {
                var run = _queue[0];
                _queue.RemoveAt(0);

                Current = run;
                Changed?.Invoke();

                var record = await Task.Run(() => BackupEngine.Run(run));

                run.Job.LastRun = record;
                Current = null;
                Save();
                Changed?.Invoke();
                Finished?.Invoke(run, record);
            }
        }
        finally
        {
            // Cleared even if a run throws, so a later Start can begin a new loop.
            _pumping = false;
        }
    }

    /// <summary>Runs the given jobs one after another as scheduled runs, without a window.</summary>
    public int RunHeadless(IEnumerable<BackupJob> jobs, bool full)
    {
        // Exit code: 0 when all succeed, 1 when any had warnings, 2 when any failed or was
        // cancelled; Warnings then Success gives 1.
        int worst = 0;
        foreach (var job in jobs)
        {
            var record = BackupEngine.Run(new BackupRun(job, scheduled: true, full: full));
            job.LastRun = record;
            Save();

            if (record.Outcome == RunOutcome.Warnings) worst = Math.Max(worst, 1);
            if (record.Outcome is RunOutcome.Failed or RunOutcome.Cancelled) worst = 2;
        }
        return worst;
    }
}
