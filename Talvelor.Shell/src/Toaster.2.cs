using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Native;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Talvelor.Shell;

/// <summary>
/// The shell's toast notifications, and the clicks coming back.
///
/// One Windows notification per `tag` (`Toasts.WindowsTag`): a new toast with
/// the same tag replaces the shown one and Clear removes it.
/// </summary>
internal sealed class Toaster
{
    private readonly ToastNotifier notifier;
    private readonly Core.TagLog log;

    private Toaster(ToastNotifier notifier, Core.TagLog log)
    {
        this.notifier = notifier;
        this.log = log;
    }

    /// <summary>
    /// Register the activator and the AUMID's toast-server key, retarget that
    /// key at this binary, and create a notifier for it. <c>null</c> when the
    /// notifier is refused.
    /// </summary>
    public static Toaster? Start(string exe, Action<string, string> clicked, Core.TagLog log)
    {
        // A deliberate overwrite: the key carries whichever install ran last,
        // so a stale toast's click would otherwise activate a dead install.
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(Core.App.Registration.ToastServerKey);
            var command = Core.App.Registration.ToastServerCommand(exe);
            if ((key.GetValue("") as string) != command)
            {
                key.SetValue("", command, RegistryValueKind.String);
            }
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            log.Warn("cannot register the toast activator", new() { ["error"] = e.Message });
        }

        var hr = ToastActivator.Register(Core.ShellIds.ToastActivator, arguments =>
        {
            var (tag, action) = Core.App.Toasts.Clicked(arguments);
            if (tag != "")
            {
                clicked(tag, action);
            }
        });
        if (hr < 0)
        {
            log.Warn("toast clicks won't reach Talvelor", new() { ["hr"] = hr });
        }

        try
        {
            // The key is the AppUserModelID, which is what a toast belongs to.
            return new Toaster(ToastNotificationManager.CreateToastNotifier("com.alroria.talvelor"), log);
        }
        catch (Exception e) when (e is COMException or ArgumentException or UnauthorizedAccessException)
        {
            // A missing AppId registration reports here.
            log.Warn("no toasts", new() { ["error"] = e.Message });
            return null;
        }
    }

    /// <summary>Show one. False: it did not show.</summary>
    public bool Show(string title, string body, string? tag, IReadOnlyList<Core.NotifyAction> actions)
    {
        var xml = Core.App.Toasts.Xml(title, body, tag, actions);
        if (xml is null)
        {
            return true; // composed nothing: say shown and do nothing
        }

        try
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            var toast = new ToastNotification(document);
            if (tag is { Length: > 0 })
            {
                // One toast per tag: Windows replaces the shown one, and Clear
                // removes it by Tag and Group.
                toast.Tag = Core.App.Toasts.WindowsTag(tag);
                toast.Group = "talvelor";
            }

            notifier.Show(toast);
            return true;
        }
        catch (Exception e) when (e is COMException or ArgumentException or UnauthorizedAccessException or InvalidOperationException)
        {
            log.Warn("toast not shown", new() { ["error"] = e.Message });
            return false;
        }
    }

    /// <summary>Remove the shown toast of this tag; harmless if none.</summary>
    public void Clear(string tag)
    {
        try
        {
            ToastNotificationManager.History.Remove(Core.App.Toasts.WindowsTag(tag), "talvelor", "com.alroria.talvelor");
        }
        catch (Exception e) when (e is COMException or ArgumentException or UnauthorizedAccessException)
        {
            // Nothing to clear, or no history to clear from.
        }
    }
}
