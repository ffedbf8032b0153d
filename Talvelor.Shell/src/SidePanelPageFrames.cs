/*
 * Runs script in, and screenshots, a named frame inside shell windows' WebView2 pages through the
 * Chrome DevTools protocol. SidePanelPageHost tries each window's SidePanelPageFrames: Find
 * resolves the name to a frame id and optional target session, then Run or Call talks to that
 * frame. SidePanelPageFrames tracks out-of-process frame sessions from attach and detach events.
 * It races every protocol call against that session's detach or Close, so calls to a vanished
 * target fail instead of hanging.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Core.Windows;
using Microsoft.Web.WebView2.Core;

namespace Talvelor.Shell;

internal sealed class SidePanelPageHost : ISidePanelPageHost
{
    private readonly Func<IEnumerable<ShellWindow>> windows;

    public SidePanelPageHost(Func<IEnumerable<ShellWindow>> windows)
    { this.windows = windows; }

    /// <summary>
    /// Returns the first window's result whose frames resolve the name; null means no window had
    /// the frame or its isolated world couldn't be created.
    /// </summary>
    public async Task<string?> Run(string name, string expression)
    {
        // ToList reads the window sequence once, before any await.
        foreach (var w in windows().ToList())
        {
            var frames = w.PageFrames(name);
            if (frames is null || await frames.Find(name) is not { } at) continue;
            return await frames.Run(at, expression);
        }
        return null;
    }

    public async Task<Dictionary<string, object?>?> Snapshot(string name, CssRect rect)
    {
        foreach (var w in windows().ToList())
        {
            var frames = w.PageFrames(name);
            if (frames is null || await frames.Find(name) is null) continue;
            // A hidden window fails at once, before any DevTools call is made.
            if (!w.OnScreen) return SidePanelPagePolicy.Failure("window_hidden");
            try
            {
                var m = SidePanelPagePolicy.Metrics(await frames.Call(null, "Page.getLayoutMetrics", new { }));
                // A null area from the layout width and height is reported as frame_hidden.
                if (SidePanelPagePolicy.SnapshotArea(rect, m.Width, m.Height) is not { } area)
                    return SidePanelPagePolicy.Failure("frame_hidden");
                var shot = SidePanelPagePolicy.Screenshot(area, m);
                return SidePanelPagePolicy.Snapshot(await frames.Call(null, "Page.captureScreenshot", shot))
                    ?? SidePanelPagePolicy.Failure("snapshot_failed", "the snapshot couldn't be read");
            }
            catch (Exception ex) when (SidePanelPageFrames.Gone(ex))
            { return SidePanelPagePolicy.Failure("snapshot_failed", "WebView2 couldn't take the snapshot"); }
        }
        // Null only when no window's page contains the named frame.
        return null;
    }
}

internal sealed class SidePanelPageFrames
{
    private readonly CoreWebView2 webView;
    /// <summary>
    /// Session ids of frame targets attached directly to the root; detaching holds one waiter per
    /// session that a Call is currently racing against.
    /// </summary>
    private readonly HashSet<string> sessions = new();
    private readonly Dictionary<string, TaskCompletionSource> detaching = new();
    /// <summary>
    /// Continuations run asynchronously, so Close never runs awaiting callers inline.
    /// </summary>
    private readonly TaskCompletionSource closed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool listening;
    private Task? attached;

    public SidePanelPageFrames(CoreWebView2 wv)
    { webView = wv; }

    public void Close() => closed.TrySetResult();

    public static bool Gone(Exception x)
        => x is ArgumentException or COMException or InvalidOperationException;

    public Task Attach()
    {
        // Handlers are registered once, however often Attach is retried.
        if (!listening)
        {
            listening = true;
            // Only events with an empty SessionId count, so sessions holds only targets attached
            // to the root.
            webView.GetDevToolsProtocolEventReceiver("Target.attachedToTarget").DevToolsProtocolEventReceived += (_, e) =>
            { if (e.SessionId == "" && SidePanelPagePolicy.IsFrameTarget(e.ParameterObjectAsJson, out var s)) sessions.Add(s); };
            webView.GetDevToolsProtocolEventReceiver("Target.detachedFromTarget").DevToolsProtocolEventReceived += (_, e) =>
            {
                var s = SidePanelPagePolicy.DetachedSession(e.ParameterObjectAsJson);
                sessions.Remove(s);
                // Completing the waiter makes any pending Call on this session fail.
                if (detaching.Remove(s, out var w)) w.TrySetResult();
            };
        }
        // setAutoAttach is sent once and its task cached; Find clears it on failure so a later
        // call retries.
        return attached ??= Call(null, "Target.setAutoAttach", new { autoAttach = true, waitForDebuggerOnStart = false, flatten = true });
    }

    public async Task<(string name, string? session)?> Find(string name)
    {
        try
        {
            var tree = await Call(null, "Page.getFrameTree", new { });
            // A child frame in the main tree needs no session, so commands go to the root target.
            if (SidePanelPagePolicy.ChildFrame(tree, name) is { } child) return (child, null);
            // Auto-attach only starts before sessions are searched, so a frame in a new target may
            // show up only on a later Find.
            try { await Attach(); }
            catch (Exception e) when (Gone(e)) { attached = null; return null; }
            if (SidePanelPagePolicy.MainFrame(tree) is not { } main) return null;
            // Copied because event handlers may change sessions during the awaits.
            foreach (var session in sessions.ToList())
            {
                string target;
                try { target = await Call(session, "Page.getFrameTree", new { }); }
                catch (Exception e) when (Gone(e)) { continue; }
                if (SidePanelPagePolicy.TargetFrame(target, name, main) is { } frame)
                    return (frame, session);
            }
        }
        catch (Exception e) when (Gone(e)) { }
        return null;
    }

    public async Task<string?> Run((string name, string? session) at, string expression)
    {
        string world;
        try { world = await Call(at.session, "Page.createIsolatedWorld", new { frameId = at.name, worldName = "talvelor-side-panel" }); }
        catch (Exception e) when (Gone(e)) { return null; }
        // A failure here, after the world exists, becomes SidePanelPageChanged rather than a null
        // result.
        try
        {
            // returnByValue returns the result as JSON, and awaitPromise waits for a returned
            // promise to settle.
            return await Call(at.session, "Runtime.evaluate", new
            {
                expression,
                contextId = SidePanelPagePolicy.WorldContext(world),
                returnByValue = true,
                awaitPromise = true,
            });
        }
        catch (Exception e) when (Gone(e)) { throw new SidePanelPageChanged(); }
    }

    public async Task<string> Call(string? session, string method, object parameters)
    {
        var json = JsonSerializer.Serialize(parameters);
        async Task<string> Send() => session is null
            ? await webView.CallDevToolsProtocolMethodAsync(method, json)
            : await webView.CallDevToolsProtocolMethodForSessionAsync(session, method, json);
        var call = Send();
        if (await Task.WhenAny(call, Ends(session)) != call)
        {
            // Observes the abandoned call's fault so it never goes unobserved.
            _ = call.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            // InvalidOperationException lets callers' Gone filters treat this as a lost target.
            throw new InvalidOperationException("the DevTools target went away");
        }
        return await call;
    }

    private Task Ends(string? session)
    {
        if (session is null) return closed.Task;
        // A session not in sessions has already detached, so the race ends at once.
        if (!sessions.Contains(session)) return Task.CompletedTask;
        // Calls on the same session share one waiter.
        if (!detaching.TryGetValue(session, out var w)) detaching[session] = w = new(TaskCreationOptions.RunContinuationsAsynchronously);
        return Task.WhenAny(w.Task, closed.Task);
    }
}
