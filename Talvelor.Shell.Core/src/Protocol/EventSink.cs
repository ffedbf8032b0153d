using System;
using System.Collections.Generic;
using System.IO;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell.Core.Protocol;

/// <summary>Marks an <see cref="EventSink"/> method as a shell → host event.</summary>
[System.AttributeUsage(System.AttributeTargets.Method)]
public sealed class ShellEventAttribute : System.Attribute
{
    /// <param name="name">The event's wire `ev` name.</param>
    public ShellEventAttribute(string name)
    {
        Name = name;
    }

    /// <summary>The event's wire `ev` name.</summary>
    public string Name { get; }
}

/// <summary>
/// The shell → host event surface. Every notification the shell sends is a typed method here, so
/// a rename breaks the build rather than silently going dark — and so the set of events the host
/// can be sent is one file's worth of code. The native window code takes the sink as a parameter,
/// not as global state, which is what makes it testable.
/// </summary>
public sealed class EventSink
{
    private readonly EventWriter writer;
    private TagLog log;

    /// <summary>True once the host is gone or a quit was requested: a failed event write then is
    /// shutdown, not a fault worth a warning.</summary>
    private readonly Func<bool> quitting;

    /// <param name="writer">The event stream to write into.</param>
    /// <param name="log">Where a lost event write is reported.</param>
    /// <param name="quitting">True once the host is gone or a quit was requested, so a failed
    /// event write reads as shutdown rather than a fault worth a warning.</param>
    public EventSink(EventWriter writer, TagLog log, Func<bool> quitting)
    {
        // The sink keeps no state beyond these three, so any thread that can reach it may raise
        // events. The writer's gate keeps each line whole.
        this.writer = writer;
        this.log = log;
        this.quitting = quitting;
    }

    /// <summary>The opening handshake: the LAN master key, a bind error, and the op set this
    /// shell actually supports (so a newer host can degrade instead of sending what is unknown).
    /// Null masterKey and error are omitted from the line.</summary>
    [ShellEvent("ready")]
    public void Ready(string masterKey, string error, IReadOnlyList<string> features)
    {
        // features is always on the line, even when empty; only masterKey and error depend on
        // their arguments.
        var fields = new Dictionary<string, object> { ["features"] = features };
        if (masterKey != null) fields["masterKey"] = masterKey;
        if (error != null) fields["error"] = error;
        Emit("ready", fields);
    }

    /// <summary>The shell asked the host to open an talvelor:// link.</summary>
    [ShellEvent("link")]
    public void Link(string url)
    {
        Emit("link", new Dictionary<string, object> { ["url"] = url });
    }

    /// <summary>A message from a page preload script to its host renderer.</summary>
    [ShellEvent("page.message")]
    public void PageMessage(string window, string message)
    {
        Emit("page.message", new Dictionary<string, object> { ["window"] = window, ["message"] = message });
    }

    /// <summary>The page ended up somewhere it should not be, so the host reloads it rather than
    /// leaving the user stranded.</summary>
    [ShellEvent("page.reset")]
    public void PageReset(string window, string reason)
    {
        Emit("page.reset", new Dictionary<string, object> { ["window"] = window, ["reason"] = reason });
    }

    /// <summary>A window's page finished loading (ok) or could not reach (!ok).</summary>
    [ShellEvent("page.loaded")]
    public void PageLoaded(string window, bool ok, string url)
    {
        // ok and url are both always sent, so a failed load still reports the address it was for.
        Emit("page.loaded", new Dictionary<string, object> { ["window"] = window, ["ok"] = ok, ["url"] = url });
    }

    /// <summary>The user closed a window — the window object is gone and the host must drop its
    /// record of it.</summary>
    [ShellEvent("window.closed")]
    public void WindowClosed(string window)
    {
        Emit("window.closed", new Dictionary<string, object> { ["window"] = window });
    }

    /// <summary>A registered global shortcut fired.</summary>
    [ShellEvent("hotkey")]
    public void Hotkey(string key)
    {
        Emit("hotkey", new Dictionary<string, object> { ["key"] = key });
    }

    /// <summary>A key registered with release=true came back up - the hold of a press-and-hold
    /// gesture ended.</summary>
    [ShellEvent("hotkey.up")]
    public void HotkeyUp(string key)
    {
        Emit("hotkey.up", new Dictionary<string, object> { ["key"] = key });
    }

