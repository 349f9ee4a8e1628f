using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

using Point = System.Windows.Point;

namespace LantaTix;

/// <summary>
/// The startup flourish: a three-ring gauge turns around a name that glows, above a tagline picked at
/// random. It fades in, holds briefly and fades out; any click lets it go early.
/// </summary>
public sealed class SplashWindow : Window
{
    /// <summary>The card's size. The window is exactly this size, so nothing is ever stretched.</summary>
    private const double CardWidth = 440;
    private const double CardHeight = 340;

    private bool _closing;

    public SplashWindow()
    {
        // A transparent, taskbar-less, borderless window so only the art itself appears.
        WindowStyle = WindowStyle.None;
        // AllowsTransparency works only with WindowStyle.None and cannot be changed once the
        // window is shown, so both are set here in the constructor.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        Width = CardWidth;
        Height = CardHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Cursor = Cursors.Hand;
        Content = BuildCard();
        // Starting at zero means the card never appears at full strength before the fade-in runs.
        Opacity = 0;

        Loaded += (_, _) =>
        {
            BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            // The hold starts together with the 220 ms fade-in. The card sits fully visible for
            // about 1480 ms, and with the 260 ms fade-out the splash lasts about 1960 ms.
            var hold = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1700) };
            // Stopping the timer makes it fire only once.
            hold.Tick += (_, _) => { hold.Stop(); FadeOut(); };
            hold.Start();
        };

        // FadeOut ignores repeat calls, so clicking again or the timer firing after a click does
        // nothing.
        MouseDown += (_, _) => FadeOut();
    }

    /// <summary>
    /// The card as an element.
    /// </summary>
    public static FrameworkElement BuildCard()
    {
        var mono = (FontFamily)Application.Current.Resources["Mono"];
        var accent = (Brush)Application.Current.Resources["Accent"];
        var dim = (Brush)Application.Current.Resources["Text2"];
        // Accent must be a SolidColorBrush because its colour drives the title's glow. Any other
        // brush type makes this cast throw.
        var glowColor = ((SolidColorBrush)accent).Color;

        // Layers, back to front: glow disc, three thin rings, wordmark column.
        var stage = new Grid { Width = 260, Height = 260, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 22, 0, 0) };

        // A soft blue glow behind the wordmark that fades out towards the rings.
        var glow = new RadialGradientBrush();
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(140, 28, 79, 128), 0.0));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(48, 20, 56, 96), 0.6));
        glow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 11, 19, 34), 1.0));
        stage.Children.Add(new Ellipse { Width = 236, Height = 236, Fill = glow });

        // The last argument is seconds per turn, and its sign sets the direction. The outer ring
        // turns clockwise every 16 s, the middle one anticlockwise every 26 s, and the inner one
        // stays still at -77°.
        stage.Children.Add(Ring(254, accent, 4, 0.8, new DoubleCollection { 7, 4 }, 0, 16));
        stage.Children.Add(Ring(230, dim, 6, 0.32, new DoubleCollection { 0.2, 1.6 }, 0, -26));
        // Dashes are in multiples of the 1.5 stroke, so one 180/32.1 pair is 318.15 px. The centre
        // line runs about π × 202.5 ≈ 636 px, so the ring closes as two arcs and two gaps.
        stage.Children.Add(Ring(204, accent, 1.5, 0.7, new DoubleCollection { 180, 32.1 }, -77, 0));

        var title = new TextBlock { Text = "LORVAREL BACKUP", FontFamily = mono, FontSize = 25, FontWeight = FontWeights.Bold,
            Foreground = (Brush)Application.Current.Resources["Text"], HorizontalAlignment = HorizontalAlignment.Center,
            Effect = new DropShadowEffect { Color = glowColor, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.85 } };
        var byline = new TextBlock { Text = "B Y   T L P   S T U D I O S", FontFamily = mono, FontSize = 10,
            Foreground = dim, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 9, 0, 0) };
        stage.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { title, byline } });

        // One tagline is chosen per launch.
        string[] taglines = {
            "two copies or it didn't happen",
            "saving your bacon since v1.0",
            "ctrl+s for your whole drive",
            "future you says thanks",
        };
        // Next(n) returns 0 to n-1, so the index is always in range.
        var tagline = new TextBlock { Text = taglines[Random.Shared.Next(taglines.Length)], FontFamily = mono,
            FontSize = 11, Foreground = (Brush)Application.Current.Resources["Dim"],
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 20) };

        // The plate holds the stage and the tagline; the border draws the card's background and edge.
        var plate = new Grid();
        // Both children share the same cell. The stage pins to the top and the tagline to the
        // bottom, so they never push each other.
        plate.Children.Add(stage);
        plate.Children.Add(tagline);

        return new Border
        {
            Width = CardWidth,
            Height = CardHeight,
            Background = (Brush)Application.Current.Resources["WindowBg"],
            BorderBrush = (Brush)Application.Current.Resources["Line"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = plate
        };
    }

    /// <summary>A dashed circular ring, turning once per <paramref name="secondsPerTurn"/>; zero keeps it still.</summary>
    private static Ellipse Ring(double size, Brush stroke, double thickness, double opacity,
        DoubleCollection dashes, double angle, double secondsPerTurn)
    {
        var spin = new RotateTransform(angle);
        // The transform origin at the centre makes the ring spin in place rather than about its
        // top-left corner.
        var ring = new Ellipse
        {
            Width = size, Height = size,
            Stroke = stroke, StrokeThickness = thickness, StrokeDashArray = dashes,
            Opacity = opacity,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = spin
        };
        if (secondsPerTurn != 0)
        {
            // Ending at angle ±360 looks the same as the start, so each forever-repeat restarts
            // with no visible jump.
            spin.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(angle, angle + (secondsPerTurn > 0 ? 360 : -360),
                    TimeSpan.FromSeconds(Math.Abs(secondsPerTurn))) { RepeatBehavior = RepeatBehavior.Forever });
        }
        return ring;
    }

    private void FadeOut()
    {
        if (_closing) return;
        _closing = true;
        // Starting from the current Opacity lets a click during the fade-in fade down from where
        // it is. It also replaces the running fade-in.
        var fade = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(260));
        fade.Completed += (_, _) => Close();
        BeginAnimation(OpacityProperty, fade);
    }
}
