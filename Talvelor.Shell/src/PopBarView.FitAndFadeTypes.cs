/*
 * Fits text into the width a text block is given and drives the pop bar's fade and press effects.
 * MiddleFit and LinesFit both refit on load and on size change, skip work while the room is
 * unchanged, and bisect for the most characters that still fit. MiddleFit measures through the
 * owner's helpers, while LinesFit copies the font onto a separate probe block and measures that.
 * CreateMotion starts paired opacity and translation animations, then on a timer tick removes a
 * faded-out element unless it is still the laid-out body. PressFade sets a body's opacity from its
 * pressed and pointer-over state.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;

using Talvelor.Shell.Native;
using Talvelor.Shell.Core.Native;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Talvelor.Shell;

internal sealed partial class PopBarView
{
    /// Cuts a text block's run in the middle so it fits the room it has, refitting when the
    /// block is laid out again.
    private sealed partial class MiddleFit {
        internal void Fit() {
            // With no finite MaxWidth, the room is the layout slot's width less the horizontal
            // margins; otherwise MaxWidth alone bounds it.
            double room = !double.IsFinite(this.text.MaxWidth) ? LayoutInformation.GetLayoutSlot(this.text).Width - this.text.Margin.Left - this.text.Margin.Right : this.text.MaxWidth;
            // Changing the text can raise SizeChanged again, so an unchanged room returns early
            // instead of repeating the whole bisection.
            if (room <= 0 || room == this.fitted) {
                return;
            }

            this.fitted = room;
            // The half-pixel slack keeps rounding in measured widths from forcing a cut on text
            // that already fits.
            if (this.Measure(this.full.Length, this.full.Length) <= room + 0.5) {
                PopBarView.Fill(this.text, this.full, this.full.Length, this.full.Length, this.match);
                return;
            }

            // They are in order (`fits(n)` true below `n`), so bisect rather than scan linearly.
            int lo = 0, hi = this.full.Length - 1;
            while (lo < hi) {
                // Rounding up keeps the loop moving when lo takes mid: with lo=3 and hi=4, mid is
                // 4, while (3+4)/2 would give 3 and loop forever.
                int mid = (lo + hi + 1) / 2;
                var (start, end) = PopBarView.CutAt(this.full, mid);
                if (this.Measure(start, end) <= room + 0.5) {
                    lo = mid;
                }
                else {
                    hi = mid - 1;
                }
            }

            // If even the smallest candidate overflows, lo stays 0 and the cut at 0 is shown.
            var (head, tail) = PopBarView.CutAt(this.full, lo);
            PopBarView.Fill(this.text, this.full, head, tail, this.match);
        }

        internal void OnSizeChanged(object _, SizeChangedEventArgs __) {
            this.Fit();
        }

        internal void OnLoaded(object _, RoutedEventArgs __) {
            this.Fit();
        }
    }

    private sealed class LinesFit {
        public TextBlock probe; public TextBlock text; public int lines; public string full; public double fitted;
        /// <summary>
        /// The probe takes the target's family, size and weight, so its height at this width
        /// matches what the real block would show.
        /// </summary>
        internal double HeightOf(string shown, double room) {
            this.probe.FontFamily = this.text.FontFamily;
            this.probe.FontSize = this.text.FontSize;
            this.probe.FontWeight = this.text.FontWeight;
            this.probe.Text = shown;
            this.probe.Measure(new Size(room, double.PositiveInfinity));
            return this.probe.DesiredSize.Height;
        }

        internal string Cut(int keep) {
            // The head gets (2·lines−1)/(2·lines) of the kept characters, rounded up. For lines=2
            // and keep=40 that is ceil(40·3/4)=30, leaving 10 for the tail.
            int head = (int)Math.Ceiling(keep * (2.0 * this.lines - 1) / (2.0 * this.lines));
            int tail = this.full.Length - (keep - head);
            // Moving head back and tail forward drops a whole surrogate pair rather than splitting
            // it, so the result can be a character shorter than keep.
            if (head > 0 && char.IsHighSurrogate(this.full[head - 1])) {
                head--;
            }

            if (tail < this.full.Length && char.IsLowSurrogate(this.full[tail])) {
                tail++;
            }

            // Whitespace beside the ellipsis is trimmed, so it sits directly against the visible
            // text on both sides.
            return this.full[..head].TrimEnd() + "…" + this.full[tail..].TrimStart();
        }

        internal void Fit() {
            double room = LayoutInformation.GetLayoutSlot(this.text).Width - this.text.Margin.Left - this.text.Margin.Right;
            if (room <= 0 || room == this.fitted) {
                return;
            }

            this.fitted = room;
            // One line's height comes from measuring "Ag". Times the line count plus half a pixel,
            // it is the tallest any candidate may be.
            double limit = this.HeightOf("Ag", room) * this.lines + 0.5;
            if (this.HeightOf(this.full, room) <= limit) {
                this.text.Text = this.full;
                return;
            }

            // As above: bisect for the longest cut that fits.
            int lo = 0, hi = this.full.Length - 1;
            while (lo < hi) {
                int mid = (lo + hi + 1) / 2;
                if (this.HeightOf(this.Cut(mid), room) <= limit) {
                    lo = mid;
                }
                else {
                    hi = mid - 1;
                }
            }

            // When nothing shorter fits, lo is 0 and the text becomes just the ellipsis plus
            // whatever the surrogate adjustments keep.
            this.text.Text = this.Cut(lo);
        }

        internal void OnSizeChanged(object _, SizeChangedEventArgs __) {
            this.Fit();
        }

        internal void OnLoaded(object _, RoutedEventArgs __) {
            this.Fit();
        }
    }

    private sealed class CreateMotion {
        public PopBarView owner; public CubicBezierEasingFunction ease; public FrameworkElement gone; public VerticalAlignment align; public PopBarView.CreateParts parts;
        /// <summary>
        /// Opacity and vertical translation share one duration and one easing, so the fade and the
        /// drift finish together.
        /// </summary>
        internal void Animate(FrameworkElement element, float from, float to, float fromY, float toY) {
            ScalarKeyFrameAnimation fade = this.owner.compositor.CreateScalarKeyFrameAnimation();
            fade.InsertKeyFrame(0f, from);
            fade.InsertKeyFrame(1f, to, this.ease);
            fade.Duration = TimeSpan.FromMilliseconds(this.owner.StepFadeMs);
            fade.Target = "Opacity";
            element.StartAnimation(fade);

            Vector3KeyFrameAnimation drift = this.owner.compositor.CreateVector3KeyFrameAnimation();
            drift.InsertKeyFrame(0f, new Vector3(0, fromY, 0));
            drift.InsertKeyFrame(1f, new Vector3(0, toY, 0), this.ease);
            drift.Duration = TimeSpan.FromMilliseconds(this.owner.StepFadeMs);
            drift.Target = "Translation";
            element.StartAnimation(drift);
        }

        /// <summary>
        /// The element's hit-testing and alignment come back before the checks, so they are
        /// restored even when it stays in the panel.
        /// </summary>
        internal void OnSettled(Microsoft.UI.Dispatching.DispatcherQueueTimer _, object __) {
            this.gone.IsHitTestVisible = true;
            this.gone.VerticalAlignment = this.align;
            // It stays if no layout is recorded, if it is the current body again, or if it has
            // already left the panel.
            if (this.owner.createLaidOut == null || PopBarView.CreateBodyOf(this.parts, this.owner.createLaidOut) == this.gone || !this.parts.Panel.Children.Contains(this.gone)) {
                return;
            }

            this.parts.Panel.Children.Remove(this.gone);
            // After removal, full opacity and zero offset are put back, so it starts fresh if it
            // is added again.
            this.gone.Opacity = 1;
            this.gone.Translation = Vector3.Zero;
        }
    }

    private sealed class PressFade {
        public StackPanel body; public bool pointed;
        internal void Refresh() {
            // Release and cancel both land here. Opacity goes back to 0.9 under the pointer or 0.6
            // otherwise, undoing the 0.45 set on press.
            this.body.Opacity = this.pointed ? 0.9 : 0.6;
        }

        internal void OnPressed(object _, PointerRoutedEventArgs __) {
            this.body.Opacity = 0.45;
        }

        internal void OnReleased(object _, PointerRoutedEventArgs __) {
            this.Refresh();
        }

        internal void OnCanceled(object _, PointerRoutedEventArgs __) {
            this.Refresh();
        }

        internal void SetPointed(bool on) {
            this.pointed = on;
            this.Refresh();
        }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct TrackHolder { public PopBarTrack track; }

    [StructLayout(LayoutKind.Auto)]
    private struct ScaleHolder { public double scale; }
}
