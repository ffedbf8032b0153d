using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Native;
using Microsoft.Win32;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Talvelor.Shell;

/// <summary>
/// Desktop toasts, under the app's own AppUserModelID, so Windows attributes
/// them to the app.
///
/// Clicks come back through a COM activator registered for the current user,
/// and are handed to the caller's callback.
/// </summary>
internal sealed class Toaster
{
    private readonly ToastNotifier notifier;
    private readonly TagLog log;

    private Toaster(ToastNotifier notifier, TagLog log)
    {
        this.notifier = notifier;
        this.log = log;
    }

    /// Null when the host refuses toasts: the tray balloon still works, so the
    /// runtime falls back to it rather than going mute.
    public static Toaster? Start(string exe, Action<string, string> clicked, TagLog log)
    {
        // A registry failure is only logged. Toasts are still attempted, but their clicks may not
        // start the app.
        try
        {
            // Explicit value, never the inferred one: a server exe moved leaves the old
            // value pointing nowhere and a click lands with Talvelor closed.
            using var server = Registry.CurrentUser.CreateSubKey(Registration.ToastServerKey);
            var command = Registration.ToastServerCommand(exe);
            // The value is written only when it differs, so an ordinary start leaves the key
            // untouched.
            if (server.GetValue("") as string != command)
                server.SetValue("", command, RegistryValueKind.String);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            log.Warn("cannot register the toast activator", new Dictionary<string, object?>
                { ["error"] = ex.Message });
        }

        var code = ToastActivator.Register(ShellIds.ToastActivator, arguments =>
        {
            // A click whose arguments give an empty tag is dropped, not passed on.
            var (tag, action) = Toasts.Clicked(arguments);
            if (tag != "") clicked(tag, action);
        });
        // A negative HRESULT means clicks won't be routed back. Toasts are still created and
        // shown.
        if (code < 0) log.Warn("toast clicks won't reach Talvelor", new Dictionary<string, object?>
            { ["hr"] = code });

        try
        {
            // This AppUserModelID must match the one Clear passes to History.Remove, or Clear
            // addresses nobody's toasts.
            var notifier = ToastNotificationManager.CreateToastNotifier("com.alroria.talvelor");
            return new Toaster(notifier, log);
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or UnauthorizedAccessException)
        {
            log.Warn("no toasts", new Dictionary<string, object?> { ["error"] = ex.Message });
            return null;
        }
    }

    /// False when the toast could not be shown, so the caller falls back to the
    /// tray balloon.
    public bool Show(string title, string body, string? tag, IReadOnlyList<NotifyAction> actions)
    {
        var xml = Toasts.Xml(title, body, tag, actions);
        if (xml is null) return true; // nothing to show, but not a failure
        try
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            var toast = new ToastNotification(document);
            // Tag and group are set only for a non-empty tag, and only such toasts can be replaced
            // or removed by Clear. The group must match the one in Clear.
            if (tag is { Length: > 0 })
            {
                toast.Tag = Toasts.WindowsTag(tag);
                toast.Group = "talvelor";
            }
            notifier.Show(toast);
            return true;
        }
        // A rejected payload must never raise: the tray balloon is the fallback.
        catch (Exception ex) when (ex is COMException or ArgumentException
            or UnauthorizedAccessException or InvalidOperationException)
        {
            log.Warn("toast not shown", new Dictionary<string, object?> { ["error"] = ex.Message });
            return false;
        }
    }

    /// Replacing or erasing the toast by tag dismisses it from Action Centre too.
    public void Clear(string tag)
    {
        try
        {
            // Same tag translation, group and AppUserModelID as Show, or nothing matches.
            ToastNotificationManager.History.Remove(Toasts.WindowsTag(tag),
                "talvelor", "com.alroria.talvelor");
        }
        catch (Exception ex) when (ex is COMException or ArgumentException or UnauthorizedAccessException)
        {
            // it may never have been shown, or it already went
        }
    }
}
