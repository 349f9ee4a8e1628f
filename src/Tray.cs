using System.Drawing;
using System.Windows.Forms;

namespace LantaTix;

/// <summary>
/// The Tray Icon. It sits in the taskbar's overflow area as a place to open LORVAREL Backup from while its
/// window is closed, to start a backup of everything, and where a backup that fails unattended reports itself.
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly BackupService _service;

    public Tray(BackupService service, Action show, Action exit)
    {
        _service = service;

        var menu = new ContextMenuStrip
        {
            Renderer = new ToolStripProfessionalRenderer(new DarkColors()) { RoundedEdges = false },
            BackColor = DarkColors.Back,
            ForeColor = DarkColors.Fore,
            ShowImageMargin = false,
            Font = new Font("Consolas", 9.5f)
        };

        menu.Items.Add(Item("Open LORVAREL Backup", show));
        menu.Items.Add(Item("Quick backup of everything now", service.StartAll));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(Item("Exit", exit));

        System.Drawing.Icon? icon = null;
        // If the icon can't be read from the executable, the generic application icon is used
        // instead.
        try { icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!); }
        catch { }
        _icon = new NotifyIcon
        {
            Icon = icon ?? SystemIcons.Application,
            Text = "LORVAREL Backup",
            ContextMenuStrip = menu,
            Visible = true
        };

        // Only a left click opens the window. A right click is left to the context menu.
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) show(); };
        _icon.BalloonTipClicked += (_, _) => show();

        service.Changed += UpdateTooltip;
        service.Finished += OnFinished;
        UpdateTooltip();
    }

    private static ToolStripMenuItem Item(string text, Action action)
    {
        var item = new ToolStripMenuItem(text) { ForeColor = DarkColors.Fore, Padding = new Padding(4, 4, 4, 4) };
        item.Click += (_, _) => action();
        return item;
    }

    private void UpdateTooltip()
    {
        // 63 characters is the NotifyIcon tooltip ceiling on the classic Win32 API.
        var text = _service.Current is { } run
            ? "LORVAREL Backup - backing up " + run.Job.Name
            : _service.NextScheduled() is { } next
                ? "LORVAREL Backup - next: " + next.Job.Name + ", " + Format.Upcoming(next.When)
                : "LORVAREL Backup";
        // The prefix "LORVAREL Backup - backing up " is 28 characters, which leaves 35 for the job
        // name before the cut.
        _icon.Text = text.Length > 63 ? text[..63] : text;
    }

    /// <summary>
    /// Success and Cancelled runs only refresh the tooltip and never show a balloon.
    /// </summary>
    private void OnFinished(BackupRun run, RunRecord record)
    {
        UpdateTooltip();

        // Failures always get a balloon; skips only for scheduled runs, since you already know about the
        // backup you just started.
        if (record.Outcome == RunOutcome.Failed)
            _icon.ShowBalloonTip(8000, "Backup failed: " + run.Job.Name, record.Message, ToolTipIcon.Error);
        else if (record.Outcome == RunOutcome.Warnings && run.Scheduled)
            _icon.ShowBalloonTip(8000, "Backup finished with skips: " + run.Job.Name, record.Message, ToolTipIcon.Warning);
    }

    /// <summary>
    /// Shown once, the first time the window closes while the tray is on. Without it people assume closing
    /// ended their backups.
    /// </summary>
    public void ShowTrayHint()
    {
        if (_service.Config.TrayHintShown) return;
        // The flag is set and saved before the balloon shows, so the hint appears once even if the
        // balloon is never seen.
        _service.Config.TrayHintShown = true;
        _service.Save();
        _icon.ShowBalloonTip(6000, "LORVAREL Backup is still running",
            "It lives down here so automatic backups keep working. Right-click the icon to exit.", ToolTipIcon.Info);
    }

    public void Dispose()
    {
        // Hiding the icon first removes it from the tray right away instead of leaving it until
        // the pointer passes over it.
        _icon.Visible = false;
        _icon.Dispose();
    }

    /// <summary>
    /// Only the overridden colours change; every other menu colour comes from the base table.
    /// </summary>
    private sealed class DarkColors : ProfessionalColorTable
    {
        public static readonly Color Back = Color.FromArgb(11, 19, 34);
        public static readonly Color Fore = Color.FromArgb(230, 238, 247);
        private static readonly Color Hover = Color.FromArgb(22, 44, 72);
        private static readonly Color Edge = Color.FromArgb(27, 44, 70);
        public override Color ToolStripDropDownBackground => Back;
        public override Color MenuBorder => Edge;
        public override Color MenuItemBorder => Hover;
        public override Color MenuItemSelected => Hover;
        public override Color SeparatorDark => Edge;
        public override Color SeparatorLight => Edge;
        public override Color ImageMarginGradientBegin => Back;
        public override Color ImageMarginGradientMiddle => Back;
        public override Color ImageMarginGradientEnd => Back;
    }
}
