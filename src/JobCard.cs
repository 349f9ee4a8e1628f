using System.ComponentModel;

namespace LantaTix;

/// <summary>
/// What one backup's card shows: its name, and under it the live row while it runs, that it waits
/// while it is queued, or else how its last run ended. Plain C#, so the window binds to it and the
/// tests build it.
/// </summary>
public sealed class JobCard : INotifyPropertyChanged
{
    private readonly BackupService _service;
    private string _name = "";
    private string _status = "";
    private string _detail = "";

    public JobCard(BackupJob job, BackupService service)
    {
        Job = job;
        _service = service;
        Refresh();
    }

    public BackupJob Job { get; }
    public string Name => _name;
    public string Status => _status;

    /// <summary>The file being copied; empty otherwise.</summary>
    public string Detail => _detail;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Reads the job and its run again. BackupJob does not notify, so an edited name
    /// shows from here too.</summary>
    public void Refresh()
    {
        string status;
        string detail = "";
        if (_service.IsRunning(Job) && _service.Current is { } run)
        {
            if (run.Scanning)
            {
                status = $"Checking files...  {Interlocked.Read(ref run.FilesChecked):N0} checked";
            }
            else
            {
                long total = Interlocked.Read(ref run.BytesTotal);
                status = $"Copying  {Interlocked.Read(ref run.FilesCopied):N0} of {Interlocked.Read(ref run.FilesToCopy):N0} files,  "
                    + $"{Format.Bytes(Math.Min(Interlocked.Read(ref run.BytesCopied), total))} of {Format.Bytes(total)}  ·  "
                    + Format.Duration(DateTime.Now - run.Started);
                detail = run.CurrentFile ?? "";
            }
        }
        else if (_service.IsQueued(Job))
        {
            status = _service.IsQueuedFull(Job) ? "Waiting to run a full backup" : "Waiting to run";
        }
        else if (Job.LastRun is { } last)
        {
            status = $"{last.Message}  ·  {Format.Ago(last.Finished)}";
        }
        else
        {
            status = "Not backed up yet";
        }

        Set(ref _name, Job.Name, nameof(Name));
        Set(ref _status, status, nameof(Status));
        Set(ref _detail, detail, nameof(Detail));
    }

    private void Set(ref string field, string value, string property)
    {
        if (field == value) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }
}
