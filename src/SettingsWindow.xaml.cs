/*
 * Fills two checkboxes from current settings and writes each click straight back. Autostart goes
 * through ConfigStore, while close-to-tray is stored on the service's config and saved. The
 * buttons open the logs folder, external links or a read-only licence window, and Done closes the
 * window.
 */
using System.Windows;

namespace LantaTix;

/// <summary>
/// Options for starting with Windows and closing to the tray, plus the logs folder, links and the licence.
/// Changes are saved as soon as they are made.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly BackupService _service;

    public SettingsWindow(BackupService service)
    {
        _service = service;
        InitializeComponent();
        Native.DarkTitleBar(this);

        AutostartBox.IsChecked = ConfigStore.StartsWithWindows;
        TrayBox.IsChecked = service.Config.CloseToTray;
        VersionText.Text = "Version " + App.VersionText;
        DiscordButton.Content = "https://discord.gg/example";

        AutostartBox.Click += (_, _) =>
        {
            // If setting autostart throws, the box is reset to the value ConfigStore reads back,
            // so it does not show a change that failed.
            try { ConfigStore.StartsWithWindows = AutostartBox.IsChecked == true; }
            catch { AutostartBox.IsChecked = ConfigStore.StartsWithWindows; }
        };
        TrayBox.Click += (_, _) =>
        {
            // IsChecked is nullable, so comparing with true turns null into false.
            _service.Config.CloseToTray = TrayBox.IsChecked == true;
            _service.Save();
        };
    }

    private void OpenLogs_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so there is one to open before any log exists.
        System.IO.Directory.CreateDirectory(ConfigStore.LogDir);
        Native.Open(ConfigStore.LogDir);
    }

    private void Discord_Click(object sender, RoutedEventArgs e) => Native.Open("https://discord.gg/example");
    private void Website_Click(object sender, RoutedEventArgs e) => Native.Open("https://lorvarel.example");
    private void KoFi_Click(object sender, RoutedEventArgs e) => Native.Open("https://ko-fi.com/example");
    private void License_Click(object sender, RoutedEventArgs e)
        => LORVARELStudios.Shared.LorvarelEulaWindow.ShowReadOnly(this, "LORVAREL Backup");
    private void Done_Click(object sender, RoutedEventArgs e) => Close();
}