    /// <summary>`accelerator` could not be registered (in use, or Windows rejects the combo); the
    /// host releases its pending slot and surfaces the failure.</summary>
    [ShellEvent("hotkey.failed")]
    public void HotkeyFailed(string key, string accelerator)
    {
        Emit("hotkey.failed", new Dictionary<string, object> { ["key"] = key, ["accelerator"] = accelerator });
    }

    /// <summary>A tray menu item was clicked.</summary>
    [ShellEvent("tray")]
    public void Tray(string id)
    {
        Emit("tray", new Dictionary<string, object> { ["id"] = id });
    }

    /// <summary>The app was activated; `shown`, when given, lists the windows that came up with it.</summary>
    [ShellEvent("activate")]
    public void Activate(IReadOnlyList<string> shown = null)
    {
        // A null list sends a bare event with no payload. An empty list still sends "shown": [].
        Emit("activate", shown != null
            ? new Dictionary<string, object> { ["shown"] = shown }
            : null);
    }

    /// <summary>The system theme changed.</summary>
    [ShellEvent("theme")]
    public void Theme(string theme)
    {
        Emit("theme", new Dictionary<string, object> { ["theme"] = theme });
    }

    /// <summary>True once the shell has asked the host to quit.</summary>
    public bool QuitRequested { get; private set; }

    /// <summary>The shell is quitting.</summary>
    [ShellEvent("quit")]
    public void Quit()
    {
        QuitRequested = true;
        Emit("quit", null);
    }

    /// <summary>A recording in `slot` ended, from `source`.</summary>
    [ShellEvent("record.ended")]
    public void RecordEnded(string slot, string source)
    {
        Emit("record.ended", new Dictionary<string, object> { ["slot"] = slot, ["source"] = source });
    }

    /// <summary>A gesture that may raise the PopBar; `own` is set only when true.</summary>
    [ShellEvent("popbar.gesture")]
    public void PopBarGesture(PopBarGesture g)
    {
        // Coordinates and text are always sent; only own depends on the gesture.
        var fields = new Dictionary<string, object>
        {
            ["kind"] = g.Kind, ["x"] = g.X, ["y"] = g.Y,
            ["startX"] = g.StartX, ["startY"] = g.StartY, ["text"] = g.Text
        };
        // A false Own is left off rather than sent as false, so the host has to read a missing key
        // as false.
        if (g.Own) fields["own"] = true;
        Emit("popbar.gesture", fields);
    }

    /// <summary>The PopBar was dismissed, for `reason`.</summary>
    [ShellEvent("popbar.dismiss")]
    public void PopBarDismiss(string reason)
    {
        Emit("popbar.dismiss", new Dictionary<string, object> { ["reason"] = reason });
    }

    /// <summary>A snippet keyword was typed.</summary>
    [ShellEvent("snippets.keyword")]
    public void SnippetKeyword(SnippetKeywordMatch m)
    {
        Emit("snippets.keyword", new Dictionary<string, object> { ["keyword"] = m.Keyword, ["serial"] = m.Serial });
    }

    /// <summary>The host should resend the snippet set.</summary>
    [ShellEvent("snippets.refresh")]
    public void SnippetRefresh()
    {
        Emit("snippets.refresh", null);
    }

    /// <summary>The user clicked outside the island.</summary>
    [ShellEvent("island.clickOutside")]
    public void IslandClickOutside(string window)
    {
        Emit("island.clickOutside", new Dictionary<string, object> { ["window"] = window });
    }

    /// <summary>Escape was pressed on the island.</summary>
    [ShellEvent("island.escapePressed")]
    public void IslandEscapePressed(string window)
    {
        Emit("island.escapePressed", new Dictionary<string, object> { ["window"] = window });
    }

    /// <summary>The pointer moved to `display`.</summary>
    [ShellEvent("island.pointerMonitor")]
    public void IslandPointerMonitor(string window, string display)
    {
        Emit("island.pointerMonitor", new Dictionary<string, object> { ["window"] = window, ["display"] = display });
    }

    /// <summary>The display set changed.</summary>
    [ShellEvent("displays.changed")]
    public void DisplaysChanged()
    {
        Emit("displays.changed", null);
    }

    /// <summary>The island became covered or uncovered.</summary>
    [ShellEvent("island.covered")]
    public void IslandCovered(string window, bool on)
    {
        Emit("island.covered", new Dictionary<string, object> { ["window"] = window, ["on"] = on });
    }

