/*
 * Backs up a job's selected files and folders in two phases. Run first walks every source
 * (PlanSingleFile for single files, Scan for folders) into a plan of CopyItems, comparing each
 * with the destination's copy by size and write time. It then checks free space and copies the
 * plan on up to four threads through CopyFile. Counters on the shared BackupRun are updated with
 * Interlocked so progress can be read while both phases run. Every ending, including early
 * failures and cancellation, goes through Finish, which stamps the RunRecord and writes a summary
 * to the per-run Log, and Format turns byte counts and times into display text.
 */
using System.IO;
using System.Text;

namespace LantaTix;

/// <summary>
/// Copies a job's folders to its destination: only what is new or has changed since the
/// last run, judged by size and date. A file that is already there and the same is never
/// read -- that is what keeps repeat runs fast.
///
/// This is not a sync. Deleting something from a source does not remove it from the
/// destination, and files that other programs hold open are still copied as they are at
/// that moment.
/// </summary>
public static class BackupEngine
{
    /// <summary>
    /// A file being replaced is written under this name and only renamed into place once it
    /// is complete, so an interrupted run never leaves a broken file wearing the real one's
    /// name for the next run to trust.
    /// </summary>
    private const string PartSuffix = ".lantatix-part";

    /// <summary>How many files are copied at the same time.</summary>
    private const int CopyThreads = 4;

    /// <summary>
    /// Beyond this many copied files the log has a summary line instead.
    /// </summary>
    private const int MaxCopiedLinesInLog = 2000;

    /// <summary>
    /// Matched only in the top folder of a source that is itself a drive root; the same names
    /// deeper down are copied normally, and case is ignored.
    /// </summary>
    private static readonly HashSet<string> DriveRootSkips = new(StringComparer.OrdinalIgnoreCase)
    {
        "$RECYCLE.BIN",
        "System Volume Information",
        "pagefile.sys",
        "hiberfil.sys",
        "swapfile.sys",
        "DumpStack.log",
        "DumpStack.log.tmp",
    };

