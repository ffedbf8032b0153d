using System;
using Talvelor.Shell.Core.Native;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Talvelor.Shell;

/// <summary>
/// Draws the transcribing progress bar over the palette: a translucent track
/// with a brighter fill climbing its width over the expected duration. The
/// width curve is <see cref="TranscribingProgress.At"/> so the rule and its
/// test are the same code.
/// </summary>
internal sealed class TranscribingBar
{
    // One monotonic clock for the animation and the expected duration.
    private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();

    private readonly Border fill;
    /// <summary>
    /// Null while hidden. While shown, it holds the clock reading in milliseconds taken at
    /// Show(true).
    /// </summary>
    private long? since;

    public Border View { get; }

    public TranscribingBar(double radius)
    {
        // The fill inside the track, both with the same corner radius.
        fill = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(64, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Left,
            Width = 0,
        };
        View = new Border
        {
            CornerRadius = new CornerRadius(radius),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 255, 255, 255)),
            Visibility = Visibility.Collapsed,
            Child = fill,
        };
    }

    public void Show(bool on)
    {
        // Repeating the current state does nothing, so the handler is never subscribed twice and
        // the start time is not reset.
        if (on == since.HasValue) return;
        since = on ? Clock.ElapsedMilliseconds : null;
        View.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Reset on both edges, so showing it again starts from an empty fill.
        fill.Width = 0;
        // Only while it is up.
        if (on) CompositionTarget.Rendering += OnFrame;
        else CompositionTarget.Rendering -= OnFrame;
    }

    private void OnFrame(object? sender, object e)
    {
        var track = View.ActualWidth;
        var height = View.ActualHeight;
        // Before layout, ActualWidth and ActualHeight are 0, so frames are skipped until the bar
        // is measured.
        if (since is not { } start || track <= 0 || height <= 0) return;
        // Never narrower than its height, so the rounded ends stay round.
        fill.Width = Math.Max(height, track * TranscribingProgress.At((Clock.ElapsedMilliseconds - start) / 1000.0));
    }
}
