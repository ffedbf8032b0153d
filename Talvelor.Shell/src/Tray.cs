using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Protocol;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>
/// The notification area. Drawn in the shell's own window procedure, on the
/// thread that owns the window, so no message lands on the main thread's
/// dispatcher.
/// </summary>
internal sealed class Tray
{
    private readonly nint owner;
    private readonly nint icon;
    private readonly Func<IReadOnlyList<string>> onScreen;

    private EventSink Events { get; }
    private readonly BalloonTags balloons = new();
    public IReadOnlyList<TrayItem> Items { get; set; } = [];
    private readonly string tip; // the name bubble
    private bool added;

    public Tray(nint owner, EventSink events, TagLog log, string iconPath, string tip, Func<IReadOnlyList<string>> onScreen)
    {
        this.owner = owner;
        Events = events;
        this.onScreen = onScreen;
        this.tip = tip;
        // On failure the icon stays 0 and the fallbacks below apply.
        try { icon = IconFromPng(File.ReadAllBytes(iconPath)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            log.Warn("no tray icon", new Dictionary<string, object?> { ["path"] = iconPath });
        }

        // Fallbacks: first icon resource 1 of this module, then the stock application icon.
        if (icon == 0) icon = NativeMethods.LoadIconW(NativeMethods.Instance, 1);
        if (icon == 0) icon = NativeMethods.LoadIconW(0, 32512); // IDI_APPLICATION
        Add();
    }

    // The same window, id and callback message on every call, so each one
    // addresses the same icon.
    private NativeMethods.NotifyIconData Data(uint flags)
    {
        var data = new NativeMethods.NotifyIconData
        {
            Wnd = owner,
            Id = 1,
            Flags = flags | NativeMethods.NifMessage | NativeMethods.NifIcon,
            CallbackMessage = 0x8001, // WM_APP + 1
            Icon = icon,
            Tip = "",
            Info = "",
            InfoTitle = "",
        };
        // Shell_NotifyIcon uses Size to tell which layout of the structure it is given.
        data.Size = (uint)Marshal.SizeOf<NativeMethods.NotifyIconData>();
        if (tip != "")
        {
            data.Flags |= NativeMethods.NifTip | NativeMethods.NifShowTip;
            data.Tip = Clip(tip, 128); // the buffer, minus its terminator
        }
        return data;
    }

    /// IDs rather than GUIDs: the icon is identified by its window and id.
    public void Add()
    {
        var data = Data(0);
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimAdd, ref data);
        added = true;
    }