    /// <summary>The microphone changed.</summary>
    [ShellEvent("island.microphoneChanged")]
    public void IslandMicrophoneChanged()
    {
        Emit("island.microphoneChanged", null);
    }

    /// <summary>The pointer hovers the avatar; `moved` tells whether it moved.</summary>
    [ShellEvent("avatar.hover")]
    public void AvatarHover(string window, bool moved)
    {
        Emit("avatar.hover", new Dictionary<string, object> { ["window"] = window, ["moved"] = moved });
    }

    /// <summary>The cursor position for the avatar, or only `away` when the cursor left.</summary>
    [ShellEvent("avatar.cursor")]
    public void AvatarCursor(string window, double x, double y, bool away)
    {
        // When away is set, x and y are dropped entirely, so the host must check away before
        // reading coordinates.
        Emit("avatar.cursor", !away
            ? new Dictionary<string, object> { ["window"] = window, ["x"] = x, ["y"] = y }
            : new Dictionary<string, object> { ["window"] = window, ["away"] = true });
    }

    /// <summary>A chunk of music audio at `rate`.</summary>
    [ShellEvent("avatar.musicAudio")]
    public void AvatarMusicAudio(string data, int rate)
    {
        Emit("avatar.musicAudio", new Dictionary<string, object> { ["data"] = data, ["rate"] = rate });
    }

    /// <summary>The music player's state.</summary>
    [ShellEvent("avatar.musicPlayer")]
    public void AvatarMusicPlayer(string state)
    {
        Emit("avatar.musicPlayer", new Dictionary<string, object> { ["state"] = state });
    }

    /// <summary>A configured OS notification was activated (`action` defaults to "default", which
    /// is left off the line).</summary>
    [ShellEvent("notify.click")]
    public void NotifyClick(string tag, string action = "default")
    {
        // Only the exact string "default" is left off; the host has to treat a missing action as
        // "default".
        Emit("notify.click", action == "default"
            ? new Dictionary<string, object> { ["tag"] = tag }
            : new Dictionary<string, object> { ["tag"] = tag, ["action"] = action });
    }

    /// <summary>The launcher's input changed. `contexts` is sent only when non-empty.</summary>
    [ShellEvent("smartbar.query")]
    public void SmartBarQuery(string window, string text, long serial,
        string mode = "", string keyword = "", string command = "", IReadOnlyList<string> contexts = null)
    {
        var fields = new Dictionary<string, object> { ["window"] = window, ["text"] = text, ["serial"] = serial };
        // keyword travels only alongside a non-empty mode, and then even when it is empty. Without
        // a mode it is dropped whatever it holds.
        if (mode != "")
        {
            fields["mode"] = mode;
            fields["keyword"] = keyword;
        }
        // An empty command is omitted, as are null and empty context lists.
        if (command != "") fields["command"] = command;
        if (contexts != null && contexts.Count > 0) fields["contexts"] = contexts;
        Emit("smartbar.query", fields);
    }

    /// <summary>The launcher's input is a sum to calculate.</summary>
    [ShellEvent("smartbar.calculate")]
    public void SmartBarCalculate(string window, string text, long serial)
    {
        Emit("smartbar.calculate", new Dictionary<string, object> { ["window"] = window, ["text"] = text, ["serial"] = serial });
    }

    /// <summary>The card the user picked, with the input as it stood then (`how`: enter | click).
    /// `mode`, when present, is the prefix whose presentation is currently active.</summary>
    [ShellEvent("smartbar.choose")]
    public void SmartBarChoose(string window, string id, string text, string how, string mode = "", int start = -1,
        IReadOnlyList<string> contexts = null)
    {
        var fields = new Dictionary<string, object>
            { ["window"] = window, ["id"] = id, ["text"] = text, ["how"] = how };
        // start goes out only with a mode, so its -1 default never reaches the host on its own.
        if (mode != "")
        {
            fields["mode"] = mode;
            fields["start"] = start;
        }
        if (contexts != null && contexts.Count > 0) fields["contexts"] = contexts;
        Emit("smartbar.choose", fields);
    }

