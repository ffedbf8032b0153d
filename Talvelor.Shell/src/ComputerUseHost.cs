using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using static Talvelor.Shell.Native.Com;

namespace Talvelor.Shell;

/// <summary>
/// Computer use on Windows: the app windows listed and captured, input sent with SendInput, the
/// accessibility tree read and acted on through UI Automation, and the guide's pointer shown.
/// Coordinates are screen pixels, the unit of each window's frame.
/// </summary>
internal sealed class ComputerUseHost(IScreenCapture capture, IWindowReader windows) : IComputerUseHost
{
    private const uint GwOwner = 4, GaRootOwner = 3;
    private const long WsCaption = 0x00C00000;
    private const int SwShowNa = 8;
    private const int DwmwaExtendedFrameBounds = 9;
    private const uint InputMouse = 0;
    private const uint KeyeventfExtendedKey = 0x1, KeyeventfUnicode = 0x4;
    private const uint MouseLeftDown = 0x2, MouseLeftUp = 0x4, MouseRightDown = 0x8, MouseRightUp = 0x10,
        MouseMiddleDown = 0x20, MouseMiddleUp = 0x40, MouseXDown = 0x80, MouseXUp = 0x100, MouseWheel = 0x800, MouseHWheel = 0x1000;
    private const int WheelDelta = 120;
    private const ushort VkReturn = 0x0D, VkTab = 0x09;
    private const uint WmSetText = 0x000C, BmClick = 0x00F5;
    private const int FileNameId = 1148, IdOk = 1;   // FileNameId is cmb13, the common file dialogs' file name box.
    private const uint CoinitMultithreaded = 0;

    // The UI Automation pattern ids, and the interfaces they are asked for as.
    private const int InvokeId = 10000, ValueId = 10002, ExpandCollapseId = 10005, SelectionItemId = 10010, TextId = 10014, ToggleId = 10015;
    private static readonly Guid InvokeIid = new("FB377FBE-8EA6-46D5-9C73-6499642D3059");
    internal static readonly Guid ValueIid = new("A94CD8B1-0844-4CD6-9D2D-640537AB39E9");
    private static readonly Guid ExpandCollapseIid = new("619BE086-1F4E-4EE4-BAFA-210128738730");
    private static readonly Guid SelectionItemIid = new("A8EFA66A-0FDA-421A-9194-38021F3578EA");
    internal static readonly Guid TextIid = new("32EBA289-3583-42C9-9C59-3B6D9A1E9B6A");
    private static readonly Guid ToggleIid = new("94CF8058-9B8D-4AB9-8BFD-4CD0A33C8C70");
    private const int EditType = 50004, DocumentType = 50030;

