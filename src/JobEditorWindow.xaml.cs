/*
 * A WPF dialog that edits a BackupJob's name, sources, destination, subfolder option and schedule.
 * The constructor copies the job into the controls while _loading is set, so Update and the name
 * tracking ignore those programmatic changes. After that, every control change, and every add or
 * remove in the source collection, calls Update, which rebuilds the preview, the same-drive
 * warning, the visible schedule rows and the summary from the controls alone. Save_Click validates
 * the controls and writes them into Job only if no check fails. When the schedule differs from the
 * snapshot taken at construction, it also resets ScheduleAnchor.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace LantaTix;

/// <summary>
/// One screen for everything about a backup: name, folders, drives, files, where the copy goes,
/// and - optionally - when it should run by itself.
/// </summary>
public partial class JobEditorWindow : Window
{
    private const string DefaultName = "My Backup";

    /// <summary>
    /// Each HoursBox item is added in this order, so a selected index maps straight back to an hour
    /// count in ReadSchedule.
    /// </summary>
    private static readonly int[] HourChoices = { 1, 2, 3, 4, 6, 8, 12 };

    /// <summary>
    /// The day chips are laid out Monday first, even though DayOfWeek itself starts at Sunday.
    /// </summary>
    private static readonly DayOfWeek[] WeekOrder =
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday,
        DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday
    };

    private readonly ObservableCollection<string> _sources = new();
    /// <summary>
    /// Minutes after midnight, one per TimeBox item and in the same order, so TimeBox.SelectedIndex
    /// indexes this list.
    /// </summary>
    private readonly List<int> _timeChoices = new();
    private readonly bool _isNew;
    /// <summary>
    /// Save_Click compares the saved schedule against this to decide whether the schedule anchor
    /// must be reset.
    /// </summary>
    private readonly Schedule _originalSchedule;
    /// <summary>
    /// Once true, adding the first source no longer overwrites the name.
    /// </summary>
    private bool _nameTouched;
    /// <summary>
    /// Stays true while code rather than the user sets control values, so Update returns early and
    /// NameBox_TextChanged does not count those edits.
    /// </summary>
    private bool _loading = true;

    /// <summary>The job being edited. Untouched on CANCEL.</summary>
    public BackupJob Job { get; }

    public JobEditorWindow(BackupJob? job)
    {
        _isNew = job == null;
        Job = job ?? new BackupJob { Name = DefaultName };
        // Taken before any control is filled from the job.
        _originalSchedule = Job.Schedule.Clone();

        InitializeComponent();
        Native.DarkTitleBar(this);

        Title = _isNew ? "New backup" : "Edit backup";
        Heading.Text = _isNew ? "N E W   B A C K U P" : "E D I T   B A C K U P";

        foreach (string source in Job.Sources)
            _sources.Add(source);
        SourceList.ItemsSource = _sources;
        // Subscribed after the initial fill, so loading the job's own sources raises no updates.
        _sources.CollectionChanged += (_, _) => Update();

        NameBox.Text = Job.Name;
        // Existing jobs count as already named, so picking a first source does not rename them.
        _nameTouched = !_isNew;
        DestBox.Text = Job.Destination;
        SubfolderBox.IsChecked = Job.UseSubfolders;

        foreach (int hours in HourChoices)
            HoursBox.Items.Add(hours == 1 ? "every hour" : $"every {hours} hours");
        // If EveryHours is not in HourChoices, IndexOf gives -1 and Max turns it into 0; for
        // example, 5 shows as "every hour".
        HoursBox.SelectedIndex = Math.Max(0, Array.IndexOf(HourChoices, Job.Schedule.EveryHours));

        // This gives 48 half-hour slots, from 0 up to 1410 minutes.
        for (int minutes = 0; minutes < 24 * 60; minutes += 30)
            _timeChoices.Add(minutes);
        // An off-grid time such as 495 (8:15) is added and sorted in between 480 and 510, so the
        // list stays ascending and the job's time can be selected.
        if (!_timeChoices.Contains(Job.Schedule.TimeOfDayMinutes))
        {
            _timeChoices.Add(Job.Schedule.TimeOfDayMinutes);
            _timeChoices.Sort();
        }
        foreach (int minutes in _timeChoices)
            TimeBox.Items.Add(DateTime.Today.AddMinutes(minutes).ToString("h:mm tt"));
        TimeBox.SelectedIndex = _timeChoices.IndexOf(Job.Schedule.TimeOfDayMinutes);

        foreach (DayOfWeek day in WeekOrder)
        {
            // The label is the day's first three letters in upper case, such as "MON". Tag keeps
            // the DayOfWeek that ReadSchedule reads back.
            var chip = new ToggleButton
            {
                Content = day.ToString().Substring(0, 3).ToUpperInvariant(),
                Tag = day,
                Style = (Style)FindResource("Chip"),
                Padding = new Thickness(10, 0, 10, 0),
                Margin = new Thickness(0, 0, 6, 0),
                IsChecked = Job.Schedule.Days.Contains(day)
            };
            // Both directions re-run Update, so the summary follows each toggle.
            chip.Checked += Anything_Changed;
            chip.Unchecked += Anything_Changed;
            DayChips.Children.Add(chip);
        }

        // Any kind other than Hourly, Daily or Weekly is shown as Manual.
        RadioButton kind = Job.Schedule.Kind switch
        {
            ScheduleKind.Hourly => KindHourly,
            ScheduleKind.Daily => KindDaily,
            ScheduleKind.Weekly => KindWeekly,
            _ => KindManual
        };
        kind.IsChecked = true;
        (Job.ScheduledFull ? ModeFull : ModeQuick).IsChecked = true;

        // Loading ends first, so this single Update draws everything from the fully set controls.
        _loading = false;
        Update();

        Loaded += (_, _) =>
        {
            // Selecting the whole name lets typing replace the default straight away.
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>Add several at once.</summary>
    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Pick folders to back up",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            foreach (string folder in dialog.FolderNames)
                AddSource(folder);
        }
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Pick files to back up",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) == true)
        {
            foreach (string file in dialog.FileNames)
                AddSource(file);
        }
    }

    private void AddDrive_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = AddDriveButton,
            Placement = PlacementMode.Bottom
        };

        // Drives that are not ready are skipped. So is any drive whose label or sizes throw when
        // read.
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            string header;
            try
            {
                if (!drive.IsReady)
                    continue;
                string label = string.IsNullOrWhiteSpace(drive.VolumeLabel) ? "Local disk" : drive.VolumeLabel;
                // Used space is worked out as total size minus total free space.
                header = $"{drive.Name}   {label}   ·   {Format.Bytes(drive.TotalSize - drive.TotalFreeSpace)} used";
            }
            catch
            {
                continue;
            }

            var item = new MenuItem { Header = header, Tag = drive.Name };
            // Tag holds the drive root, so clicking adds the whole drive as a source.
            item.Click += (s, _) => AddSource((string)((MenuItem)s).Tag);
            menu.Items.Add(item);
        }

        // The menu opens from code, directly below AddDriveButton.
        menu.IsOpen = true;
    }

    private void AddSource(string path)
    {
        // A path that SamePath matches to an existing source is ignored, so no duplicate is listed
        // and no update fires.
        if (_sources.Any(s => BackupEngine.SamePath(s, path)))
            return;

        _sources.Add(path);

        // Only the first source names the job, and only if the user has not typed a name. _loading
        // is set around the change so this text change does not mark the name as touched.
        if (!_nameTouched && _sources.Count == 1)
        {
            _loading = true;
            NameBox.Text = BackupJob.SubfolderNameFor(path);
            _loading = false;
        }
    }

    /// <summary>
    /// Changes the folder list, so the preview has to be redrawn - the handler has to run on remove
    /// the same as on add.
    /// </summary>
    private void RemoveSource_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the source string of its list row.
        if ((sender as FrameworkElement)?.DataContext is string source)
            _sources.Remove(source);
    }

    private void BrowseDest_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Pick where the backup copy should go" };
        // Browsing starts at the current destination only when that folder exists.
        if (Directory.Exists(DestBox.Text.Trim()))
            dialog.InitialDirectory = DestBox.Text.Trim();
        if (dialog.ShowDialog(this) == true)
            DestBox.Text = dialog.FolderName;
    }

    private void NameBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_loading)
            _nameTouched = true;
    }

    private void Anything_Changed(object sender, RoutedEventArgs e)
    {
        Update();
    }

    /// <summary>
    /// What the fields currently say. Built fresh each time (used by both the preview and SAVE).
    /// </summary>
    private Schedule ReadSchedule()
    {
        // Radio buttons are checked in this order, and none checked means Manual. Max(0, …) turns
        // an unselected combo box (-1) into the first choice. Days follow chip order, Monday
        // first.
        return new Schedule
        {
            Kind = KindHourly.IsChecked == true ? ScheduleKind.Hourly
                 : KindDaily.IsChecked == true ? ScheduleKind.Daily
                 : KindWeekly.IsChecked == true ? ScheduleKind.Weekly
                 : ScheduleKind.Manual,
            EveryHours = HourChoices[Math.Max(0, HoursBox.SelectedIndex)],
            TimeOfDayMinutes = _timeChoices[Math.Max(0, TimeBox.SelectedIndex)],
            Days = DayChips.Children.OfType<ToggleButton>()
                .Where(c => c.IsChecked == true)
                .Select(c => (DayOfWeek)c.Tag)
                .ToList()
        };
    }

    /// <summary>
    /// What the job SHOULD look like, as a function of the controls. Runs on every change, so the
    /// preview and the things that appear or hide are always in step with the buttons.
    /// </summary>
    private void Update()
    {
        if (_loading)
            return;

        ErrorText.Visibility = Visibility.Collapsed;
        NoSources.Visibility = _sources.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        string dest = DestBox.Text.Trim();
        bool useSubfolders = SubfolderBox.IsChecked == true;

        // A fixed example is shown until there is at least one source and a fully qualified
        // destination; for example, a relative path like "Backups" is not enough.
        if (dest.Length == 0 || _sources.Count == 0 || !Path.IsPathFullyQualified(dest))
        {
            PreviewText.Text = useSubfolders
                ? "Example:  B:\\Work  is copied to  X:\\Backups\\Work"
                : "Example:  the contents of  B:\\Work  are copied straight into  X:\\Backups";
        }
        else
        {
            var probe = new BackupJob { Destination = dest, UseSubfolders = useSubfolders };
            // Only the first three sources are listed; with five, a fourth line reads "...and 2
            // more".
            List<string> lines = _sources.Take(3).Select(s =>
            {
                string name = BackupJob.SubfolderNameFor(s);
                // An existing file always goes directly into the destination under its own name.
                // Anything else gets its target from TargetFor on a temporary job holding the
                // current settings.
                string target = File.Exists(s) ? Path.Combine(dest, Path.GetFileName(s)) : probe.TargetFor(s);
                return name + "   ->   " + target;
            }).ToList();
            if (_sources.Count > 3)
                lines.Add($"...and {_sources.Count - 3} more");
            PreviewText.Text = string.Join("\n", lines);
        }

        // The drive check compares roots without regard to case, so "c:\Data" and "C:\Backups"
        // count as the same drive.
        bool sameDrive = false;
        if (Path.IsPathFullyQualified(dest))
        {
            string destRoot = Path.GetPathRoot(dest) ?? "";
            sameDrive = _sources.Any(s => string.Equals(Path.GetPathRoot(s), destRoot, StringComparison.OrdinalIgnoreCase));
        }
        SameDriveWarning.Visibility = sameDrive ? Visibility.Visible : Visibility.Collapsed;

        Schedule schedule = ReadSchedule();
        HourlyRow.Visibility = schedule.Kind == ScheduleKind.Hourly ? Visibility.Visible : Visibility.Collapsed;
        DaysRow.Visibility = schedule.Kind == ScheduleKind.Weekly ? Visibility.Visible : Visibility.Collapsed;
        TimeRow.Visibility = schedule.Kind is ScheduleKind.Daily or ScheduleKind.Weekly ? Visibility.Visible : Visibility.Collapsed;
        // The full/quick choice only matters for scheduled runs, so it is hidden for Manual.
        ModeRow.Visibility = schedule.Kind == ScheduleKind.Manual ? Visibility.Collapsed : Visibility.Visible;

        string what = ModeFull.IsChecked == true
            ? "A full backup (every file copied again)"
            : "A quick backup (only new and changed files)";

        if (schedule.Kind == ScheduleKind.Manual)
        {
            ScheduleSummary.Text = "This backup only runs when you press QUICK BACKUP or FULL BACKUP.";
        }
        else if (schedule.NextAfter(DateTime.Now) is not DateTime next)
        {
            ScheduleSummary.Text = "Pick at least one day.";
        }
        else
        {
            ScheduleSummary.Text = $"{what} runs {Lower(schedule.Describe())}. First run: {Format.Upcoming(next)}. "
                + "If the PC is off at that time, it runs the next time LORVAREL Backup starts.";
        }
    }

    /// <summary>
    /// "Every 2 hours" -> "every 2 hours", anything else gets "on " in front; used back as a
    /// sentence mid-way through.
    /// </summary>
    private static string Lower(string text)
    {
        if (!text.StartsWith("Every", StringComparison.Ordinal))
            return "on " + text;
        // This drops exactly the five letters of "Every" and keeps the rest of the text.
        return "every" + text.Substring(5);
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        string dest = DestBox.Text.Trim();
        bool useSubfolders = SubfolderBox.IsChecked == true;
        Schedule schedule = ReadSchedule();

        // The checks run in this order, and only the first one that fails is reported.
        string? error = null;
        if (name.Length == 0)
        {
            error = "Give this backup a name.";
        }
        else if (_sources.Count == 0)
        {
            error = "Step 1: add at least one folder, drive or file to back up.";
        }
        else if (dest.Length == 0)
        {
            error = "Step 2: pick where the copy should be saved.";
        }
        else if (!Path.IsPathFullyQualified(dest))
        {
            error = "Step 2: that isn't a full folder path. Use BROWSE to pick one (for example X:\\Backups).";
        }
        else if (schedule.Kind == ScheduleKind.Weekly && schedule.Days.Count == 0)
        {
            error = "Step 3: pick at least one day of the week.";
        }
        else
        {
            var probe = new BackupJob { Destination = dest, UseSubfolders = useSubfolders };
            // Only sources that are existing folders are checked, and a source fails if it equals
            // the destination or its own computed target. The loop stops at the first such source.
            foreach (string source in _sources.Where(Directory.Exists))
            {
                if (BackupEngine.SamePath(source, dest) || BackupEngine.SamePath(source, probe.TargetFor(source)))
                {
                    error = "Step 2: the copy can't be saved into the same folder it comes from (" + source + "). Pick a different place.";
                    break;
                }
            }
        }

        // On any error the message is shown and the method returns before Job is changed, so the
        // dialog stays open.
        if (error != null)
        {
            ErrorText.Text = error;
            ErrorText.Visibility = Visibility.Visible;
            return;
        }

        Job.Name = name;
        Job.Sources = _sources.ToList();
        Job.Destination = dest;
        Job.UseSubfolders = useSubfolders;
        // A full backup is stored as chosen only for scheduled kinds; Manual always stores false.
        Job.ScheduledFull = schedule.Kind != ScheduleKind.Manual && ModeFull.IsChecked == true;

        // Days are sorted before they are compared, so the same set of days in a different order
        // does not count as a change. A new job always counts as changed.
        bool scheduleChanged = _isNew
            || schedule.Kind != _originalSchedule.Kind
            || schedule.EveryHours != _originalSchedule.EveryHours
            || schedule.TimeOfDayMinutes != _originalSchedule.TimeOfDayMinutes
            || !schedule.Days.OrderBy(d => d).SequenceEqual(_originalSchedule.Days.OrderBy(d => d));

        Job.Schedule = schedule;
        // The anchor moves to now only when the schedule changed; other edits keep the old anchor.
        if (scheduleChanged)
            Job.ScheduleAnchor = DateTime.Now;

        // Setting DialogResult to true closes the window and makes ShowDialog return true to the
        // caller.
        DialogResult = true;
    }
}