    /// <summary>The input was sent as a prompt turn. The extension builds the request; the pad
    /// only hands it over.</summary>
    [ShellEvent("smartbar.send")]
    public void SmartBarSend(string window, string text, string command, bool steer,
        IReadOnlyList<string> contexts = null, string via = null)
    {
        var fields = new Dictionary<string, object> { ["window"] = window, ["text"] = text };
        // Unlike smartbar.query, command is omitted only when null; an empty string is sent as "".
        if (command != null) fields["command"] = command;
        // steer appears only when true; the host reads its absence as false.
        if (steer) fields["steer"] = true;
        if (contexts != null && contexts.Count > 0) fields["contexts"] = contexts;
        if (via != null) fields["via"] = via;
        Emit("smartbar.send", fields);
    }

    /// <summary>The selection in the foreground app. Empty clears it.</summary>
    [ShellEvent("smartbar.selection")]
    public void SmartBarSelection(string window, string text)
    {
        // An empty text is still sent, because "" is what clears the selection.
        Emit("smartbar.selection", new Dictionary<string, object> { ["window"] = window, ["text"] = text });
    }

    /// <summary>The foreground browser's current page — "" when there is none now. `title` is
    /// the raw window title; the host parses it.</summary>
    [ShellEvent("smartbar.tab")]
    public void SmartBarTab(string window, string address, string title)
    {
        // address and title are always present and are "" when there is no page; the title goes up
        // unparsed.
        Emit("smartbar.tab", new Dictionary<string, object> { ["window"] = window, ["address"] = address, ["title"] = title });
    }

    /// <summary>The attach dialog's picked paths, to be added as file chips.</summary>
    [ShellEvent("smartbar.files")]
    public void SmartBarFiles(string window, IReadOnlyList<string> paths)
    {
        Emit("smartbar.files", new Dictionary<string, object> { ["window"] = window, ["paths"] = paths });
    }

    /// <summary>Files, a URI list or text were dropped on this pad — WebView2 does not hand web
    /// drops to the page, so they cross the bridge here.</summary>
    [ShellEvent("smartbar.drop")]
    public void SmartBarDrop(string window, IReadOnlyList<IslandDroppedFile> files, string uriList, string text)
    {
        // Files are shaped by IslandAction.Files before they are serialised, the same shaping the
        // paste event uses.
        Emit("smartbar.drop",
            new Dictionary<string, object> { ["window"] = window, ["files"] = IslandAction.Files(files), ["uriList"] = uriList, ["text"] = text });
    }

    /// <summary>Pasted files become attachment chips.</summary>
    [ShellEvent("smartbar.paste")]
    public void SmartBarPaste(string window, IReadOnlyList<IslandDroppedFile> files)
    {
        Emit("smartbar.paste", new Dictionary<string, object> { ["window"] = window, ["files"] = IslandAction.Files(files) });
    }

    /// <summary>The compact pad's preview panel. `context` is the JSON, "" when there is none now.</summary>
    [ShellEvent("smartbar.preview")]
    public void SmartBarPreview(string window, string context)
    {
        // context is a string, so it reaches the host as an escaped JSON string inside the line,
        // not as a nested object.
        Emit("smartbar.preview", new Dictionary<string, object> { ["window"] = window, ["context"] = context });
    }

    /// <summary>The reserved media width changed (or left 0 when none).</summary>
    [ShellEvent("smartbar.sidePanelInset")]
    public void SmartBarSidePanelInset(string window, double inset)
    {
        // inset is a double, so fractional widths reach the host unrounded.
        Emit("smartbar.sidePanelInset", new Dictionary<string, object> { ["window"] = window, ["inset"] = inset });
    }

    /// <summary>A media overlay control was submitted; `text` is the input and `values` carries
    /// any form values.</summary>
    [ShellEvent("smartbar.options")]
    public void SmartBarOptions(string window, string action, string text, IReadOnlyDictionary<string, object> values)
    {
        // values is nested under its own key rather than merged into the line, so a form field can
        // never clash with window, action or text.
        Emit("smartbar.options", new Dictionary<string, object> { ["window"] = window, ["action"] = action,
            ["text"] = text, ["values"] = values });
    }

    /// <summary>A per-row action on a command's object list, dispatched directly — the list is
    /// transient display state the extension need not echo back.</summary>
    [ShellEvent("smartbar.rowAction")]
    public void SmartBarRowAction(string window, string row, string action, string text)
    {
        // The row travels under the wire key "id", not "row".
        Emit("smartbar.rowAction", new Dictionary<string, object>
            { ["window"] = window, ["id"] = row, ["action"] = action, ["text"] = text });
    }

    /// <summary>The pad asks for the result with `id`.</summary>
    [ShellEvent("smartbar.result")]
    public void SmartBarResult(string window, string id)
    {
        Emit("smartbar.result", new Dictionary<string, object> { ["window"] = window, ["id"] = id });
    }