    public void Remove()
    {
        // Deletes only after Add has run, and only once.
        if (!added) return;
        var data = Data(0);
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimDelete, ref data);
        added = false;
    }

    // NIF_INFO shows the balloon; an InfoFlags of 0 gives it no icon of its own.
    public void Notify(string title, string body, string? tag)
    {
        var (heading, text) = TrayMenu.Balloon(title, body);
        var data = Data(NativeMethods.NifInfo);
        data.InfoTitle = Clip(heading, 64);
        data.Info = Clip(text, 256);
        data.InfoFlags = 0;
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimModify, ref data);
        // The tag and time are recorded so a later click, hide or clear can be matched to this
        // balloon.
        balloons.Shown(tag, Environment.TickCount64);
    }

    /// Lets go of a balloon the request has withdrawn. Another tag's balloon is
    /// left to close on its own.
    public void ClearNotification(string tag)
    {
        // Only the balloon last shown under this tag is withdrawn.
        if (!balloons.Shows(tag)) return;
        var data = Data(NativeMethods.NifInfo); // an empty Info is what hides one
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimModify, ref data);
        balloons.Cleared();
    }

    /// <summary>The tray's own window procedure traffic, once it has been handed off.</summary>
    public void Message(uint ev)
    {
        switch (ev)
        {
            case 0x0202: // WM_LBUTTONUP
                Events.Activate(onScreen());
                return;
            case 0x007B: // WM_CONTEXTMENU
            case 0x0205: // WM_RBUTTONUP
                // The pattern rejects both null and "", so an empty or cancelled choice sends
                // nothing.
                if (PopUp() is { Length: > 0 } id) Events.Tray(id);
                return;
            case 0x0405: // NIN_BALLOONUSERCLICK
                // A balloon click is reported under the tag recorded at Notify, with the action
                // "default".
                if (balloons.Clicked() is { Length: > 0 } clicked) Events.NotifyClick(clicked, "default");
                return;
            case 0x0403: // NIN_BALLOONHIDE
            case 0x0404: // NIN_BALLOONTIMEOUT
                // Hidden and timed out both end the balloon.
                balloons.Gone(Environment.TickCount64);
                return;
        }
    }

    private string? PopUp()
    {
        // A snapshot, so a new Items set mid-build cannot change the list the ids are counted
        // against.
        var items = Items;
        if (items.Count == 0) return "";
        var menu = NativeMethods.CreatePopupMenu();
        if (menu == 0) return "";
        try
        {
            // Ids start at 1 because each is incremented before use. TrackPopupMenuEx with
            // TPM_RETURNCMD returns 0 when nothing was chosen.
            var command = 0;
            Fill(menu, items, ref command);
            NativeMethods.GetCursorPos(out var point);
            PopupMenu.UseTheme(SystemQueries.Theme());
            NativeMethods.SetForegroundWindow(owner); // or the menu never closes
            var chosen = NativeMethods.TrackPopupMenuEx(menu,
                NativeMethods.TpmReturnCmd | NativeMethods.TpmRightButton,
                point.X, point.Y, owner, 0);
            NativeMethods.PostMessageW(owner, 0, 0, 0); // WM_NULL, so the menu closes cleanly

            return TrayMenu.Chosen(chosen, items);
        }
        finally { NativeMethods.DestroyMenu(menu); }
    }

    /// Commands are handed out in the same order every time, so the number
    /// TrackPopupMenu returns is the number of the item that was clicked.
    private static void Fill(nint menu, IReadOnlyList<TrayItem> items, ref int command)
    {
        foreach (var item in items)
        {
            // Every item takes one id, separators and folders included, in a depth-first walk. For
            // example, [A, separator, Folder{B, C}, D] numbers A=1, separator=2, folder=3, B=4,
            // C=5 and D=6.
            command++;
            if (item.Separator)
            {
                NativeMethods.AppendMenuW(menu, NativeMethods.MfSeparator, 0, null);
            }
            else if (TrayMenu.IsFolder(item))
            {
                // a group: its items in a submenu
                var sub = NativeMethods.CreatePopupMenu();
                if (sub != 0)
                {
                    Fill(sub, item.Children, ref command);
                    NativeMethods.AppendMenuW(menu, NativeMethods.MfPopup, (nuint)sub, TrayMenu.Label(item));
                }
                else command += TrayMenu.Flatten(item.Children).Count; // keep the command ids lined up
            }
            else
            {
                NativeMethods.AppendMenuW(menu,
                    NativeMethods.MfString | (item.Checked == true ? NativeMethods.MfChecked : 0),
                    (uint)command, TrayMenu.Label(item));
            }
        }
    }

    /// <summary>
    /// Keeps room for the terminator. A 200-character string clipped to 128 keeps 127 characters,
    /// and a 127-character one is kept whole.
    /// </summary>
    private static string Clip(string s, int size) => s.Length < size ? s : s[..(size - 1)];

    /// <summary>
    /// A PNG icon resource is passed to Windows as the whole file, which the
    /// resource loader understands on Vista and later, at the size the image
    /// itself declares.
    /// </summary>
    public static nint IconFromPng(byte[] data)
    {
        // Need 24 bytes so IHDR's width at offset 16 (bytes 16 to 19) can be read. Only bytes 1 to
        // 3 are checked.
        if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
            throw new ArgumentException("not a PNG image");
        // IHDR's width, the measure the icon is created at
        var size = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16));
        // true asks for an icon, not a cursor. 0x00030000 is the format version the function
        // requires. Height is taken equal to width.
        return NativeMethods.CreateIconFromResourceEx(data, (uint)data.Length, true,
            0x00030000, size, size, 0);
    }
}
