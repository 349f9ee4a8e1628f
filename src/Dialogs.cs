/*
 * Builds and shows modal dialogs in code. Confirm and Info each make their own buttons and hand
 * them to Build. Build lays out a fixed-width window with a bold title, a wrapped message and a
 * right-aligned button row, coloured from the application's Text and WindowBg resources.
 * ShowDialog blocks until the window closes, so both calls return only after the user answers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LantaTix;

/// <summary>
/// Small modal windows for a question or a note, built in code in the app's colours.
/// </summary>
public static class Dialogs
{
    /// <summary>True only when the confirm button is pressed; CANCEL, Esc or closing give false.</summary>
    public static bool Confirm(Window owner, string title, string message, string confirmText, bool danger)
    {
        // IsDefault lets Enter press this button.
        var confirm = new Button { Content = confirmText, IsDefault = true };
        if (danger)
        {
            // A dangerous action gets a red button with white text so it stands apart from CANCEL.
            confirm.Background = Brushes.Firebrick;
            confirm.Foreground = Brushes.White;
        }
        var window = Build(owner, title, message, confirm, new Button { Content = "CANCEL", IsCancel = true });
        // Setting DialogResult on a modal window closes it, so ShowDialog returns true. The CANCEL
        // button, Esc and the close box leave it false or null, which the comparison turns into
        // false.
        confirm.Click += (_, _) => window.DialogResult = true;
        return window.ShowDialog() == true;
    }

    public static void Info(Window owner, string title, string message)
    {
        // IsCancel lets the one button close the dialog, as Esc does.
        Build(owner, title, message, new Button { Content = "OK", IsDefault = true, IsCancel = true }).ShowDialog();
    }

    private static Window Build(Window owner, string title, string message, params Button[] buttons)
    {
        // Read once and shared by both text blocks.
        var text = (Brush)Application.Current.Resources["Text"];
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var button in buttons)
        {
            button.MinWidth = 80;
            button.Padding = new Thickness(10, 4, 10, 4);
            // Each button gets a left margin of 8, which spaces it from the button before it in
            // the row.
            button.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(button);
        }

        // Width stays 440 while SizeToContent grows the height to fit a long wrapped message. The
        // owner centres the window and keeps it above itself.
        var window = new Window
        {
            Title = "LORVAREL Backup",
            Owner = owner,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Background = (Brush)Application.Current.Resources["WindowBg"],
            Content = new StackPanel
            {
                Margin = new Thickness(20),
                Children =
                {
                    new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = text,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) },
                    new TextBlock { Text = message, Foreground = text, TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 18) },
                    row,
                },
            },
        };
        // Applied before the window is returned, so before it is ever shown.
        Native.DarkTitleBar(window);
        return window;
    }
}
