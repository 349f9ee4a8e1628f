using System.Globalization;
using Xunit;

// LANTATIX_DATA is one variable for the whole process, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LantaTix.Tests;

/// <summary>A fresh temporary folder for each test, with LANTATIX_DATA pointed inside it.</summary>
public abstract class TempFolder : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("lantatix-").FullName;

    protected TempFolder()
    {
        Environment.SetEnvironmentVariable("LANTATIX_DATA", Path.Combine(Root, "data"));
        CultureInfo.CurrentCulture = new CultureInfo("en-US");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("LANTATIX_DATA", null);
        try { Directory.Delete(Root, true); } catch { }
    }

    /// <summary>A folder under Root holding the given files, each with its own name as text.</summary>
    protected string Folder(string name, params string[] files)
    {
        string dir = Path.Combine(Root, name);
        Directory.CreateDirectory(dir);
        foreach (string file in files)
        {
            string path = Path.Combine(dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file);
        }
        return dir;
    }

    protected BackupJob Job(string name, params string[] sources) =>
        new() { Name = name, Sources = sources.ToList(), Destination = Path.Combine(Root, "dest") };

    /// <summary>Starts the job as BACK UP NOW or FULL BACKUP does and waits for its result.</summary>
    protected static RunRecord RunOnce(BackupService service, BackupJob job, bool full = false)
    {
        var done = Watch(service, job);
        service.Start(job, false, full);
        return Wait(done).Record;
    }

    protected static TaskCompletionSource<(BackupRun Run, RunRecord Record)> Watch(BackupService service, BackupJob job)
    {
        var done = new TaskCompletionSource<(BackupRun, RunRecord)>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.Finished += (run, record) => { if (run.Job == job) done.TrySetResult((run, record)); };
        return done;
    }

    protected static (BackupRun Run, RunRecord Record) Wait(TaskCompletionSource<(BackupRun, RunRecord)> done)
    {
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "the run did not finish");
        return done.Task.Result;
    }

    /// <summary>Enough files that a run is still going when the test stops or queues behind it.</summary>
    protected string BigFolder(string name) =>
        Folder(name, Enumerable.Range(0, 400).Select(i => $"f{i}.txt").ToArray());
}
