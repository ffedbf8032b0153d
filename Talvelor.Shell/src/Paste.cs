using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// Pastes into the app the user was last in: remembers the foreground
/// window, writes the clipboard and synthesises Ctrl+V there.
internal sealed class Paste
{
    /// <summary>
    /// SKIPOWNPROCESS keeps our own windows out of the hook's events. OUTOFCONTEXT delivers them
    /// through this thread's message loop.
    /// </summary>
    const uint EventSystemForeground = 0x0003, WineventOutOfContext = 0,
               WineventSkipOwnProcess = 2;
    static readonly uint CurrentPid = (uint)Environment.ProcessId;
    const ushort VkReturn = 0x0D, VkShift = 0x10, VkEnd = 0x23, VkLeft = 0x25;
    const uint KeyeventfExtendedKey = 0x0001;
    // The most a held clipboard snapshot may take.
    const long MaxHeldBytes = 64L << 20;

    readonly ShellClipboard clipboard;
    readonly TagLog log;
    readonly Action<TimeSpan, Action> after;
    /// <summary>
    /// Held in a field so the delegate outlives the native hook that calls into it. A collected
    /// delegate would leave the hook calling a dead thunk.
    /// </summary>
    readonly NativeMethods.WinEventProc callback;
    nint hook;
    nint lastApp;
    // The host's own paste journal.
    readonly PasteLedger ledger;

    /// Called with each new foreground window.
    public Action<nint>? Switched { get; set; }
    /// `hwnd` is the new foreground window.
    public event Action<nint>? OtherFronted;

    public Paste(ShellClipboard clipboard, TagLog log, Action<TimeSpan, Action> after)
    {
        this.clipboard = clipboard;
        this.log = log;
        this.after = after;
        ledger = new(new LedgerClipboard(clipboard));
        callback = (_, ev, hwnd, obj, _, _, _) =>
        {
            // Only the window itself coming to the front counts, not objects inside it.
            if (ev != EventSystemForeground || obj != 0) return;
            Note(hwnd);
            Switched?.Invoke(hwnd);
            OtherFronted?.Invoke(hwnd);
        };
    }

    public void Watch()
    {
        var fg = NativeMethods.GetForegroundWindow();
        // The hook skips our process, but the window already in front when watching starts is
        // checked by hand.
        if (fg != 0 && !Owns(fg)) Note(fg);
        hook = NativeMethods.SetWinEventHook(
            EventSystemForeground, EventSystemForeground, 0, callback,
            0, 0, WineventOutOfContext | WineventSkipOwnProcess);
        // Without the hook, lastApp stays unset and Target falls back to the foreground window.
        if (hook == 0) log.Warn("cannot watch the foreground window; paste targets the current window");
    }
    public void Unwatch() { if (hook != 0) { NativeMethods.UnhookWinEvent(hook); hook = 0; } }

    static bool Owns(nint hwnd)
    {
        NativeMethods.GetWindowThreadProcessId(hwnd, out var p);
        return p == CurrentPid;
    }

    void Note(nint hwnd)
    {
        // Shell windows are never remembered, so lastApp keeps pointing at the last real app.
        if (hwnd == 0 || PasteTarget.IsShellWindow(NativeMethods.ClassName(hwnd))) return;
        lastApp = hwnd;
    }

    /// Where a paste lands: the remembered window while it lives, else the foreground app.
    public nint Target()
    {
        // A remembered window that has since closed is skipped, not cleared.
        if (lastApp != 0 && NativeMethods.IsWindow(lastApp)) return lastApp;
        var fg = NativeMethods.GetForegroundWindow();
        // Gives 0 when the foreground is ours or a shell window.
        return !Takes(fg) ? 0 : fg;
    }

    /// Whether a window can take a paste: another process's, and not a shell window.
    public static bool Takes(nint hwnd) =>
        hwnd != 0 && !Owns(hwnd) && !PasteTarget.IsShellWindow(NativeMethods.ClassName(hwnd));

    /// The image to paste, from its file or its base64. Input that cannot
    /// be read becomes a ShellException.
    static byte[] PastedImage(PasteSpec o)
    {
        try
        {
            return !string.IsNullOrEmpty(o.Image) ? File.ReadAllBytes(o.Image)
                                                  : Convert.FromBase64String(o.ImageBase64 ?? "");
        }
        catch (Exception e) when (e is IOException or FormatException or UnauthorizedAccessException)
        {
            throw new ShellException($"cannot read the image: {e.Message}");
        }
    }