    /// A tree read that takes longer than this is cut short and marked truncated.
    private static readonly TimeSpan TreeTime = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The reader's app windows in z-order, front first, each with the owned dialogs (a file panel,
    /// say) that sit on it.
    /// </summary>
    public IReadOnlyList<CuWindow> Windows()
    {
        var listed = new Dictionary<nint, ContextWindow>();
        foreach (var w in windows.Windows()) listed[(nint)w.Window] = w;
        var front = NativeMethods.GetForegroundWindow();
        var found = new List<CuWindow>();
        for (var hwnd = NativeMethods.GetTopWindow(0); hwnd != 0; hwnd = NativeMethods.GetWindow(hwnd, NativeMethods.GW_HWNDNEXT))
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            var ownerPid = 0;
            if (!listed.TryGetValue(hwnd, out var w))
            {
                var owner = NativeMethods.GetWindow(hwnd, GwOwner);
                if (owner == 0 || !listed.TryGetValue(NativeMethods.GetAncestor(owner, GaRootOwner), out w) || !NativeMethods.IsWindowVisible(hwnd)
                    || (NativeMethods.GetWindowLongPtr(hwnd, NativeMethods.GwlStyle) & WsCaption) != WsCaption) continue;
                NativeMethods.GetWindowThreadProcessId(owner, out var op);
                ownerPid = (int)op;
                w = w with { Window = hwnd, Title = ScreenCapture.WindowTitle(hwnd).Trim(), Focused = false };
            }
            found.Add(new CuWindow(hwnd, w.Title, (int)pid, w.Name, w.BundleId, Uipi.ImagePath((int)pid), Frame(hwnd),
                hwnd == front, NativeMethods.IsIconic(hwnd), w.Focused, found.Count) { Dialog = ownerPid != 0, OwnerPid = ownerPid });
        }
        return found;
    }

    /// <summary>The window drawn whole with its frame on screen; null when it can't be drawn.</summary>
    public CuShot Capture(long window) =>
        capture.Window(window) is { Frame: { } frame } shot ? new CuShot(shot.Image, frame) : null!;

    public CuShot Capture(long window, IReadOnlyCollection<int> hide) => Hiding(hide, () => Capture(window));

    /// <summary>Input for the window: it is brought to the front and the input marked as the shell's own.</summary>
    public void Input(long window, IReadOnlyList<CuEvent> events)
    {
        if (window != 0) Paste.Focus((nint)window);
        Send(events, NativeMethods.OwnKeystroke);
    }

    public void Input(long window, IReadOnlyList<CuEvent> events, IReadOnlyCollection<int> hide) =>
        Hiding(hide, () => { Input(window, events); return true; });

    /// <summary>
    /// Input as the user's own, unmarked and wherever it lands. UIPI drops input bound for an app
    /// above this process' integrity without a word, so that app is named and nothing is sent.
    /// </summary>
    public CuBlocked? InputUser(long window, IReadOnlyList<CuEvent> events, IReadOnlyCollection<int> hide) =>
        Hiding(hide, () =>
        {
            if (Blocked(events) is { } blocked) return blocked;
            Send(events, 0);
            return null;
        });

    public void Type(long window, string text)
    {
        if (window != 0) Paste.Focus((nint)window);
        SendKeys(TextKeys(text, NativeMethods.OwnKeystroke));
    }

    public void Type(long window, string text, IReadOnlyCollection<int> hide) =>
        Hiding(hide, () => { Type(window, text); return true; });

    /// <summary>No elevated helper ships with this shell: it answers off whatever is asked.</summary>
    public object AdminHelper(string action, bool on) => new Dictionary<string, object?>
    {
        ["supported"] = false,
        ["on"] = false,
        ["elevation"] = Uipi.Elevation(),
    };

    /// <summary>
    /// The window's control view, depth first in reading order, flattened: each node kept by
    /// ComputerUse.Keep, with its path of child indices. Offscreen subtrees are skipped; a walk
    /// past the node, visit, child or time budget is marked truncated.
    /// </summary>
    public unsafe CuTree Tree(long window)
    {
        var hwnd = (nint)window;
        var nodes = new List<CuNode>();
        var truncated = false;
        Automation((automation, walker) =>
        {
            nint root = 0;
            if (Failed(Call(automation, 6, hwnd, (nint)(&root))) || root == 0) return;
            var pending = new Stack<(nint Element, int[] Path)>();
            pending.Push((root, []));
            var deadline = DateTime.UtcNow + TreeTime;
            var visited = 0;
            try
            {
                while (pending.Count > 0)
                {
                    if (visited >= ComputerUse.TreeMaxVisit || nodes.Count >= ComputerUse.TreeMaxNodes || DateTime.UtcNow > deadline)
                    {
                        truncated = true;
                        break;
                    }
                    var (element, path) = pending.Pop();
                    try
                    {
                        visited++;
                        if (path.Length > 0 && Int(element, 38) != 0) continue;   // Offscreen.
                        var node = Node(element, path);
                        if (ComputerUse.Keep(node, path.Length <= 1)) nodes.Add(node);
                        var kids = WindowReader.Children(walker, element, ComputerUse.TreeMaxKids + 1);
                        if (kids.Count > ComputerUse.TreeMaxKids)
                        {
                            truncated = true;
                            Release(kids[^1]);
                            kids.RemoveAt(kids.Count - 1);
                        }
                        // Backwards, so popping reads top to bottom.
                        for (var i = kids.Count - 1; i >= 0; i--) pending.Push((kids[i], [.. path, i]));
                    }
                    finally { Release(element); }
                }
            }
            finally
            {
                while (pending.Count > 0) Release(pending.Pop().Element);
            }
        });
        return new CuTree(ScreenCapture.WindowTitle(hwnd).Trim(), nodes, truncated);
    }

    /// <summary>
    /// An action on the window's focused element (the window's own element when the focus is in
    /// another app); "focus" brings the window forward, "choose_file" fills its file panel.
    /// </summary>
    public void Act(CuAct act) => Hiding(act.Hide ?? [], () => { Run(act); return true; });

    public CuGuidePlan Guide(CuGuideTarget target) => GuideOverlay.Shared.Guide(target);

    public void HideHint() => GuideOverlay.Shared.HideHint();

    // --- element actions

    private unsafe void Run(CuAct act)
    {
        var hwnd = (nint)act.Window;
        if (act.Action == "choose_file")
        {
            ChooseFile(hwnd, ComputerUse.ChooseFile(act.Value));
            return;
        }
        Paste.Focus(hwnd);
        if (act.Action == "focus") return;
        Automation((automation, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            nint element = 0;
            if (Failed(Call(automation, 8, (nint)(&element))) || element == 0 || Int(element, 20) != (int)pid)
            {
                Release(element);
                element = 0;
                Call(automation, 6, hwnd, (nint)(&element));
            }
            if (element == 0) throw new ShellException("action_failed");
            try
            {
                switch (act.Action)
                {
                    case "set_value": SetValue(element, act.Value!); break;
                    case "select_text": SelectText(element, ComputerUse.TextSelect(act.Value)); break;
                    default:
                        var names = Actions(element);
                        var at = ComputerUse.PickAction(names, act.Action);
                        if (at < 0) throw new ShellException("no_such_action");
                        Perform(element, names[at]);
                        break;
                }
            }
            finally { Release(element); }
        });
    }

    private static void Perform(nint element, string action)
    {
        var (id, iid, slot) = action switch
        {
            "press" => (InvokeId, InvokeIid, 3),
            "toggle" => (ToggleId, ToggleIid, 3),
            "expand" => (ExpandCollapseId, ExpandCollapseIid, 3),
            "collapse" => (ExpandCollapseId, ExpandCollapseIid, 4),
            _ => (SelectionItemId, SelectionItemIid, 3),
        };
        var pattern = WindowReader.Pattern(element, id, iid);
        try
        {
            if (pattern == 0 || Failed(Call(pattern, slot))) throw new ShellException("action_failed");
        }
        finally { Release(pattern); }
    }

    private static void SetValue(nint element, string value)
    {
        var pattern = WindowReader.Pattern(element, ValueId, ValueIid);
        if (pattern == 0) throw new ShellException("not_settable");
        var bstr = Marshal.StringToBSTR(value);
        try
        {
            if (Failed(Call(pattern, 3, bstr))) throw new ShellException("not_settable");
        }
        finally
        {
            Marshal.FreeBSTR(bstr);
            Release(pattern);
        }
    }

    /// <summary>Selects the one place the text stands, found in the element's whole text.</summary>
    private static unsafe void SelectText(nint element, CuTextSelect select)
    {
        var pattern = WindowReader.Pattern(element, TextId, TextIid);
        if (pattern == 0) throw new ShellException("action_failed");
        nint range = 0, bstr = 0;
        try
        {
            if (Failed(Call(pattern, 7, (nint)(&range))) || range == 0) throw new ShellException("action_failed");
            if (Failed(Call(range, 12, -1, (nint)(&bstr)))) throw new ShellException("action_failed");
            var full = WindowReader.TakeBstr(bstr);
            var (start, end) = ComputerUse.FindText(full, select.Text, select.Prefix, select.Suffix);
            int moved = 0;
            // The end moves back first, so the start never passes it; 1 is the end point, 0 a character.
            if (Failed(Call(range, 14, 1, 0, end - full.Length, (nint)(&moved))) ||
                Failed(Call(range, 14, 0, 0, start, (nint)(&moved))) ||
                Failed(Call(range, 16))) throw new ShellException("action_failed");
        }
        finally
        {
            Release(range);
            Release(pattern);
        }
    }

    /// <summary>Fills the file name box of a common file dialog and, asked to, presses its OK button.</summary>
    private static void ChooseFile(nint dialog, CuChooseFile file)
    {
        var box = Descendant(dialog, c => GetDlgCtrlID(c) == FileNameId);
        var edit = box != 0 && NativeMethods.ClassName(box) == "Edit" ? box
            : box != 0 ? Descendant(box, c => NativeMethods.ClassName(c) == "Edit") : 0;
        if (edit == 0) throw new ShellException("no_file_panel");
        SendMessageW(edit, WmSetText, 0, file.Path);
        if (!file.Confirm) return;
        var ok = Descendant(dialog, c => GetDlgCtrlID(c) == IdOk && NativeMethods.ClassName(c) == "Button");
        // Posted, since the dialog closing can outlast a sent message.
        if (ok == 0 || !NativeMethods.PostMessageW(ok, BmClick, 0, 0)) throw new ShellException("action_failed");
    }

    private static nint Descendant(nint parent, Func<nint, bool> match)
    {
        nint found = 0;
        EnumChildProc visit = (child, _) =>
        {
            if (!match(child)) return true;
            found = child;
            return false;
        };
        EnumChildWindows(parent, visit, 0);
        GC.KeepAlive(visit);
        return found;
    }

    // --- UI Automation

    /// <summary>Runs <paramref name="use"/> with the automation object and its control view walker.</summary>
    private static unsafe void Automation(Action<nint, nint> use)
    {
        var hr = NativeMethods.CoInitializeEx(0, CoinitMultithreaded);
        nint automation = WindowReader.Automation(), walker = 0;
        try
        {
            if (automation == 0 || Failed(Call(automation, 14, (nint)(&walker))) || walker == 0)
                throw new ShellException("unavailable");
            use(automation, walker);
        }
        finally
        {
            Release(walker);
            Release(automation);
            if (hr >= 0) NativeMethods.CoUninitialize();
        }
    }

    private static CuNode Node(nint element, int[] path)
    {
        var type = Int(element, 21);
        var password = Int(element, 35) != 0;
        string value = "";
        bool hasValue = false, settable = false;
        var pattern = WindowReader.Pattern(element, ValueId, ValueIid);
        if (pattern != 0)
        {
            hasValue = true;
            if (!password) value = WindowReader.BstrProperty(pattern, 4);
            settable = Int(pattern, 5) == 0;   // Not read-only.
            Release(pattern);
        }
        var (invoke, toggle, expand, selected) = States(element);
        var actions = Actions(invoke, toggle, expand, selected);
        return new CuNode
        {
            Path = path,
            Depth = path.Length,
            Role = ComputerUse.Role(type, password),
            Name = ComputerUse.CleanText(WindowReader.BstrProperty(element, 23)),
            Description = ComputerUse.CleanText(WindowReader.BstrProperty(element, 31)),
            Value = ComputerUse.CleanText(value),
            Frame = Bounds(element),
            Actions = actions.Count > 0 ? actions.Take(ComputerUse.TreeMaxActs).ToList() : null,
            Enabled = Int(element, 28) != 0,
            Focused = Int(element, 26) != 0,
            Editable = type is EditType or DocumentType && (hasValue ? settable : Int(element, 27) != 0),
            Settable = settable,
            Selectable = selected is not null,
            // Toggle state 2 is indeterminate; expand state 3 is a leaf with nothing to open.
            Checked = toggle is 0 or 1 ? toggle == 1 : null,
            Selected = selected is { } s ? s != 0 : null,
            Expanded = expand is 0 or 1 or 2 ? expand != 0 : null,
            Secret = password,
        };
    }

    /// <summary>Whether it invokes, and the toggle, expand-collapse and selected states of the patterns it has.</summary>
    private static (bool Invoke, int? Toggle, int? Expand, int? Selected) States(nint element)
    {
        var invoke = WindowReader.Pattern(element, InvokeId, InvokeIid);
        Release(invoke);
        return (invoke != 0, State(element, ToggleId, ToggleIid, 4), State(element, ExpandCollapseId, ExpandCollapseIid, 5),
            State(element, SelectionItemId, SelectionItemIid, 6));
    }

    private static List<string> Actions(nint element)
    {
        var (invoke, toggle, expand, selected) = States(element);
        return Actions(invoke, toggle, expand, selected);
    }

    private static List<string> Actions(bool invoke, int? toggle, int? expand, int? selected)
    {
        var names = new List<string>();
        if (invoke) names.Add("press");
        if (toggle is not null) names.Add("toggle");
        if (expand is 0 or 2) names.Add("expand");
        if (expand is 1 or 2) names.Add("collapse");
        if (selected is not null) names.Add("select");
        return names;
    }

    private static int? State(nint element, int id, Guid iid, int slot)
    {
        var pattern = WindowReader.Pattern(element, id, iid);
        if (pattern == 0) return null;
        try { return Int(pattern, slot); }
        finally { Release(pattern); }
    }

    private static unsafe int Int(nint obj, int slot)
    {
        int value = 0;
        Call(obj, slot, (nint)(&value));
        return value;
    }

    private static unsafe WmRect? Bounds(nint element)
    {
        NativeMethods.Rect r = default;
        if (Failed(Call(element, 43, (nint)(&r))) || r.Right <= r.Left || r.Bottom <= r.Top) return null;
        return new WmRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    // --- input

    /// <summary>
    /// Plays the events in order. A key is pressed and released with its modifiers held around
    /// it; a button press holds its modifiers until its release; whatever is still held at the end
    /// is let go. Buttons follow X11: 1 left, 2 middle, 3 right, 4 to 7 one wheel notch up, down,
    /// left, right, 8 and 9 back and forward. A wheel's positive y scrolls down, positive x right.
    /// </summary>
    private static void Send(IReadOnlyList<CuEvent> events, nint extra)
    {
        var hold = new CuHold();
        try
        {
            foreach (var e in events)
                switch (e.Kind)
                {
                    case "move":
                        SetCursorPos((int)Math.Round(e.X), (int)Math.Round(e.Y));
                        break;
                    case "button":
                        if (e.Down) SendKeys(hold.Press(e.Mods).Select(vk => Key(vk, false, extra)));
                        Button(e.Button, e.Down, extra);
                        if (!e.Down) SendKeys(hold.Release(e.Mods).Select(vk => Key(vk, true, extra)));
                        break;
                    case "key":
                        var key = CuKeys.Find(e.Key)!.Value;
                        var keys = hold.Press(e.Mods).Select(vk => Key(vk, false, extra)).ToList();
                        keys.Add(Key(key.Vk, false, extra, key.Extended));
                        keys.Add(Key(key.Vk, true, extra, key.Extended));
                        keys.AddRange(hold.Release(e.Mods).Select(vk => Key(vk, true, extra)));
                        SendKeys(keys);
                        break;
                    case "text":
                        SendKeys(TextKeys(e.Key, extra));
                        break;
                    case "wheel":
                        if (Math.Round(e.Y) != 0) Mouse(MouseWheel, -(int)Math.Round(e.Y), extra);
                        if (Math.Round(e.X) != 0) Mouse(MouseHWheel, (int)Math.Round(e.X), extra);
                        break;
                    case "wait":
                        Thread.Sleep(e.Ms);
                        break;
                }
        }
        finally { SendKeys(hold.Rest().Select(vk => Key(vk, true, extra))); }
    }

    private static void Button(int button, bool down, nint extra)
    {
        switch (button)
        {
            case 1: Mouse(down ? MouseLeftDown : MouseLeftUp, 0, extra); break;
            case 2: Mouse(down ? MouseMiddleDown : MouseMiddleUp, 0, extra); break;
            case 3: Mouse(down ? MouseRightDown : MouseRightUp, 0, extra); break;
            // A wheel button turns one notch as it goes down.
            case 4 or 5 when down: Mouse(MouseWheel, button == 4 ? WheelDelta : -WheelDelta, extra); break;
            case 6 or 7 when down: Mouse(MouseHWheel, button == 7 ? WheelDelta : -WheelDelta, extra); break;
            case 8 or 9: Mouse(down ? MouseXDown : MouseXUp, button - 7, extra); break;
        }
    }

    /// <summary>Each character as a Unicode keystroke; line breaks and tabs as their keys.</summary>
    private static List<NativeMethods.KeyInput> TextKeys(string text, nint extra)
    {
        var keys = new List<NativeMethods.KeyInput>();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') continue;
            if (c is '\r' or '\n' or '\t')
            {
                var vk = c == '\t' ? VkTab : VkReturn;
                keys.Add(Key(vk, false, extra));
                keys.Add(Key(vk, true, extra));
                continue;
            }
            keys.Add(new() { Type = NativeMethods.InputKeyboard, Scan = c, Flags = KeyeventfUnicode, Extra = extra });
            keys.Add(new() { Type = NativeMethods.InputKeyboard, Scan = c, Flags = KeyeventfUnicode | NativeMethods.KeyeventfKeyUp, Extra = extra });
        }
        return keys;
    }

    private static NativeMethods.KeyInput Key(ushort vk, bool up, nint extra, bool extended = false) => new()
    {
        Type = NativeMethods.InputKeyboard,
        Vk = vk,
        // The Windows keys are extended keys.
        Flags = (up ? NativeMethods.KeyeventfKeyUp : 0) | (extended || vk is 0x5B or 0x5C ? KeyeventfExtendedKey : 0),
        Extra = extra,
    };

    private static void SendKeys(IEnumerable<NativeMethods.KeyInput> keys)
    {
        var all = keys.ToArray();
        if (all.Length > 0) NativeMethods.SendInput((uint)all.Length, all, Marshal.SizeOf<NativeMethods.KeyInput>());
    }

    private static void Mouse(uint flags, int data, nint extra)
    {
        var input = new[] { new MouseInput { Type = InputMouse, Data = data, Flags = flags, Extra = extra } };
        SendMouse(1, input, Marshal.SizeOf<MouseInput>());
    }

    /// <summary>
    /// The first app the events would reach that sits above this process' integrity: the one
    /// under each move, and the front one for keys and text.
    /// </summary>
    private static CuBlocked? Blocked(IReadOnlyList<CuEvent> events)
    {
        var targets = events.Where(e => e.Kind == "move").Select(e => Uipi.Under((int)Math.Round(e.X), (int)Math.Round(e.Y))).ToList();
        if (events.Any(e => e.Kind is "key" or "text")) targets.Add(Uipi.Window(NativeMethods.GetForegroundWindow()));
        foreach (var (pid, level, id) in targets)
            if (level > Uipi.Own)
                return new CuBlocked(Paste.AppOf((uint)pid)?.Name ?? System.IO.Path.GetFileNameWithoutExtension(id),
                    "Run Talvelor as administrator to control this app.");
        return null;
    }

    // --- windows

    /// <summary>
    /// Hides the visible windows of the listed processes while <paramref name="run"/> goes, then
    /// shows them again as they were.
    /// </summary>
    private static T Hiding<T>(IReadOnlyCollection<int> hide, Func<T> run)
    {
        if (hide.Count == 0) return run();
        var hidden = new List<nint>();
        for (var hwnd = NativeMethods.GetTopWindow(0); hwnd != 0; hwnd = NativeMethods.GetWindow(hwnd, NativeMethods.GW_HWNDNEXT))
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            if (hide.Contains((int)pid) && NativeMethods.IsWindowVisible(hwnd)) hidden.Add(hwnd);
        }
        foreach (var hwnd in hidden) NativeMethods.ShowWindow(hwnd, NativeMethods.SW_HIDE);
        try { return run(); }
        finally
        {
            foreach (var hwnd in hidden) NativeMethods.ShowWindow(hwnd, SwShowNa);
        }
    }

    /// <summary>The window's visible frame, without the invisible resize borders.</summary>
    private static WmRect Frame(nint hwnd)
    {
        if (DwmGetWindowAttribute(hwnd, DwmwaExtendedFrameBounds, out var r, Marshal.SizeOf<NativeMethods.Rect>()) != 0)
            NativeMethods.GetWindowRect(hwnd, out r);
        return new WmRect(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
    }

    /// <summary>INPUT holding a MOUSEINPUT, laid out as on 64-bit Windows.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct MouseInput
    {
        [FieldOffset(0)] public uint Type;
        [FieldOffset(8)] public int X;
        [FieldOffset(12)] public int Y;
        [FieldOffset(16)] public int Data;
        [FieldOffset(20)] public uint Flags;
        [FieldOffset(24)] public uint Time;
        [FieldOffset(32)] public nint Extra;
    }

    private delegate bool EnumChildProc(nint hwnd, nint param);

    [DllImport("user32.dll", EntryPoint = "SendInput")]
    private static extern uint SendMouse(uint count, MouseInput[] inputs, int size);
    [DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumChildProc proc, nint param);
    [DllImport("user32.dll")]
    private static extern int GetDlgCtrlID(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageW(nint hwnd, uint msg, nint wParam, string lParam);
    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out NativeMethods.Rect value, int size);
}
