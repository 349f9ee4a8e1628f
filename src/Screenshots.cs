/*
 * Saves PNG images of the main window, both job editor states, settings, the EULA, the splash card
 * and, on request, a running backup, and then calls done. The steps sit in a queue and Next runs
 * one every 1100 ms on dispatcher timers. Each step shows its window, saves it 600 ms later and
 * closes it, so every capture finishes before the next step begins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LantaTix;

/// <summary>
/// Screenshot mode opens each window, waits for it to lay out, writes it to a PNG,
/// and then calls back when all are done.
/// </summary>
public static class Screenshots
{
    public static void Take(MainWindow main, BackupService service, string folder, Action done)
    {
        Directory.CreateDirectory(folder);
        main.Show();

        var steps = new Queue<Action>();
        steps.Enqueue(() => Save(main, Path.Combine(folder, "main.png")));
        steps.Enqueue(() =>
        {
            // With no jobs this gets null, and the first capture then shows a blank editor, the
            // same as editor-new.
            var editor = new JobEditorWindow(service.Jobs.FirstOrDefault()) { Owner = main };
            editor.Show();
            After(600, () => { Save(editor, Path.Combine(folder, "editor.png")); editor.Close(); });
        });
        steps.Enqueue(() =>
        {
            var blank = new JobEditorWindow(null) { Owner = main };
            blank.Show();
            After(600, () => { Save(blank, Path.Combine(folder, "editor-new.png")); blank.Close(); });
        });
        steps.Enqueue(() =>
        {
            var settings = new SettingsWindow(service) { Owner = main };
            settings.Show();
            After(600, () => { Save(settings, Path.Combine(folder, "settings.png")); settings.Close(); });
        });
        steps.Enqueue(() =>
        {
            var eula = LORVARELStudios.Shared.LorvarelEulaWindow.Build("LORVAREL Backup", out _, false);
            eula.Show();
            After(600, () => { Save(eula, Path.Combine(folder, "eula.png")); eula.Close(); });
        });
        steps.Enqueue(() =>
        {
            // The splash card goes into a plain borderless window because Save works only on a
            // Window's content.
            var splash = new Window
            {
                Content = SplashWindow.BuildCard(), SizeToContent = SizeToContent.WidthAndHeight,
                WindowStyle = WindowStyle.None, ShowInTaskbar = false,
                Background = (Brush)Application.Current.Resources["Bg"],
            };
            splash.Show();
            After(600, () => { Save(splash, Path.Combine(folder, "splash.png")); splash.Close(); });
        });
        // The running capture is added only with the --shots-run argument and at least one job to
        // start.
        if (Environment.GetCommandLineArgs().Contains("--shots-run") && service.Jobs.Count > 0)
        {
            steps.Enqueue(() =>
            {
                service.Start(service.Jobs[0], false, false);
                // Captures the main window shortly after the backup starts, so its card shows the
                // run.
                After(450, () => Save(main, Path.Combine(folder, "running.png")));
            });
        }

        // The 900 ms delay gives the main window time to lay out before the first capture.
        After(900, Next);

        void Next()
        {
            // The last step's 600 ms save has already finished, and done follows 400 ms later.
            if (steps.Count == 0) { After(400, done); return; }
            steps.Dequeue().Invoke();
            After(1100, Next);
        }
    }

    /// <summary>
    /// One-shot delay: the timer stops itself before running the action, so each action runs once.
    /// </summary>
    private static void After(int ms, Action action)
    {
        var t = new System.Windows.Threading.DispatcherTimer
        { Interval = TimeSpan.FromMilliseconds(ms) };
        t.Tick += (_, _) => { t.Stop(); action(); };
        t.Start();
    }

    private static void Save(Window window, string path)
    {
        if (window.Content is not FrameworkElement content) return;
        var dpi = VisualTreeHelper.GetDpi(window);
        // Converts layout units to pixels. Example: an 800-wide window at a 1.5 scale gives a
        // 1200-pixel-wide image.
        var width = (int)Math.Ceiling(content.ActualWidth * dpi.DpiScaleX);
        var height = (int)Math.Ceiling(content.ActualHeight * dpi.DpiScaleY);
        // Content that has not been laid out yet has zero size and is skipped.
        if (width <= 0 || height <= 0) return;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var area = new Rect(0, 0, content.ActualWidth, content.ActualHeight);
            // The window background is painted first because the content brush carries only the
            // content, not the window background behind it.
            dc.DrawRectangle(window.Background, null, area);
            dc.DrawRectangle(new VisualBrush(content) { Stretch = Stretch.None }, null, area);
        }

        // Passing the window's DPI makes the layout-unit drawing fill exactly the pixel size
        // computed above.
        var bitmap = new RenderTargetBitmap(width, height, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any earlier image at the same path.
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
