using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;

namespace Talvelor.Shell;

// Live sign-in capsule that hovers beneath the unified keyboard island. A native window
// in the island's band, separate from the paint surface: a paint canvas cannot carry
// pointer or keyboard input (reference → SignInCapsuleView, NSPanel nonactivating).
// Only ever shown while its own anchor's pill is a sign-in capsule; the island hides it
// whenever that stops being true.
sealed class SignInCapsuleView
{
    readonly ShellApp app;
    readonly System.Func<nint> hwnd;
    readonly Grid root;
    readonly Border card;
    string shown = "";
    DispatcherQueueTimer leaveWatch;
    // Every face under the pointer, with the leave action it owes. WinUI fires no Exited when its
    // window disappears (the hide/show around step changes), which stranded the hover color until
    // the pointer moved far enough to leave the window; a head watch re-checks the cursor instead.
    readonly Dictionary<FrameworkElement, System.Action<bool>> hovered = new();

    public SignInCapsuleView(ShellApp app, System.Func<nint> hwnd)
    {
        this.app = app;
        this.hwnd = hwnd;
        root = new Grid { Background = new SolidColorBrush(Colors.Transparent) };
        card = SignInCapsule.Card(out var outer, true);
        root.Children.Add(outer);
    }

    public UIElement Root => root;

    // Rebuilds the card from the wire snapshot and returns its natural size. Rebuild only on
    // change: rebuilding a live input field every event-driven fill would drop its keystrokes.
    public Size Fill(InlineSignInOp op)
    {
        var sin = op.SignIn;
        var words = op.Words;
        // Every field that changes what the card shows goes into the key, so any change forces a
        // full rebuild and an identical snapshot never does.
        string key = $"{sin.Phase}\n{sin.Expired}\n{sin.Email}\n{sin.Sending}\n{sin.Holds}\n{op.Anchor}\n{string.Join("\t", words.Values)}";
        if (key != shown)
        {
            shown = key;
            // A rebuild replaces the faces, so stale entries are dropped without running their
            // leave actions.
            hovered.Clear();
            string anchor = op.Anchor;
            SignInCapsule.Fill(card, sin,
                action => app!.Dispatcher.Events.InlineAction(anchor, $"signIn:{action}"),
                Hover, false, w => words.TryGetValue(w, out var s) && s != "" ? s : w, true, 460, false);
        }
        card.Measure(new Size(card.Width, double.PositiveInfinity));
        // An unset Height is NaN, so the measured height is used, but never less than MinHeight.
        return new Size(card.Width, double.IsNaN(card.Height)
            ? Math.Max(card.MinHeight, card.DesiredSize.Height)
            : card.Height);
    }

    // Drops back to the idle hover state: no row stays lifted when the island window relaunches
    // for another step, and a relaunched window begins in this state.
    public void Hide()
    {
        leaveWatch?.Stop();
        hovered.Clear();
        // Clearing the key makes the next Fill rebuild even if the snapshot is unchanged.
        shown = "";
    }

    // Lit while the pointer is over the face. Reference → SignInCapsuleView.wireHover.
    void Hover(FrameworkElement face, System.Action<bool> on)
    {
        face.PointerEntered += (_, _) => { hovered[face] = on; on(true); WatchLeave(); };
        face.PointerExited += (_, _) => { hovered.Remove(face); on(false); };
    }

    // The capsule is key-deactivating, so WinUI never gets the Exited an OS-level leave
    // would send; re-checks every 100 ms and releases every lit face once the cursor is
    // outside the window.
    void WatchLeave()
    {
        // The timer is created once and reused; every enter restarts it.
        if (leaveWatch == null)
        {
            leaveWatch = root.DispatcherQueue.CreateTimer();
            leaveWatch.Interval = TimeSpan.FromMilliseconds(100);
            leaveWatch.Tick += (_, _) =>
            {
                nint h = hwnd();
                // Keep watching only while some face is lit and the cursor is inside the window. A
                // missing handle or a failed cursor or rect query falls through and releases
                // everything.
                if (hovered.Count > 0 && h != 0 && NativeMethods.GetCursorPos(out var p) &&
                    NativeMethods.GetWindowRect(h, out var r) &&
                    p.X >= r.Left && p.X < r.Right && p.Y >= r.Top && p.Y < r.Bottom) return;
                leaveWatch.Stop();
                // Iterate a copy, so a leave action that touches hovered cannot break the
                // enumeration.
                foreach (var on in hovered.Values.ToList()) on(false);
                hovered.Clear();
            };
        }
        leaveWatch.Start();
    }
}
