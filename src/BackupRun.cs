namespace LantaTix;

/// <summary>
/// One backup run, queued or in progress. The engine updates the counters from its copy workers,
/// so they are fields it can pass by ref to Interlocked; the window reads them to show progress.
/// </summary>
public sealed class BackupRun
{
    public BackupRun(BackupJob job, bool scheduled, bool full)
    {
        Job = job;
        Scheduled = scheduled;
        Full = full;
    }

    public BackupJob Job { get; }
    public bool Scheduled { get; }
    public bool Full { get; }
    public CancellationTokenSource Cancel { get; } = new();

    /// <summary>When the engine began this run, for the elapsed time on the card.</summary>
    public DateTime Started { get; set; } = DateTime.Now;

    /// <summary>True until the engine has finished listing what to copy.</summary>
    public bool Scanning { get; set; } = true;
    public string? CurrentFile { get; set; }

    public long FilesChecked;
    public long FilesToCopy;
    public long FilesCopied;
    public long BytesTotal;
    public long BytesCopied;
    public long SpaceNeeded;
    public int Problems;
}
