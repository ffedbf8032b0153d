using System;
using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

/// The strip's transcribing fill. It takes its full width over the expected
/// span (<c>Core.Native.TranscribingProgress</c>), and is never narrower than
/// the strip is tall. A track behind it carries a faint white.
internal sealed class TranscribingBar
{
    /// <summary>
    /// One monotonic clock is shared by every bar and is unaffected by wall-clock changes.
    /// </summary>
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>Null while idle, else the elapsed-milliseconds when it began.</summary>
    private long? since;

    private readonly Border fill;

    public Border View { get; }

    public TranscribingBar(double radius)
    {
        fill = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
            // Left-anchored: the fill grows from the rim and never recentres.
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0,
        };
        View = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)),
            Visibility = Visibility.Collapsed,
            Child = fill,
        };
    }

    public void Show(bool on)
    {
        // A repeated call with the same state does nothing, so OnFrame is subscribed at most once
        // and unsubscribed only when subscribed.
        if (on == since.HasValue)
        {
            return;
        }
        since = on ? Clock.ElapsedMilliseconds : null;
        View.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Restarting begins from empty rather than from the last run's width.
        fill.Width = 0;
        if (on)
        {
            CompositionTarget.Rendering += OnFrame;
        }
        else
        {
            CompositionTarget.Rendering -= OnFrame;
        }
    }

    private void OnFrame(object? sender, object e)
    {
        var width = View.ActualWidth;
        var height = View.ActualHeight;
        // Before the first layout ActualWidth and ActualHeight are 0, so the frame is skipped.
        if (since is not { } start || width <= 0 || height <= 0)
        {
            return;
        }
        // At width 300 and height 8, progress 0.5 gives 150, and progress 0.01 gives 3, which is
        // raised to 8.
        fill.Width = Math.Max(height,
            width * TranscribingProgress.At((Clock.ElapsedMilliseconds - start) / 1000d));
    }
}