    /// One answer per request: `true` when it went in, else "no_target_app",
    /// "nothing to paste", "stale", "paste_not_sent" or the error's message.
    public void Run(PasteSpec o, Action<object?, string?> answer,
        nint origin = 0, bool onlyInFront = false)
    {
        // `origin` wins over the remembered app while that window still
        // exists. `onlyInFront` keeps the paste from landing where the user
        // has since moved.
        var target = origin != 0 && NativeMethods.IsWindow(origin) ? origin : Target();
        if (target == 0) { answer(null, "no_target_app"); return; }
        var pasteId = 0;
        IDisposable? held = null;
        try
        {
            // Kept text becomes the user's clipboard for good and nothing is restored. pasteId
            // stays 0 on this path and for files and images.
            if (o.Text != null && o.Keep)
                clipboard.WriteText(o.Text, o.Html, o.Rtf);
            else if (o.Text is not null)
            {
                // The history hold is taken before the ledger writes the temporary text. If Begin
                // throws, the catch below releases it.
                held = clipboard.HoldHistory();
                pasteId = ledger.Begin(o.Text, o.Html, o.Rtf).Item1;
            }
            else if (o.Files.Count > 0)
                clipboard.WriteFiles(o.Files);
            else if (!string.IsNullOrEmpty(o.Image) || !string.IsNullOrEmpty(o.ImageBase64))
                clipboard.WriteImage(PastedImage(o));
            else { answer(null, "nothing to paste"); return; }
        }
        catch (ShellException e)
        {
            // The temporary clipboard never went in, so this paste
            // owes nothing to finish and nothing to restore.
            held?.Dispose();
            answer(null, e.Message);
            return;
        }

        // The origin window is raised through the selection host; any
        // other target is focused directly.
        if (!onlyInFront)
        {
            if (target == origin) SelectionHost.Raise(target);
            else Focus(target);
        }

        // Keys are sent only after FocusDelay, so they reach the window just brought to the front.
        after(PasteTarget.FocusDelay, () =>
        {
            if (o.Below && !(onlyInFront && NativeMethods.GetForegroundWindow() != origin))
            {
                // End and then Shift+Enter open a new line below. NewLineDelay lets the target
                // take it before Ctrl+V.
                SendKeys(VkEnd, []);
                SendKeys(VkReturn, VkShift);
                after(PasteTarget.NewLineDelay, FinishPaste);
                return;
            }
            FinishPaste();

            void FinishPaste()
            {
                // The user has moved on. The temporary clipboard is undone without pasting.
                if (onlyInFront && NativeMethods.GetForegroundWindow() != origin)
                {
                    if (pasteId != 0) ledger.Finish(pasteId);
                    held?.Dispose();
                    answer(null, "stale");
                    return;
                }
                var sent = SendPaste();
                if (!sent)
                {
                    // Ctrl+V did not all go in, so no app saw a paste.
                    if (pasteId != 0) ledger.Finish(pasteId);
                    held?.Dispose();
                    log.Warn("Ctrl+V did not go through; not pasted",
                        new() { ["files"] = o.Files.Count, ["origin"] = target == origin });
                    answer(null, "paste_not_sent");
                }
                else
                {
                    // Put the caret back, with at most MaxCaretBack presses of Left.
                    if (o.CursorFromEnd > 0)
                    {
                        // For example, 5000 becomes 2000 presses, which is 4000 key events in one
                        // SendInput.
                        var back = Math.Min(o.CursorFromEnd, MaxCaretBack);
                        // Delayed so Left arrives after the target has taken the paste.
                        after(PasteTarget.NewLineDelay, () =>
                        {
                            // Only where the paste went in. Pressed into a
                            // window that has taken over, Left is navigation
                            // there.
                            if (NativeMethods.GetForegroundWindow() == target) Press(VkLeft, back);
                        });
                    }
                    // The caller hears of success now. Restoring the clipboard comes later and
                    // does not change this answer.
                    answer(true, null);
                    log.Info("pasted into the last app", new()
                    {
                        ["below"] = o.Below, ["files"] = o.Files.Count,
                        ["cursor"] = o.CursorFromEnd > 0, ["origin"] = target == origin,
                    });
                    // Give the user's clipboard back once the app has had time to read the paste.
                    if (pasteId != 0)
                        after(PasteTarget.RestoreDelay, () =>
                        {
                            // The ledger finishes before the history hold is released.
                            var restore = ledger.Finish(pasteId);
                            held?.Dispose();
                            log.Info("clipboard after the paste", new() { ["outcome"] = restore.ToString() });
                        });
                }
            }
        });
    }

    /// Whether a paste still owes the user their clipboard back.
    public bool ClipboardRestorePending => ledger.Pending;

    /// Puts `hwnd` frontmost, restoring it first when it is minimised.
    public static void Focus(nint hwnd)
    {
        // Already in front: the window is neither restored nor refocused.
        if (NativeMethods.GetForegroundWindow() == hwnd) return;
        if (NativeMethods.IsIconic(hwnd)) NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
        NativeMethods.SetForegroundWindow(hwnd);
    }

    /// Holds each modifier down while the key goes, then releases the
    /// modifiers in reverse order. Every keystroke is marked as our own.
    public static void SendKeys(ushort key, params ushort[] modifiers)
    {
        var extended = KeyFlag(key);
        var all = new List<NativeMethods.KeyInput>();
        all.AddRange(modifiers.Select(m => Own(m, 0)));
        all.Add(Own(key, extended));
        all.Add(Own(key, NativeMethods.KeyeventfKeyUp | extended));
        for (var i = modifiers.Length - 1; i >= 0; i--) all.Add(Own(modifiers[i], NativeMethods.KeyeventfKeyUp));
        NativeMethods.SendInput((uint)all.Count, all.ToArray(), System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.KeyInput>());
    }