    /// <summary>
    /// Failures are reported through the returned RunRecord's Outcome and Message rather than
    /// thrown, and the log, once opened, is closed in the finally block.
    /// </summary>
    public static RunRecord Run(BackupRun run) {
        BackupJob job = run.Job;
        CancellationToken ct = run.Cancel.Token;
        var record = new RunRecord { Started = DateTime.Now, Full = run.Full };
        // The run gets the record's start time so the live run and its result show the same
        // moment.
        run.Started = record.Started;
        Log? log = null;

        try
        {
            // These checks run before the log is opened, so failing here writes no log file.
            if (job.Sources.Count == 0)
                return Fail(record, "Nothing is selected to back up.");
            if (string.IsNullOrWhiteSpace(job.Destination))
                return Fail(record, "No destination folder is set.");

            // GetFullPath turns a relative destination into an absolute one, so the root lookup
            // and later SamePath comparisons work on full paths.
            string destination = Path.GetFullPath(job.Destination);
            string? drive = Path.GetPathRoot(destination);
            // An empty root or a root folder that doesn't exist means the drive is absent; the
            // message falls back to the whole destination when there is no root at all.
            if (string.IsNullOrEmpty(drive) || !Directory.Exists(drive))
                return Fail(record, "The backup drive (" + (drive ?? destination) + ") isn't connected.");

            // Creates the destination and any missing parents; on repeat runs it already exists
            // and nothing happens.
            Directory.CreateDirectory(destination);
            // Kept in the outer variable too, so the outer catch and finally can write to and
            // close it.
            var opened = Log.Open(job, record.Started);
            log = opened;
            record.LogPath = opened.Path;
            opened.Line("LORVAREL Backup - " + job.Name);
            opened.Line($"Started {record.Started:yyyy-MM-dd HH:mm:ss}{(run.Scheduled ? " (scheduled)" : "")}");
            opened.Line(run.Full
                ? "Full backup: every file is copied again"
                : "Quick backup: only new and changed files are copied");
            opened.Line("");

            var plan = new List<CopyItem>();
            // Selected files all land in the destination under their own names, so a second file
            // whose name is taken would be copied over the first; it is skipped instead.
            var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in job.Sources)
            {
                ct.ThrowIfCancellationRequested();
                string source = Path.GetFullPath(entry);
                string target = Path.GetFullPath(job.TargetFor(source));
                opened.Line(source + "  ->  " + target);

                if (File.Exists(source))
                {
                    // Names are compared ignoring case, so "Report.docx" and "report.DOCX" from
                    // different folders collide and whichever is listed second is skipped.
                    if (fileNames.Add(Path.GetFileName(source)))
                        PlanSingleFile(source, destination, plan, run);
                    else
                        Problem(run, opened, source, "another selected file has the same name, so it was skipped");
                }
                else if (Directory.Exists(source))
                {
                    // A folder is refused when its target or the destination is that same folder;
                    // a destination nested deeper inside the source is handled in Scan instead.
                    if (SamePath(source, target) || SamePath(source, destination))
                        Problem(run, opened, source, "the destination is this same folder, so it was skipped");
                    else
                        Scan(source, target, destination, plan, run, opened, ct);
                }
                else
                {
                    // Neither a file nor a folder exists at the path; counting it as a problem
                    // makes the run end with Warnings rather than Success.
                    Problem(run, opened, source, "not found (is the drive connected?)");
                }
            }
            opened.Line("");
            // Planning is over here; the finally clears the flag as well for runs that end early.
            run.Scanning = false;

            // Read once planning is complete and used below to cap the reported bytes copied.
            long bytesTotal = Interlocked.Read(ref run.BytesTotal);
            // If DriveInfo rejects the root with an ArgumentException, the space check is skipped
            // and copying goes ahead.
            try
            {
                long free = new DriveInfo(drive).AvailableFreeSpace;
                // SpaceNeeded holds only growth per file: a 5 MB file replacing a 3 MB copy adds 2
                // MB, a new 4 MB file adds 4 MB, and a file that shrank adds nothing.
                long needed = Interlocked.Read(ref run.SpaceNeeded);
                if (needed > free)
                {
                    // Filled in before failing so the log summary still shows how many files were
                    // checked.
                    record.FilesChecked = Interlocked.Read(ref run.FilesChecked);
                    return Fail(record,
                        $"Not enough room on {drive} - needs {Format.Bytes(needed)}, only {Format.Bytes(free)} free.",
                        opened);
                }
            }
            catch (ArgumentException)
            {
            }

            // Incremented with Interlocked by the worker threads and read directly only after
            // Parallel.ForEach has returned.
            int copiedLines = 0;
            // Parallel.ForEach throws OperationCanceledException when its token is cancelled;
            // catching it lets the totals and the Cancelled message below still be recorded.
            try
            {
                // Each worker thread gets its own 1 MB buffer from the init delegate and hands it
                // back every iteration, so no two concurrent copies share a buffer; the last
                // delegate has nothing to release.
                Parallel.ForEach(plan,
                    new ParallelOptions { MaxDegreeOfParallelism = CopyThreads, CancellationToken = ct },
                    () => new byte[1024 * 1024],
                    (item, loop, buffer) =>
                    {
                        // Items not yet started when cancellation arrives are skipped, and Stop
                        // ends the loop.
                        if (ct.IsCancellationRequested)
                        {
                            loop.Stop();
                            return buffer;
                        }

                        // Shared by all workers, so it shows whichever copy started most recently.
                        run.CurrentFile = item.Source;
                        // Counts the bytes this item has already added to BytesCopied, so the
                        // finally adds only the rest.
                        long done = 0;
                        try
                        {
                            CopyFile(item, buffer, ref done, run, ct);
                            // Counted only after CopyFile returns, which is after the finished
                            // file has been renamed into place.
                            Interlocked.Increment(ref run.FilesCopied);
                            // With 2,500 copies, 2,000 lines are written and then one summary line
                            // for the other 500.
                            if (Interlocked.Increment(ref copiedLines) <= MaxCopiedLinesInLog)
                                opened.Line("copied   " + item.Source);
                        }
                        catch (OperationCanceledException)
                        {
                            // CopyFile has already deleted its partial file; a cancelled copy is
                            // not counted as a problem.
                            loop.Stop();
                        }
                        catch (Exception ex)
                        {
                            // Any other failure is logged and counted, and the remaining items
                            // carry on.
                            Problem(run, opened, item.Source, Explain(ex));
                        }
                        finally
                        {
                            // Progress always advances by the planned length: a 10 MB file that
                            // fails after 4 MB added 4 MB while copying and adds the other 6 MB
                            // here.
                            Interlocked.Add(ref run.BytesCopied, item.Length - done);
                        }
                        return buffer;
                    },
                    _ => { });
            }
            catch (OperationCanceledException)
            {
            }

            if (copiedLines > MaxCopiedLinesInLog)
                opened.Line($"...and {copiedLines - MaxCopiedLinesInLog:N0} more files copied");

            record.FilesChecked = Interlocked.Read(ref run.FilesChecked);
            record.FilesCopied = Interlocked.Read(ref run.FilesCopied);
            // The reported amount never exceeds the planned total.
            record.BytesCopied = Math.Min(Interlocked.Read(ref run.BytesCopied), bytesTotal);
            record.Problems = run.Problems;

            string copied = record.FilesCopied == 1
                ? "1 file (" + Format.Bytes(record.BytesCopied) + ")"
                : $"{record.FilesCopied:N0} files ({Format.Bytes(record.BytesCopied)})";

            // Cancellation takes precedence, so a cancelled run that also had skips reports
            // Cancelled.
            if (ct.IsCancellationRequested)
            {
                record.Outcome = RunOutcome.Cancelled;
                record.Message = "Cancelled after copying " + copied;
            }
            else if (record.Problems > 0)
            {
                record.Outcome = RunOutcome.Warnings;
                string skipped = record.Problems == 1
                    ? "1 item was skipped"
                    : $"{record.Problems:N0} items were skipped";
                // With nothing copied, FilesToCopy tells apart a run where nothing needed copying
                // (only unusable sources) from one where every planned copy failed, e.g. "Nothing
                // new to copy, 2 items were skipped".
                record.Message = record.FilesCopied == 0
                    ? (Interlocked.Read(ref run.FilesToCopy) == 0 ? "Nothing new to copy, " : "Nothing could be copied, ") + skipped
                    : "Copied " + copied + ", " + skipped;
            }
            else
            {
                record.Outcome = RunOutcome.Success;
                record.Message = record.FilesCopied == 0
                    ? "Everything was already up to date"
                    : "Copied " + copied;
            }
            // Finish writes the summary before the finally disposes the log; reversing that order
            // would write to a closed writer.
            return Finish(record, opened);
        }
        catch (OperationCanceledException)
        {
            // Reached when cancellation is thrown during planning, in the source loop or inside
            // Scan; copying had not started, so FilesCopied is not filled in.
            record.Outcome = RunOutcome.Cancelled;
            record.Message = "Cancelled";
            record.FilesChecked = Interlocked.Read(ref run.FilesChecked);
            record.Problems = run.Problems;
            return Finish(record, log);
        }
        catch (Exception ex)
        {
            // Any other exception, such as the log failing to open, becomes a Failed record; log
            // can still be null here.
            record.FilesChecked = Interlocked.Read(ref run.FilesChecked);
            record.Problems = run.Problems;
            return Fail(record, Explain(ex), log);
        }
        finally
        {
            // Runs on every exit, including the early returns above.
            run.Scanning = false;
            log?.Dispose();
        }
    }

    /// <summary>
    /// A single selected file always lands directly in the destination folder under its own name;
    /// in a full run it is always planned, otherwise only when missing there or Same reports a
    /// difference.
    /// </summary>
    private static void PlanSingleFile(string source, string targetDir, List<CopyItem> plan, BackupRun run)
    {
        var file = new FileInfo(source);
        string target = Path.Combine(targetDir, file.Name);
        Interlocked.Increment(ref run.FilesChecked);

        // When no target exists, its length counts as zero for the space estimate.
        var existing = new FileInfo(target);
        if (!run.Full && existing.Exists &&
            Same(file.Length, file.LastWriteTimeUtc, existing.Length, existing.LastWriteTimeUtc))
            return;

        plan.Add(new CopyItem(source, target, file.Length));
        Interlocked.Increment(ref run.FilesToCopy);
        Interlocked.Add(ref run.BytesTotal, file.Length);
        Interlocked.Add(ref run.SpaceNeeded, Math.Max(0L, file.Length - (existing.Exists ? existing.Length : 0L)));
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack instead of recursion, and lists each
    /// target folder once, so comparing a source file is a dictionary lookup rather than a query
    /// per file.
    /// </summary>
    private static void Scan(string sourceRoot, string targetRoot, string destination, List<CopyItem> plan,
        BackupRun run, Log log, CancellationToken ct)
    {
        // True only for a source such as "D:\", whose root is itself; "D:\Photos" gives false.
        bool isDriveRoot = SamePath(sourceRoot, Path.GetPathRoot(sourceRoot) ?? "");
        var pending = new Stack<(string Source, string Target)>();
        pending.Push((sourceRoot, targetRoot));
        // Reused for every folder and cleared on each pop; keys ignore case like Windows file
        // names.
        var existing = new Dictionary<string, (long Length, DateTime Modified)>(StringComparer.OrdinalIgnoreCase);

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (sourceDir, targetDir) = pending.Pop();
            run.CurrentFile = sourceDir;
            existing.Clear();

            try
            {
                var target = new DirectoryInfo(targetDir);
                if (target.Exists)
                {
                    foreach (var file in target.EnumerateFiles())
                        existing[file.Name] = (file.Length, file.LastWriteTimeUtc);
                }
                else
                {
                    // A missing target folder is created now, even if the source folder later
                    // turns out empty or unreadable.
                    target.Create();
                }
            }
            catch (Exception ex)
            {
                Problem(run, log, targetDir, "couldn't prepare the backup folder: " + Explain(ex));
                // Skipping here means neither this folder's files nor its subfolders are planned.
                continue;
            }

            try
            {
                bool atDriveRoot = isDriveRoot && SamePath(sourceDir, sourceRoot);
                foreach (var entry in new DirectoryInfo(sourceDir).EnumerateFileSystemInfos())
                {
                    if (atDriveRoot && DriveRootSkips.Contains(entry.Name)) continue;

                    if (entry is DirectoryInfo dir)
                    {
                        // Reparse points such as junctions and symbolic links are not followed, so
                        // a link back up the tree can't loop; the destination folder is skipped
                        // when it lies inside the source.
                        if ((dir.Attributes & FileAttributes.ReparsePoint) == 0 && !SamePath(dir.FullName, destination))
                            pending.Push((dir.FullName, Path.Combine(targetDir, dir.Name)));
                    }
                    else if (entry is FileInfo file && !file.Name.EndsWith(PartSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        // Files ending in PartSuffix were left out above, so half-written copies
                        // inside a source are never backed up.
                        Interlocked.Increment(ref run.FilesChecked);
                        long existingLength = 0;
                        // A comparison happens only when the target folder already has a file of
                        // that name; new files are planned with zero existing length.
                        if (existing.TryGetValue(file.Name, out var there))
                        {
                            if (!run.Full && Same(file.Length, file.LastWriteTimeUtc, there.Length, there.Modified))
                                continue;
                            existingLength = there.Length;
                        }

                        plan.Add(new CopyItem(file.FullName, Path.Combine(targetDir, file.Name), file.Length));
                        Interlocked.Increment(ref run.FilesToCopy);
                        Interlocked.Add(ref run.BytesTotal, file.Length);
                        Interlocked.Add(ref run.SpaceNeeded, Math.Max(0L, file.Length - existingLength));
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Entries planned or folders pushed before the error stay in place and planning
                // continues with the remaining folders; cancellation is not caught and reaches
                // Run.
                Problem(run, log, sourceDir, "couldn't read this folder: " + Explain(ex));
            }
        }
    }

    /// <summary>Compares sizes and timestamps; never opens a file.</summary>
    private static bool Same(long lengthA, DateTime modifiedA, long lengthB, DateTime modifiedB) =>
        lengthA == lengthB && Math.Abs((modifiedA - modifiedB).TotalSeconds) <= 2;

    /// <summary>
    /// Writes into Target plus PartSuffix and renames that over the target only after the copy and
    /// its timestamps are done.
    /// </summary>
    private static void CopyFile(CopyItem item, byte[] buffer, ref long done, BackupRun run, CancellationToken ct)
    {
        // Creates the target's folder if missing; nothing happens when Scan already made it.
        Directory.CreateDirectory(Path.GetDirectoryName(item.Target)!);
        string part = item.Target + PartSuffix;
        bool moved = false;
        try
        {
            var info = new FileInfo(item.Source);
            // Sharing ReadWrite and Delete lets the source open while other programs have it open
            // for writing; a buffer size of 1 turns off FileStream's own buffering, since reads
            // already go through the 1 MB buffer.
            using (var input = new FileStream(item.Source, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan))
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write,
                       FileShare.None, 1, FileOptions.SequentialScan))
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // Checked after each block, so a cancel stops within one buffer's worth of
                    // data.
                    ct.ThrowIfCancellationRequested();
                    output.Write(buffer, 0, read);
                    done += read;
                    // Updated per block for live progress; done mirrors it for this item.
                    Interlocked.Add(ref run.BytesCopied, read);
                }
            }

            // Writing set the part file's write time to now; without the source's time, Same would
            // never match on the next run and the file would be copied every time.
            File.SetCreationTimeUtc(part, info.CreationTimeUtc);
            File.SetLastWriteTimeUtc(part, info.LastWriteTimeUtc);

            // A read-only existing target is made writable first so the overwriting move isn't
            // refused.
            if (File.Exists(item.Target))
            {
                var attributes = File.GetAttributes(item.Target);
                if ((attributes & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(item.Target, attributes & ~FileAttributes.ReadOnly);
            }

            // Until this rename the old copy is untouched, so a failure anywhere above leaves the
            // previous backup intact.
            File.Move(part, item.Target, overwrite: true);
            moved = true;

            // Only ReadOnly, Hidden and System are carried over, and only after the rename, so a
            // read-only flag can't block the move.
            var keep = info.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
            if (keep != 0)
                File.SetAttributes(item.Target, File.GetAttributes(item.Target) | keep);
        }
        finally
        {
            // On any failure or cancel before the rename, the partial file is deleted, ignoring
            // errors, while the exception still propagates.
            if (!moved)
            {
                try { File.Delete(part); } catch { }
            }
        }
    }

    /// <summary>
    /// The log is optional because failures found before it opens have none.
    /// </summary>
    private static RunRecord Fail(RunRecord record, string message, Log? log = null)
    {
        record.Outcome = RunOutcome.Failed;
        record.Message = message;
        return Finish(record, log);
    }

    private static RunRecord Finish(RunRecord record, Log? log)
    {
        // Stamped here so every exit path records a finish time; without a log only the record is
        // filled in.
        record.Finished = DateTime.Now;
        if (log != null)
        {
            log.Line("");
            log.Line($"{record.Outcome}: {record.Message}");
            // E.g. a 90-second run logs "Checked 1,204 files in 1 min 30 sec".
            log.Line($"Checked {record.FilesChecked:N0} files in {Format.Duration(record.Finished - record.Started)}");
        }
        return record;
    }

    private static void Problem(BackupRun run, Log log, string path, string reason)
    {
        // Interlocked because copy workers call this concurrently; the log line itself is
        // serialized by Log's lock.
        Interlocked.Increment(ref run.Problems);
        log.Line("SKIPPED  " + path + "  -  " + reason);
    }

    /// <summary>
    /// The low 16 bits of an IOException's HResult hold a Windows error code, matched against
    /// specific codes; anything unmatched falls back to the exception's own message.
    /// </summary>
    private static string Explain(Exception ex) => ex switch
    {
        UnauthorizedAccessException => "Windows wouldn't allow access to it",
        FileNotFoundException or DirectoryNotFoundException => "it disappeared before it could be copied",
        PathTooLongException => "the path is too long",
        IOException io when (io.HResult & 0xFFFF) is 32 or 33 => "it's in use by another program",
        IOException io when (io.HResult & 0xFFFF) is 112 or 39 => "the backup drive is full",
        _ => ex.Message,
    };

    /// <summary>
    /// Trailing backslashes are dropped and case ignored, so "D:\Backup\" equals "d:\backup", and a
    /// root "D:\" compares as "D:" on both sides.
    /// </summary>
    public static bool SamePath(string a, string b) =>
        string.Equals(a.TrimEnd('\\'), b.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A separator is required after the folder, so "D:\Backup2\x" is not inside "D:\Backup", and a
    /// folder is not inside itself.
    /// </summary>
    public static bool IsInside(string path, string folder) =>
        path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Length is the size seen while planning; it feeds the totals and progress, not the copy loop.
    /// </summary>
    private readonly record struct CopyItem(string Source, string Target, long Length);

    /// <summary>
    /// One log file per run; Line and Dispose share a lock because copy workers write at the same
    /// time.
    /// </summary>
    private sealed class Log : IDisposable {
        /// <summary>Runs whose logs are kept.</summary>
        private const int KeepLogs = 40;

        private readonly StreamWriter _writer;
        public string Path { get; }
        private readonly object _gate = new();

        private Log(string path) {
            Path = path;
            // Overwrites any file of the same name and writes UTF-8 without a byte order mark.
            _writer = new StreamWriter(path, append: false, new UTF8Encoding(false));
        }

        public static Log Open(BackupJob job, DateTime started) {
            Directory.CreateDirectory(ConfigStore.LogDir);

            // Deletes all but the 39 most recently written .log files, so with the new one at most
            // 40 remain; a file that can't be deleted is left.
            foreach (var old in new DirectoryInfo(ConfigStore.LogDir).GetFiles("*.log")
                                .OrderByDescending(f => f.LastWriteTimeUtc)
                                .Skip(KeepLogs - 1))
            {
                try { old.Delete(); } catch { }
            }

            // Characters not allowed in file names become '_', so a job named "A/B" gives "A_B".
            string safeName = string.Concat(job.Name.Select(c =>
                System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The start-time stamp comes first so log names sort by when each run started.
            return new Log(System.IO.Path.Combine(ConfigStore.LogDir,
                $"{started:yyyy-MM-dd_HHmmss}_{safeName}.log"));
        }

        public void Line(string text)
        {
            lock (_gate) _writer.WriteLine(text);
        }

        public void Dispose()
        {
            // Taking the same lock means a worker can't be midway through a line when the writer
            // closes.
            lock (_gate) _writer.Dispose();
        }
    }
}

public static class Format
{
    /// <summary>
    /// 1000 gives "1,000 bytes" and 1536 gives "1.5 KB"; anything at or above a terabyte stays in
    /// TB.
    /// </summary>
    public static string Bytes(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB", "TB"];
        double value = bytes;
        int u = 0;
        while (value >= 1024 && u < units.Length - 1) { value /= 1024; u++; }
        return u == 0 ? $"{bytes:N0} bytes" : $"{value:0.#} {units[u]}";
    }

    public static string Duration(TimeSpan span)
    {
        // 45 seconds gives "45 sec", 90 seconds "1 min 30 sec", three and a half hours "3 hr 30
        // min".
        if (span.TotalSeconds < 1) return "under a second";
        if (span.TotalMinutes < 1) return $"{span.Seconds} sec";
        if (span.TotalHours < 1) return $"{span.Minutes} min {span.Seconds} sec";
        return $"{(int)span.TotalHours} hr {span.Minutes} min";
    }

    public static string Ago(DateTime when)
    {
        var since = DateTime.Now - when;
        if (since.TotalSeconds < 60) return "just now";
        if (since.TotalMinutes < 60) return Plural((int)since.TotalMinutes, "minute") + " ago";
        // Same calendar day but over an hour ago shows whole hours, so 3 h 40 min ago reads "3
        // hours ago".
        if (when.Date == DateTime.Today) return Plural((int)since.TotalHours, "hour") + " ago";
        if (when.Date == DateTime.Today.AddDays(-1)) return $"yesterday at {when:h:mm tt}";
        return $"{when:MMM d} at {when:h:mm tt}";
    }

    public static string Upcoming(DateTime when)
    {
        if (when <= DateTime.Now) return "any moment now";
        if (when.Date == DateTime.Today) return $"today at {when:h:mm tt}";
        if (when.Date == DateTime.Today.AddDays(1)) return $"tomorrow at {when:h:mm tt}";
        // Within the coming week the weekday name is shown; further out, month and day.
        if (when.Date < DateTime.Today.AddDays(7)) return $"{when:dddd} at {when:h:mm tt}";
        return $"{when:MMM d} at {when:h:mm tt}";
    }

    /// <summary>
    /// Only exactly 1 stays singular, so 0 gives "0 minutes".
    /// </summary>
    private static string Plural(int n, string word) => n == 1 ? $"1 {word}" : $"{n} {word}s";
}