    /// <summary>A text block's "Ask" action: the host runs the ordinary "ask about this text"
    /// flow.</summary>
    [ShellEvent("smartbar.sideQuestion")]
    public void SmartBarSideQuestion(string window, string text)
    {
        Emit("smartbar.sideQuestion", new Dictionary<string, object> { ["window"] = window, ["text"] = text });
    }

    /// <summary>A mini app posted over the inline JS bridge — forwarded up with the window added
    /// to its fields.</summary>
    [ShellEvent("smartbar.miniApp")]
    public void SmartBarMiniApp(string window, Dictionary<string, object> fields)
    {
        // This writes into the caller's dictionary and replaces any "window" key the mini app
        // posted with the real window. An "ev" key in it is overwritten by the writer.
        fields["window"] = window;
        Emit("smartbar.miniApp", fields);
    }

    /// <summary>The pad was moved — the host persists its position per monitor. Sizes are
    /// included when known.</summary>
    [ShellEvent("smartbar.moved")]
    public void SmartBarMoved(string window, string monitor, SmartBarPosition at)
    {
        var fields = new Dictionary<string, object>
            { ["window"] = window, ["monitor"] = monitor, ["x"] = at.X, ["y"] = at.Y };
        // Each size is nested only when it is present. A missing list or chat means the size is
        // unknown, not zero.
        if (at.List is { } list) fields["list"] = new Dictionary<string, object> { ["width"] = list.Width, ["height"] = list.Height };
        if (at.Chat is { } chat) fields["chat"] = new Dictionary<string, object> { ["width"] = chat.Width, ["height"] = chat.Height };
        Emit("smartbar.moved", fields);
    }

    /// <summary>The pad asked the host for an action.</summary>
    [ShellEvent("smartbar.action")]
    public void SmartBarAction(string window, string action)
    {
        Emit("smartbar.action", new Dictionary<string, object> { ["window"] = window, ["action"] = action });
    }

    /// <summary>The pill's main action record.</summary>
    [ShellEvent("popbar.input")]
    public void PopBarInput(string window, PopBarAction input)
    {
        // Only the action record's Fields go on the line, under input.
        Emit("popbar.input",
            new Dictionary<string, object> { ["window"] = window, ["input"] = input.Fields });
    }

    /// <summary>The expanded panel's content size changed.</summary>
    [ShellEvent("popbar.size")]
    public void PopBarSize(string window, long seq, int width, int height)
    {
        Emit("popbar.size", new Dictionary<string, object> { ["window"] = window, ["seq"] = seq, ["width"] = width, ["height"] = height });
    }

    /// <summary>An inline block's action button was clicked.</summary>
    [ShellEvent("inline.action")]
    public void InlineAction(string window, string action)
    {
        Emit("inline.action", new Dictionary<string, object> { ["window"] = window, ["action"] = action });
    }

    /// <summary>The panel's focus state flips.</summary>
    [ShellEvent("popbar.focused")]
    public void PopBarFocused(string window, bool on)
    {
        Emit("popbar.focused", new Dictionary<string, object> { ["window"] = window, ["on"] = on });
    }

    /// <summary>The island host page's action record — same translation as the pill's.</summary>
    [ShellEvent("island.input")]
    public void IslandInput(string window, IslandAction input)
    {
        Emit("island.input",
            new Dictionary<string, object> { ["window"] = window, ["input"] = input.Fields });
    }

    /// <summary>The island host page gained or lost keyboard focus.</summary>
    [ShellEvent("island.focused")]
    public void IslandFocused(string window, bool on)
    {
        Emit("island.focused", new Dictionary<string, object> { ["window"] = window, ["on"] = on });
    }

    // Swallowing a failed write is right during shutdown — the host is already gone.
    // A live failure is reported through the log.
    private void Emit(string ev, Dictionary<string, object> fields)
    {
        try
        {
            // Only IO and dispose failures are caught. Any other exception from the writer, such
            // as a serialisation failure, reaches the caller of the event method.
            writer.Event(ev, fields);
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException)
        {
            // quitting is read at the moment of failure, so a write that fails once shutdown has
            // begun logs nothing.
            if (!quitting()) log.Warn("cannot write to the host", new Dictionary<string, object> { ["ev"] = ev, ["error"] = e.Message });
        }
    }
}
