using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>
/// Snippet keywords on Windows: a low-level keyboard hook keeps what was last typed in the
/// foreground window and reports a keyword as soon as the typing ends with one. An expansion
/// erases the keyword with Backspace and pastes the snippet where it was typed.
/// </summary>
internal sealed class SnippetKeywordHost(Paste paste, TagLog log) : ISnippetKeywordHost
{
    private const uint WmKeyDown = 0x0100, WmSysKeyDown = 0x0104;
    private const uint WmLButtonDown = 0x0201, WmRButtonDown = 0x0204, WmMButtonDown = 0x0207;
    private const ushort VkBack = 0x08, VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12, VkCapital = 0x14;
    private const uint ToUnicodeKeepState = 0x4;

    private readonly object gate = new();
    private readonly System.Text.StringBuilder typed = new();
    private IReadOnlyList<string> keywords = [];
    private Action<SnippetKeywordOutput>? output;
    private nint typedIn;
    private SnippetKeywordMatch? current;
    private long serial;
    private Thread? thread;
    // Held in fields so the delegates outlive the hooks that call them.
    private KeyWatch.HookProc? keys, mouse;

    public void Watch(IReadOnlyList<string> keywords, Action<SnippetKeywordOutput> output)
    {
        lock (gate)
        {
            this.keywords = keywords.Where(k => k.Length > 0).OrderByDescending(k => k.Length).ToList();
            this.output = output;
            Input(SnippetInputKind.Reset, '\0', 0);
            if (thread is not null) return;
            thread = new Thread(Run) { IsBackground = true, Name = "snippet keywords" };
        }
        thread.Start();
    }

    /// <summary>The match is the last one and nothing was typed or clicked since, in the window it was typed in.</summary>
    public bool Current(SnippetKeywordMatch match)
    {
        lock (gate)
            if (current?.Serial != match.Serial) return false;
        return NativeMethods.GetForegroundWindow() == match.Window;
    }

    /// <summary>Backspace over the keyword, then the snippet pasted into that same window while it stays in front.</summary>
    public void Replace(nint window, int erase, string text, int cursorFromEnd, Action<object, string> answer)
    {
        lock (gate) { current = null; Input(SnippetInputKind.Reset, '\0', 0); }
        if (NativeMethods.GetForegroundWindow() != window) { answer(false, "stale"); return; }
        Paste.Press(VkBack, erase);
        paste.Run(new PasteSpec { Text = text, CursorFromEnd = cursorFromEnd }, (value, error) => answer(value!, error!),
            origin: window, onlyInFront: true);
    }

    private void Run()
    {
        keys = Key;
        mouse = Click;
        PopBarHost.Hooks(mouse, keys, log, "cannot watch for snippet keywords");
    }

    private nint Click(int code, nint wp, nint lp)
    {
        if (code >= 0 && (uint)wp is WmLButtonDown or WmRButtonDown or WmMButtonDown)
            lock (gate) Input(SnippetInputKind.Click, '\0', 0);
        return KeyWatch.CallNextHookEx(0, code, wp, lp);
    }

    private nint Key(int code, nint wp, nint lp)
    {
        if (code >= 0 && (uint)wp is WmKeyDown or WmSysKeyDown)
        {
            var k = Marshal.PtrToStructure<KeyWatch.KbdLlHookStruct>(lp);
            // Our own keystrokes (a paste, a Backspace run) are not typing.
            if (k.Extra != NativeMethods.OwnKeystroke) Typed(k);
        }
        return KeyWatch.CallNextHookEx(0, code, wp, lp);
    }

    private void Typed(KeyWatch.KbdLlHookStruct k)
    {
        var vk = (ushort)k.VkCode;
        if (vk is VkShift or VkControl or VkMenu or 0xA0 or 0xA1 or 0xA2 or 0xA3 or 0xA4 or 0xA5 or VkCapital) return;
        var window = NativeMethods.GetForegroundWindow();
        bool ctrl = KeyWatch.Held(VkControl), alt = KeyWatch.Held(VkMenu);
        SnippetKeywordOutput? found = null;
        Action<SnippetKeywordOutput>? to;
        lock (gate)
        {
            to = output;
            // Typing moved to another window starts over.
            if (window != typedIn) { Input(SnippetInputKind.Reset, '\0', 0); typedIn = window; }
            if (vk == VkBack) Input(SnippetInputKind.Backspace, '\0', window);
            // A shortcut (Ctrl or Alt alone; both together is AltGr typing) breaks the run.
            else if (ctrl != alt) Input(SnippetInputKind.Reset, '\0', window);
            else if (Character(k, window) is { } c) found = Input(SnippetInputKind.Typed, c, window);
            else Input(SnippetInputKind.Reset, '\0', window);
        }
        if (found is not null && to is not null) ThreadPool.QueueUserWorkItem(_ => to(found));
    }

    // Applies one input to the typed run; a keyword the run now ends with becomes the current match.
    private SnippetKeywordOutput? Input(SnippetInputKind kind, char c, nint window)
    {
        current = null;
        switch (kind)
        {
            case SnippetInputKind.Typed:
                typed.Append(c);
                var longest = keywords.Count > 0 ? keywords[0].Length : 0;
                if (typed.Length > longest) typed.Remove(0, typed.Length - longest);
                var run = typed.ToString();
                foreach (var keyword in keywords)
                {
                    if (!run.EndsWith(keyword, StringComparison.Ordinal)) continue;
                    current = new SnippetKeywordMatch(keyword, ++serial, window);
                    return new SnippetKeywordOutput(current);
                }
                return null;
            case SnippetInputKind.Backspace:
                if (typed.Length > 0) typed.Length--;
                return null;
            default:
                typed.Clear();
                return null;
        }
    }

    // The printable character the key makes in the window's keyboard layout, read without touching dead-key state.
    private static char? Character(KeyWatch.KbdLlHookStruct k, nint window)
    {
        var state = new byte[256];
        if (KeyWatch.Held(VkShift)) state[VkShift] = 0x80;
        if (KeyWatch.Held(VkControl)) state[VkControl] = 0x80;
        if (KeyWatch.Held(VkMenu)) state[VkMenu] = 0x80;
        if ((GetKeyState(VkCapital) & 1) != 0) state[VkCapital] = 1;
        var layout = GetKeyboardLayout(NativeMethods.GetWindowThreadProcessId(window, out _));
        var buffer = new char[4];
        var n = ToUnicodeEx(k.VkCode, k.ScanCode, state, buffer, buffer.Length, ToUnicodeKeepState, layout);
        return n == 1 && !char.IsControl(buffer[0]) ? buffer[0] : null;
    }

    [DllImport("user32.dll")] private static extern short GetKeyState(int vk);
    [DllImport("user32.dll")] private static extern nint GetKeyboardLayout(uint thread);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, [Out] char[] buffer, int size, uint flags, nint layout);
}