    /// Synthesises Ctrl+V and says whether every keystroke went in.
    static bool SendPaste()
    {
        // PasteKeys is given the live state of each key, where the high bit of GetAsyncKeyState
        // means held down.
        var inputs = PasteKeys.CtrlV(vk => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0)
            .Select(k => Own(k.Vk, (k.Up ? NativeMethods.KeyeventfKeyUp : 0) | (k.Extended ? KeyeventfExtendedKey : 0)))
            .ToArray();
        // SendInput returns how many events it inserted. Any fewer than all means the keystroke
        // was partly blocked.
        return NativeMethods.SendInput((uint)inputs.Length, inputs, System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.KeyInput>()) == inputs.Length;
    }

    /// The most presses of Left sent to put the caret back after a paste.
    public const int MaxCaretBack = 2000;

    /// Presses `key` the given number of times.
    public static void Press(ushort key, int times)
    {
        var extended = KeyFlag(key);
        var all = new List<NativeMethods.KeyInput>();
        for (var i = 0; i < times; i++)
        {
            all.Add(Own(key, extended));
            all.Add(Own(key, NativeMethods.KeyeventfKeyUp | extended));
        }
        // Zero or negative times send nothing.
        if (all.Count > 0)
            NativeMethods.SendInput((uint)all.Count, all.ToArray(),
                System.Runtime.InteropServices.Marshal.SizeOf<NativeMethods.KeyInput>());
    }

    /// <summary>
    /// PageUp through Down (33–40), Insert and Delete are extended keys and need the flag to be
    /// read correctly.
    /// </summary>
    static uint KeyFlag(ushort key) => key is >= 33 and <= 40 or 45 or 46 ? KeyeventfExtendedKey : 0;

    /// A keystroke marked as ours, so our keyboard hook can tell it from
    /// the user's.
    static NativeMethods.KeyInput Own(ushort vk, uint flags) => new()
    {
        Type = NativeMethods.InputKeyboard,
        Vk = vk,
        Flags = flags,
        Extra = NativeMethods.OwnKeystroke,
    };

    /// The app a paste would land in, with its window title when it is a
    /// browser.
    public FrontApp? FrontApp()
    {
        var hwnd = Target();
        if (hwnd == 0) return null;
        NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
        var app = AppOf(pid);
        if (app is null) return null;
        var browser = BrowserRegistry.Contains(app.Path);
        return app with { Browser = browser, WindowTitle = browser ? ScreenCapture.WindowTitle(hwnd) : null };
    }

    internal static FrontApp? AppOf(uint pid)
    {
        // A process whose image cannot be read is no app to name.
        var path = ProcessImage(pid);
        // An empty path means the process could not be opened or its image name could not be read.
        if (path == "") return null;
        string? desc = null, product = null;
        try
        {
            var info = FileVersionInfo.GetVersionInfo(path);
            desc = info.FileDescription; product = info.ProductName;
        }
        catch (Exception e) when (e is FileNotFoundException or IOException or UnauthorizedAccessException) { }
        return Core.App.FrontApp.From(path, desc, product, (int)pid);
    }

    /// Enough access to read a process's image name.
    const uint ProcessQueryLimitedInformation = 0x1000;
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    static extern nint OpenProcess(uint access, bool inherit, uint pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint handle);
    [System.Runtime.InteropServices.DllImport("kernel32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern bool QueryFullProcessImageNameW(nint process, uint flags,
        System.Text.StringBuilder name, ref uint size);

    static string ProcessImage(uint pid)
    {
        var handle = OpenProcess(ProcessQueryLimitedInformation, false, pid);
        if (handle == 0) return "";
        try
        {
            var buffer = new System.Text.StringBuilder(1024);
            // Size is in characters and is both in and out. On success it holds the name's length.
            // Longer paths fail and give "".
            uint size = (uint)buffer.Capacity;
            return QueryFullProcessImageNameW(handle, 0, buffer, ref size)
                ? buffer.ToString(0, (int)size) : "";
        }
        finally { CloseHandle(handle); }
    }

    /// The ledger's view of the shell clipboard.
    sealed class LedgerClipboard(ShellClipboard clipboard) : IPasteClipboard
    {
        public uint Sequence() => NativeMethods.GetClipboardSequenceNumber();
        /// <summary>
        /// Snapshots are capped at MaxHeldBytes, which is 64 MiB.
        /// </summary>
        public IClipboardSnapshot Snapshot() => clipboard.Hold(MaxHeldBytes);
        public void WriteTemporary(string text, string? html = null, string? rtf = null) =>
            clipboard.WriteTemporaryText(text, html, rtf);
    }
}
