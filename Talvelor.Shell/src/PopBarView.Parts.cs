/*
 * Nested helper types for PopBarView that hold state and event handlers for the bar's pointer
 * drags, edit holds, hover spots, shine animation, segment hairlines, sliding segment thumbs, hint
 * rows, chips, glyph lighting and middle-truncated text. Most of them are small objects whose
 * methods are attached as event or paint handlers, so each handler keeps its own state between
 * calls. ThumbPlacement and GlyphLight read and write PopBarView state: the segmentedThumbs map,
 * SlideThumb and the root's dispatcher queue. The static HttpClient, font families and Figures map
 * are shared by every PopBarView instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Input;
using Windows.Foundation;
using Windows.Storage.Streams;
using Windows.System;
using Windows.Graphics;

namespace Talvelor.Shell;

internal sealed partial class PopBarView
{
    /// <summary>
    /// Returns v unchanged unless the track's Property is "draw". In that case v is flipped and
    /// scaled, so v = 0.25 with scale 2 gives (1 - 0.25) * 2 = 1.5.
    /// </summary>
    private static double TrackValue(double v, ref TrackHolder a, ref ScaleHolder b) => a.track.Property == "draw" ? (1 - v) * b.scale : v;

    /// <summary>
    /// Bundles the controls of one built form. Every member is required and init-only, so an
    /// instance can only be created with all of them supplied.
    /// </summary>
    sealed class CreateParts { public required Microsoft.UI.Xaml.Controls.Grid Panel { get; init; } public required Microsoft.UI.Xaml.Controls.TextBlock Header { get; init; } public required Microsoft.UI.Xaml.Controls.Border HeaderRow { get; init; } public required Microsoft.UI.Xaml.Controls.Border Footer { get; init; } public required Microsoft.UI.Xaml.Controls.TextBox Text { get; init; } public required Microsoft.UI.Xaml.Controls.TextBox Name { get; init; } public required Microsoft.UI.Xaml.Controls.TextBox Summary { get; init; } public required Microsoft.UI.Xaml.Controls.TextBox Instructions { get; init; } public required Microsoft.UI.Xaml.Controls.TextBox FollowUp { get; init; } public required Microsoft.UI.Xaml.Controls.Border[] Frames { get; init; } public required Microsoft.UI.Xaml.Controls.StackPanel DescribeBody { get; init; } public required Microsoft.UI.Xaml.Controls.TextBlock Hint { get; init; } public required Microsoft.UI.Xaml.Controls.TextBlock Label { get; init; } public required Microsoft.UI.Xaml.Controls.Border Examples { get; init; } public required Microsoft.UI.Xaml.Controls.Border DescribeError { get; init; } public required ScrollViewer Scroller { get; init; } public required InvokeBorder Tile { get; init; } public required TextBlock InstructionsLabel { get; init; } public required Border ChangeLinks { get; init; } public required Border ChangeNote { get; init; } public required Border Changes { get; init; } public required Border Redraft { get; init; } public required Border Try { get; init; } public required Border Placement { get; init; } public required Border FormError { get; init; } public required Border RecorderBody { get; init; } public required InvokeBorder Back { get; init; } public required Grid PageBody { get; init; } public required Border PageHost { get; init; } }

    /// <summary>
    /// Drag state for an item with the given id. At starts equal to Start, while Grab and Sent stay
    /// null until the drag code sets them.
    /// </summary>
    sealed class AskDrag(string id, Point start)
    {
        public string Id { get; } = id;
        public Point Start { get; } = start;
        public Point? Grab { get; set; }
        public Point At { get; set; } = start;
        public int? Sent { get; set; }
    }

    /// <summary>
    /// One client shared across all views, so requests reuse connections. Any request that runs
    /// longer than 10 seconds is cancelled by the timeout.
    /// </summary>
    internal static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    static readonly Microsoft.UI.Xaml.Media.FontFamily Text = new("Segoe UI Variable Text");
    static readonly Microsoft.UI.Xaml.Media.FontFamily Fluent = new("Segoe Fluent Icons,Segoe MDL2 Assets");
    /// <summary>
    /// Static, so entries added by one view are visible to every other view.
    /// </summary>
    static readonly Dictionary<string, IReadOnlyList<Core.Native.PopBarFigure>> Figures = new();

    readonly record struct EditPlace(double Place, double Offset, long Start)
    {
        /// <summary>
        /// Offset shrinks from its full value as time passes since Start. Progress is clamped to
        /// 0..1, so before Start it acts as 0 and after SlideMs it holds at Offset * (1 - Ease(1)).
        /// </summary>
        public double Left(long now) => Offset * (1 - Ease(Math.Clamp((now - Start) / SlideMs, 0, 1)));
    }

    /// <summary>
    /// Position begins at Start, and Started stays false until the hold code marks it.
    /// </summary>
    sealed class EditHold(string id, double start)
    {
        public string Id { get; } = id;
        public double Start { get; } = start;
        public double Position { get; set; } = start;
        public double Grab { get; set; }
        public bool Started { get; set; }
    }

    /// <summary>
    /// A hit target tied to an element. On is the lit state, and the optional strings and the Paint
    /// callback carry what the view does for that element.
    /// </summary>
    sealed class Spot(FrameworkElement element, string key)
    {
        public FrameworkElement Element { get; } = element;
        public string Key { get; } = key;
        public string? Click { get; init; }
        public string? Part { get; init; }
        public string? Hover { get; init; }
        public string? Choice { get; init; }
        public string? Context { get; init; }
        public Action<bool>? Paint { get; init; }
        public bool On { get; set; }
        // pressed and not yet released: it stays lit while the pointer strays
        public bool Held { get; set; }
    }

    sealed record MiddleMatch(int Start, int Length, Microsoft.UI.Xaml.Media.Brush Dim, Microsoft.UI.Xaml.Media.Brush Lit);

    /// <summary>
    /// state is 0 when the board is stopped or not yet begun, 1 when it is running and 2 when it is
    /// paused. Play and Halt move between these states.
    /// </summary>
    sealed class ShineAnimation { public bool still; public Microsoft.UI.Xaml.Media.Animation.Storyboard? board; public int state;
internal Microsoft.UI.Xaml.Media.LinearGradientBrush Shine(double opacity)
{
    // A still shine spreads the gradient over -0.5..1.5 and does not move. A moving shine spans
    // -1..1 and is slid by the animations below.
    var shine = new LinearGradientBrush
    {
        StartPoint = new Point(still ? -0.5 : -1, 0.5),
        EndPoint = new Point(still ? 1.5 : 1, 0.5),
    };
    // Five stops alternate between two colours at quarter offsets, so the pattern repeats every
    // half of the gradient's length.
    foreach (var (warm, offset) in new[] { (false, 0.0), (true, 0.25), (false, 0.5), (true, 0.75), (false, 1.0) })
        shine.GradientStops.Add(Stop(
            warm
                ? Core.Native.PopBarGlyphs.Argb(opacity, 139, 92, 246)
                : Core.Native.PopBarGlyphs.Argb(opacity, 59, 130, 246),
            offset));
    // Animations are only built when a storyboard exists, and each call to Shine adds two more
    // children to that board.
    if (board is not null)
        foreach (var (property, from) in new[] { ("StartPoint", -1.0), ("EndPoint", 1.0) })
        {
            // Each point moves by 1 unit over 3 seconds. On the 2-unit span that is one full
            // repeat of the pattern, so the loop has no visible jump.
            var animation = new Microsoft.UI.Xaml.Media.Animation.PointAnimation
            {
                From = new Point(from, .5),
                To = new Point(from + 1, .5),
                Duration = TimeSpan.FromSeconds(3),
                RepeatBehavior = Microsoft.UI.Xaml.Media.Animation.RepeatBehavior.Forever,
                EnableDependentAnimation = true,
            };
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTarget(animation, shine);
            Microsoft.UI.Xaml.Media.Animation.Storyboard.SetTargetProperty(animation, property);
            board.Children.Add(animation);
        }
    return shine;
}
/// <summary>
/// Resets to state 0 so that the next Play(true) calls Begin again instead of Resume.
/// </summary>
internal void Halt(object a, RoutedEventArgs b) { board?.Stop(); state = 0; }
internal void Play(bool on) {
    // Does nothing when there is no board or the board is already in the requested running state.
    // For example, Play(false) while stopped (state 0) returns here.
    if (board == null || on == (state == 1)) return;
    if (on)
    {
        if (state == 0) board.Begin(); else board.Resume();
        state = 1;
    }
    else if (state == 1)
    {
        board.Pause();
        state = 2;
    }
} }
    sealed class HairlineGroup { public List<Microsoft.UI.Xaml.Controls.Border> hairlines; public List<Spot> segments;
internal void Update() {
        // Hairline i sits between segments i and i+1 and hides when either neighbour is lit. With
        // three segments, lighting segment 1 hides hairlines 0 and 1. The loop bound stops at
        // whichever list runs out first.
        for (var i = 0; i < hairlines.Count && i + 1 < segments.Count; i++)
            hairlines[i].Opacity = segments[i].On || segments[i + 1].On ? 0 : 1;
    } }
    sealed class LinesRepaint { public Action lines;
/// <summary>
/// Adapts a parameterless repaint to the Action&lt;bool&gt; paint signature and ignores the flag.
/// </summary>
internal void Repaint(bool a) => lines();
 }
    /// <summary>
    /// Places the thumb under the chosen option and glides it from its last recorded spot.
    /// segmentedThumbs maps key to (Left, Width, Gen, Left0, Width0, At): the target, the glide
    /// start and the time the glide started.
    /// </summary>
    sealed class ThumbPlacement { public InvokeBorder chosen; public Microsoft.UI.Xaml.Controls.StackPanel options; public Microsoft.UI.Xaml.Controls.Border thumb; public PopBarView view; public string key; public int gen;
internal void OnOptionsSizeChanged(object sender, SizeChangedEventArgs args)
{
    const double GlideMs = 240;
    // While the chosen option has no width yet, the handler stays subscribed and waits for a later
    // size change.
    if (chosen == null || chosen.ActualWidth <= 0) return;
    // Detaches after the first measurement that has a width, so each subscription places the thumb
    // once.
    options.SizeChanged -= OnOptionsSizeChanged;
    var left = chosen.TransformToVisual(options).TransformPoint(new Point(0, 0)).X;
    var width = chosen.ActualWidth;
    thumb.Width = width;
    thumb.Margin = new Thickness(left, 0, 0, 0);
    // Glides only when system animations are on and a record exists from this generation or the
    // one before it. Otherwise the thumb snaps into place.
    if (new Windows.UI.ViewManagement.UISettings().AnimationsEnabled
        && view.segmentedThumbs.TryGetValue(key, out var was) && was.Gen >= gen - 1)
    {
        // Where it already was, wherever that was: a thumb still gliding when the rows re-measure has to arrive from mid-glide, not from the old end.
        static double Reach(double from, double to, double elapsed) =>
            from + (to - from) * (elapsed < GlideMs ? 1 - Math.Pow(1 - elapsed / GlideMs, 2) : 1);
        var elapsed = (DateTime.UtcNow - was.At).TotalMilliseconds;
        // The target has moved by more than half a pixel, so a new glide starts from wherever the
        // old glide currently is.
        if (Math.Abs(was.Left - left) > 0.5 || Math.Abs(was.Width - width) > 0.5)
        {
            var left0 = Reach(was.Left0, was.Left, elapsed);
            var width0 = Reach(was.Width0, was.Width, elapsed);
            view.SlideThumb(thumb, left0 - left, width0 / width, GlideMs);
            view.segmentedThumbs[key] = (left, width, gen, left0, width0, DateTime.UtcNow);
        }
        else if (elapsed < GlideMs)
        {
            var eased = 1 - Math.Pow(1 - elapsed / GlideMs, 2);
            view.SlideThumb(thumb, (was.Left0 - left) * (1 - eased), (was.Width0 + (width - was.Width0) * eased) / width, GlideMs - elapsed);
            view.segmentedThumbs[key] = (was.Left, was.Width, gen, was.Left0, was.Width0, was.At);
        }
        else view.segmentedThumbs[key] = (left, width, gen, left, width, DateTime.MinValue);
    }
    else view.segmentedThumbs[key] = (left, width, gen, left, width, DateTime.MinValue);
} }
    sealed class HintRow { public Microsoft.UI.Xaml.Controls.Grid grid; public PopBarView view; public int column;
internal void AddHint(Core.Native.PopBarHintLook hint)
{
    // Each call appends one column and advances column, so hints appear left to right in the order
    // they are added.
    grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = GridLength.Auto });
    FrameworkElement cell;
    // A hint with an empty Id is plain text, not a hit spot, and a disabled one is dimmed to half
    // opacity.
    if (hint.Id == "")
    {
        cell = view.Hint(hint.Keys, hint.Title, out _, null);
        cell.Opacity = hint.Disabled ? 0.5 : 1;
    }
    else cell = view.HintSpot(hint);
    Grid.SetColumn(cell, column++);
    grid.Children.Add(cell);
}
internal void AddSpacer()
{
    // A star column with a minimum width of 8 takes up the leftover width between hint groups.
    grid.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 8 });
    column++;
} }
    sealed class ChipState { public bool lifted; public Spot? chipSpot; public Spot? removeSpot; public FrameworkElement? rest; public FrameworkElement? litLayer; public Action<bool>? glyphLit; public FrameworkElement? grip; public FrameworkElement? icon; public InvokeBorder @remove; public Microsoft.UI.Xaml.Controls.Grid holder;
internal void Update()
{
    // A chip is lit when it is hovered on its body or its remove button, but never while it is
    // lifted. Engaged covers both lit and lifted.
    var lit = !lifted && (chipSpot?.On == true || removeSpot?.On == true);
    var engaged = lit || lifted;
    // While lifted, the rest and lit layers keep their last opacities. When not lifted, litLayer
    // must be set.
    if (!lifted)
    {
        if (rest is not null) rest.Opacity = lit ? 0 : 1;
        litLayer!.Opacity = lit ? 1 : 0;
    }
    glyphLit?.Invoke(engaged);
    if (grip is not null)
    {
        grip.Visibility = engaged ? Visibility.Visible : Visibility.Collapsed;
        if (icon is not null) icon.Visibility = engaged ? Visibility.Collapsed : Visibility.Visible;
    }
    // The remove button only shows when the chip is lit, so it is hidden during a lift.
    @remove.Visibility = lit ? Visibility.Visible : Visibility.Collapsed;
    // The stacking order puts the lifted chip above a hovered chip, and a hovered chip above the
    // rest.
    Canvas.SetZIndex(holder, lifted ? 2 : lit ? 1 : 0);
}
/// <summary>
/// The flag is ignored because lit depends on both spots. Update reads both On values again.
/// </summary>
internal void OnChipPaint(bool a) => Update();
internal void OnRemovePaint(bool a) => Update();
 }
    sealed class OtherKeys { public VirtualKey up;
/// <summary>
/// True if any listed key other than up reports down through Down.
/// </summary>
internal bool AnyOtherDown(VirtualKey[] keys) => keys.Any(key => key != up && Down(key));
 }
    sealed class GlyphLight { public int round; public Core.Native.PopBarGlyph glyph; public Microsoft.UI.Xaml.Controls.Canvas canvas; public bool wasLit; public List<Microsoft.UI.Xaml.Media.Animation.Storyboard> replays; public List<(Microsoft.UI.Xaml.Shapes.Path path, Core.Native.PopBarGlyphPart part)> resting; public bool moving; public PopBarView view;
internal void Light(bool on)
{
    // Every call bumps round. Delayed parts compare it on their tick, so a newer call cancels the
    // pending applies of older ones.
    var state = new LightRound { light = this, on = on, now = ++round };
    if (glyph.RestOpacity is { } restOpacity) canvas.Opacity = glyph.Opacity * (on ? 1 : restOpacity);
    // Replay storyboards restart only on the change from unlit to lit, not when lighting is
    // repeated.
    if (on && !wasLit) foreach (var timeline in replays) { timeline.Stop(); timeline.Begin(); }
    wasLit = on;
    foreach (var (path, part) in resting)
    {
        var rest = new PartRest { round = state, path = path, part = part };
        // Parts are applied at once when unlighting, when not moving, when a part has no delay, or
        // when there is no dispatcher queue.
        if (!on || !moving || part.LitDelay <= 0 || view.root?.DispatcherQueue is not { } queue) { rest.Apply(); continue; }
        // Example: Light(true) schedules a 120 ms part. If Light(false) runs at 50 ms and bumps
        // round, the tick at 120 ms finds the round changed and skips the apply.
        var delay = new PartDelay { rest = rest, timer = queue.CreateTimer() };
        delay.timer.Interval = TimeSpan.FromMilliseconds(part.LitDelay);
        delay.timer.IsRepeating = false;
        delay.timer.Tick += delay.OnTick;
        delay.timer.Start();
    }
} }
    sealed class LightRound { public bool on; public int now; public GlyphLight light; }
    sealed class PartRest { public Microsoft.UI.Xaml.Shapes.Path path; public Core.Native.PopBarGlyphPart part; public LightRound round;
internal void Apply()
{
    // At rest a part falls back to its lit opacity when it has no RestOpacity, and it shifts along
    // x by RestShift.
    path.Opacity = round.on ? part.Opacity : part.RestOpacity ?? part.Opacity;
    path.Translation = new System.Numerics.Vector3(round.on ? 0 : (float)part.RestShift, 0, 0);
} }
    sealed class PartDelay { public Microsoft.UI.Dispatching.DispatcherQueueTimer timer; public PartRest rest;
internal void OnTick(Microsoft.UI.Dispatching.DispatcherQueueTimer a, object b)
{
    // Stops the timer so it fires once, then applies the part only if no newer Light call has
    // happened.
    timer.Stop();
    if (rest.round.light.round == rest.round.now) rest.Apply();
} }
    sealed partial class MiddleFit { public Microsoft.UI.Xaml.Controls.TextBlock probe; public Microsoft.UI.Xaml.Controls.TextBlock text; public string full; public MiddleMatch? match; public double fitted;
/// <summary>
/// Returns the unconstrained width of the text filled from head and tail counts. The caller can use
/// it to test whether a truncation fits.
/// </summary>
internal double Measure(int head, int tail)
{
    // Copies the font settings from text onto probe so the measured width matches what the visible
    // text would render.
    probe.FontFamily = text.FontFamily;
    probe.FontSize = text.FontSize;
    probe.FontWeight = text.FontWeight;
    Fill(probe, full, head, tail, match);
    probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
    return probe.DesiredSize.Width;
} }
}
