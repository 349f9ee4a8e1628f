/*
 * Shows one card per backup job held by the service and keeps those cards in step through the
 * service's Changed event, window activation and a 250 ms timer that runs only while the window is
 * visible. Toolbar and card buttons hand their work to the service or to modal dialogs, and CardOf
 * works out which card a click came from. Closing never destroys the window unless ReallyClose is
 * set: it either hides to the tray and raises HiddenToTray, or schedules an app exit.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace LantaTix;

public partial class MainWindow : Window
{
    private readonly BackupService _service;
    private readonly ObservableCollection<JobCard> _cards = new();
    private readonly DispatcherTimer _refresh;
    /// <summary>
    /// Cached copy of the start-with-Windows setting, re-read on activation, after the settings
    /// dialog and after the hint click, and used only to show or hide the autostart hint.
    /// </summary>
    private bool _startsWithWindows;

    /// <summary>Set when the app is exiting; otherwise closing hides to the tray or exits the app.</summary>
    public bool ReallyClose { get; set; }

    /// <summary>
    /// Raised right after the window hides itself in OnClosing because CloseToTray is on.
    /// </summary>
    public event Action? HiddenToTray;

    public MainWindow(BackupService service)
    {
        _service = service;
        InitializeComponent();
        Native.DarkTitleBar(this);
        CardList.ItemsSource = _cards;

        _service.Changed += Sync;
        // The setting can change while the window is in the background, so activation re-reads it
        // before syncing.
        Activated += (_, _) => { _startsWithWindows = ConfigStore.StartsWithWindows; Sync(); };

        // The elapsed time needs refreshing regardless of events.
        _refresh = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Each tick only updates existing cards and the status line; cards are added and removed
        // only in Sync.
        _refresh.Tick += (_, _) => RefreshLive();
        IsVisibleChanged += (_, _) =>
        {
            // A full Sync runs before the timer starts, so the window never shows stale cards when
            // it reappears.
            if (IsVisible) { Sync(); _refresh.Start(); } else _refresh.Stop();
        };

        _startsWithWindows = ConfigStore.StartsWithWindows;
        Sync();
    }

    /// <summary>
    /// Reconciles the cards with the service's jobs by matching Job references. Example: the
    /// service holds A and B and the cards are A and C; C is removed, B is appended and A's card is
    /// kept as it is. The removal loop runs backwards so that RemoveAt does not shift cards that
    /// are still to be checked.
    /// </summary>
    private void Sync()
    {
        var jobs = _service.Jobs;

        // Remove gone cards, add new ones, keep existing so their live row isn't rebuilt.
        for (var i = _cards.Count - 1; i >= 0; i--)
            if (!jobs.Contains(_cards[i].Job)) _cards.RemoveAt(i);
        foreach (var job in jobs)
            if (_cards.All(c => c.Job != job)) _cards.Add(new JobCard(job, _service));

        // The empty-state panel shows only with zero cards, and Back up all shows only with two or
        // more.
        EmptyState.Visibility = _cards.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        BackUpAllButton.Visibility = _cards.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        RefreshLive();
    }

    /// <summary>
    /// Picks the status text by priority: a running job first, then the next scheduled run, then a
    /// hint if there are cards, and otherwise "Ready".
    /// </summary>
    private void RefreshLive()
    {
        foreach (var card in _cards) card.Refresh();

        var running = _service.Current;
        if (running != null)
            StatusText.Text = $"Backing up \"{running.Job.Name}\"...";
        else if (_service.NextScheduled() is var (next, when))
            StatusText.Text = $"Next automatic backup:  {next.Name}, {Format.Upcoming(when)}";
        else
            StatusText.Text = _cards.Count > 0
                ? "No automatic backups yet  -  press EDIT on a backup to give it a schedule"
                : "Ready";

        // The autostart hint appears only when some job has a non-manual schedule and the app does
        // not start with Windows.
        var anyScheduled = _service.Jobs.Any(j => j.Schedule.Kind != ScheduleKind.Manual);
        AutostartHint.Visibility = anyScheduled && !_startsWithWindows
            ? Visibility.Visible : Visibility.Collapsed;

        // Stays enabled while at least one job is neither running nor queued.
        BackUpAllButton.IsEnabled = _service.Jobs.Any(j => !_service.IsRunning(j) && !_service.IsQueued(j));
    }

    private static JobCard? CardOf(object sender)
    {
        // The More menu item lives in a popup whose data context is the card; icon buttons
        // carry their card directly.
        if (sender is MenuItem mi && mi.Parent is ContextMenu cm)
            return (cm.PlacementTarget as FrameworkElement)?.DataContext as JobCard;
        // Returns null when the sender carries no JobCard, and every caller then does nothing.
        return (sender as FrameworkElement)?.DataContext as JobCard;
    }

    // ---- toolbar ----

    private void New_Click(object sender, RoutedEventArgs e) => EditJob(null);

    private void BackUpAll_Click(object sender, RoutedEventArgs e) => _service.StartAll();

    private void Settings_Click(object sender, RoutedEventArgs e)
    {
        // ShowDialog blocks until the settings window closes, and the setting may have changed in
        // it, so it is read again.
        new SettingsWindow(_service) { Owner = this }.ShowDialog();
        _startsWithWindows = ConfigStore.StartsWithWindows;
        RefreshLive();
    }

    private void AutostartHint_Click(object sender, RoutedEventArgs e)
    {
        ConfigStore.StartsWithWindows = true;
        // Reads back the stored value instead of assuming true, so the hint follows whatever
        // ConfigStore reports.
        _startsWithWindows = ConfigStore.StartsWithWindows;
        RefreshLive();
    }

    // ---- per-card ----

    private void BackUpNow_Click(object sender, RoutedEventArgs e)
    {
        // Same call as the full backup below, but with the last argument false, giving a quick
        // backup.
        if (CardOf(sender) is { } card)
            _service.Start(card.Job, false, false);
    }

    private void FullBackup_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is not { } card) return;
        if (Dialogs.Confirm(this, $"Run a full backup of \"{card.Job.Name}\"?",
                "A full backup copies every file again, even the ones that haven't changed, so it takes much longer.\n\nA quick backup only copies what's new or changed and is all you need most days.",
                "RUN FULL BACKUP", false))
            _service.Start(card.Job, false, true);
    }

    private void Stop_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is { } card) _service.Cancel(card.Job);
    }

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is { } card) EditJob(card.Job);
    }

    private void More_Click(object sender, RoutedEventArgs e)
    {
        // Opens the button's own menu below it. Setting PlacementTarget is what lets CardOf find
        // the card from a menu item, and the data context is copied because the menu does not
        // inherit it.
        if (sender is Button { ContextMenu: { } menu } b)
        {
            menu.PlacementTarget = b;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.DataContext = b.DataContext;
            menu.IsOpen = true;
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is not { } card) return;
        // When the destination is missing, an explanation is shown instead of trying to open a
        // path that does not exist.
        if (Directory.Exists(card.Job.Destination))
            Native.Open(card.Job.Destination);
        else
            Dialogs.Info(this, "That folder isn't there yet",
                $"{card.Job.Destination}\n\nIt gets created the first time this backup runs. If it's on a removable drive, check the drive is plugged in.");
    }

    private void ViewLog_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing if there is no card, no last run, no log path, or the log file is gone.
        var path = CardOf(sender)?.Job.LastRun?.LogPath;
        if (path != null && File.Exists(path)) Native.Open(path);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is not { } card) return;
        if (Dialogs.Confirm(this, $"Delete \"{card.Job.Name}\"?",
                "This only removes the backup from LORVAREL Backup's list. The files it already copied stay right where they are.",
                "DELETE", true))
            _service.Remove(card.Job);
    }

    /// <summary>
    /// Passing null opens the editor for a new job. The service changes only when the dialog
    /// returns true, so cancelling leaves everything as it was.
    /// </summary>
    private void EditJob(BackupJob? job)
    {
        var editor = new JobEditorWindow(job) { Owner = this };
        if (editor.ShowDialog() == true)
            _service.AddOrUpdate(editor.Job);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!ReallyClose)
        {
            // The close is cancelled in both branches; the window object stays alive for the tray
            // or for the deferred exit.
            e.Cancel = true;
            if (_service.Config.CloseToTray)
            {
                Hide();
                HiddenToTray?.Invoke();
            }
            else
                // The close has just been cancelled and we're mid-event, so shutting the
                // dispatcher down on the spot looks like a crash. Defer to a clean point.
                Dispatcher.BeginInvoke(new Action(() => ((App)Application.Current).ExitApp()));
        }
        // The base handler still runs, with Cancel already set.
        base.OnClosing(e);
    }
}
