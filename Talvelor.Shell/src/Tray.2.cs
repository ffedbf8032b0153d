/*
 * Keeps one notification-area icon, identified by the owner window and Id 1, loaded from a PNG
 * with two fallbacks and added during construction. Every Shell_NotifyIconW call builds its struct
 * through Data, so add, delete and modify all name the same icon. Message takes the callback's
 * event codes and turns a left click into activation, a right click into a popup menu built from
 * Items, and a balloon click into a notification click. Notify and ClearNotification put balloon
 * text on that same icon, and BalloonTags remembers which tag it belongs to.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Protocol;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

/// <summary>The tray icon, its right-click menu, balloons and activation.</summary>
internal sealed class Tray
{
    // WM_APP + 1: the tray's callback message.
    private const uint CallbackId = 0x8001;

    /// <summary>
    /// Added next to NifTip in Data whenever the tip is non-empty.
    /// </summary>
    private const uint NifShowTip = 0x80;

    private const uint WmLButtonUp = 0x202;

    // Icon resource format version 3.0.
    private const uint IconVersion = 0x00030000;

    /// <summary>
    /// Tracks the tag of the balloon on show, so a click maps back to it and ClearNotification
    /// leaves another tag's balloon alone.
    /// </summary>
    private readonly BalloonTags balloons = new();
    private readonly nint owner;
    private readonly nint icon;
    private readonly string tip;
    /// <summary>
    /// Remove returns early while this is false, so a second Remove sends no NimDelete.
    /// </summary>
    private bool added;
    /// <summary>
    /// Called on each left click; its list goes to Events.Activate.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> onScreen;

    public IReadOnlyList<TrayItem> Items { get; set; } = [];
    private EventSink Events { get; }

    public Tray(nint owner, EventSink events, TagLog log, string iconPath, string tip, Func<IReadOnlyList<string>> onScreen)
    {
        this.owner = owner;
        Events = events;
        this.onScreen = onScreen;
        this.tip = tip;
        // A missing, unreadable or non-PNG file leaves icon at 0, which the fallbacks below then
        // fill.
        try
        {
            icon = IconFromPng(File.ReadAllBytes(iconPath));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            log.Warn("no tray icon", new() { ["path"] = iconPath });
        }

        // Fallbacks: the host executable's embedded icon, then the standard
        // application icon (IDI_APPLICATION).
        if (icon == 0)
        {
            icon = NativeMethods.LoadIconW(NativeMethods.Instance, 1);
        }
        if (icon == 0)
        {
            icon = NativeMethods.LoadIconW(0, 32512);
        }

        Add();
    }

    /// <summary>
    /// Always sets the window, Id 1, callback message and icon, and always adds NifMessage and
    /// NifIcon to the caller's flags.
    /// </summary>
    private NativeMethods.NotifyIconData Data(uint flags)
    {
        var data = new NativeMethods.NotifyIconData
        {
            Wnd = owner,
            Id = 1,
            Flags = flags | NativeMethods.NifMessage | NativeMethods.NifIcon,
            CallbackMessage = CallbackId,
            Icon = icon,
            // Tip and Info are inline buffers, which the marshaller cannot
            // take as null.
            Tip = "",
            Info = "",
            InfoTitle = "",
        };
        // The shell reads this size to learn which layout of the struct it is given.
        data.Size = (uint)Marshal.SizeOf<NativeMethods.NotifyIconData>();
        if (tip != "")
        {
            data.Flags |= NativeMethods.NifTip | NifShowTip;
            // At most 127 characters reach the 128-wide buffer.
            data.Tip = Clip(tip, 128);
        }
        return data;
    }

    /// <summary>Put the icon (back) in the tray, after an Explorer restart.</summary>
    public void Add()
    {
        var data = Data(0);
        // NimAdd re-creates the icon, which an Explorer restart drops.
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimAdd, ref data);
        added = true;
    }

    public void Remove()
    {
        if (!added)
        {
            return;
        }
        var data = Data(0);
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimDelete, ref data);
        added = false;
    }

    public void Notify(string title, string body, string tag)
    {
        var (heading, text) = Core.App.TrayMenu.Balloon(title, body);
        // NifInfo plus InfoTitle and Info make this modify show a balloon on the existing icon.
        var data = Data(NativeMethods.NifInfo);
        data.InfoTitle = Clip(heading, 64);
        data.Info = Clip(text, 256);
        data.InfoFlags = 0;
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimModify, ref data);
        balloons.Shown(tag, Environment.TickCount64);
    }

    public void ClearNotification(string tag)
    {
        var shown = balloons.Shows(tag);
        if (!shown)
        {
            return;
        }
        // Sent with NifInfo and an empty Info, which removes the balloon.
        var data = Data(NativeMethods.NifInfo);
        NativeMethods.Shell_NotifyIconW(NativeMethods.NimModify, ref data);
        balloons.Cleared();
    }

    /// <summary>
    /// Tray messages from Windows, by the event code of the callback.
    /// </summary>
    public void Message(uint ev)
    {
        switch (ev)
        {
            case WmLButtonUp:
                Events.Activate(onScreen());
                break;
            case NativeMethods.WmContextMenu:
            case NativeMethods.WmRButtonUp:
            {
                var id = PopUp();
                if (id is { Length: > 0 })
                {
                    Events.Tray(id);
                }

                break;
            }

            case NativeMethods.NinBalloonUserClick:
            {
                var tag = balloons.Clicked();
                if (tag is { Length: > 0 })
                {
                    Events.NotifyClick(tag, "default");
                }

                break;
            }

            case NativeMethods.NinBalloonHide:
            case NativeMethods.NinBalloonTimeout:
                balloons.Gone(Environment.TickCount64);
                break;
        }
    }

    /// <returns>The chosen action id, or empty.</returns>
    private string PopUp()
    {
        // Read once, so the menu and the id lookup in Chosen use the same list even if Items is
        // replaced meanwhile.
        var items = Items;
        if (items.Count == 0)
        {
            return "";
        }
        var menu = NativeMethods.CreatePopupMenu();
        if (menu == 0)
        {
            return "";
        }
        try
        {
            // Starts at 0 so the first item gets id 1; TpmReturnCmd makes TrackPopupMenuEx return
            // that id rather than post it.
            var command = 0;
            Fill(menu, items, ref command);
            NativeMethods.GetCursorPos(out var point);
            PopupMenu.UseTheme(SystemQueries.Theme());
            // The owner must be foreground, or the menu does not close when the user clicks
            // elsewhere.
            NativeMethods.SetForegroundWindow(owner);
            var id = NativeMethods.TrackPopupMenuEx(
                menu,
                NativeMethods.TpmReturnCmd | NativeMethods.TpmRightButton,
                point.X,
                point.Y,
                owner,
                0);
            // The documented dismissal dance, so a second right-click pops again.
            NativeMethods.PostMessageW(owner, 0, 0, 0);
            return Core.App.TrayMenu.Chosen(id, items);
        }
        finally
        {
            // Runs even when building or tracking throws, so the menu handle is always released.
            NativeMethods.DestroyMenu(menu);
        }
    }

    /// <summary>
    /// Append menu commands. Ids count 1..n in pre-order so the result maps
    /// back through <c>TrayMenu.Chosen</c>.
    /// </summary>
    private static void Fill(nint menu, IReadOnlyList<TrayItem> items, ref int command)
    {
        foreach (var item in items)
        {
            // Every item takes an id, separators and folders included. For [A, folder F with B and
            // C, separator, D]: A=1, F=2, B=3, C=4, separator=5, D=6.
            command++;
            if (item.Separator)
            {
                NativeMethods.AppendMenuW(menu, NativeMethods.MfSeparator, 0, null);
            }
            else if (Core.App.TrayMenu.IsFolder(item))
            {
                var sub = NativeMethods.CreatePopupMenu();
                if (sub != 0)
                {
                    Fill(sub, item.Children, ref command);
                    NativeMethods.AppendMenuW(
                        menu,
                        NativeMethods.MfString | NativeMethods.MfPopup,
                        (nuint)sub,
                        Core.App.TrayMenu.Label(item));
                }
                else
                {
                    // Out of menu memory: skip the folder but keep id parity.
                    command += TrayMenu.Flatten(item.Children).Count;
                }
            }
            else
            {
                // Checked is optional: unset reads as unchecked.
                NativeMethods.AppendMenuW(
                    menu,
                    NativeMethods.MfString | (item.Checked is true ? NativeMethods.MfChecked : 0u),
                    (nuint)command,
                    Core.App.TrayMenu.Label(item));
            }
        }
    }

    /// <summary>Cap at the width Shell_NotifyIcon fields actually take.</summary>
    private static string Clip(string s, int size) => s.Length < size ? s : s[..(size - 1)];

    /// <summary>
    /// Turn PNG bytes into an HICON by letting GDI parse them
    /// (<c>CreateIconFromResourceEx</c> on a PNG resource).
    /// </summary>
    public static nint IconFromPng(byte[] data)
    {
        // Checks that bytes 1–3 spell the letters of the PNG signature and that there are at least
        // 24 bytes, enough to read the width at offset 16.
        static bool Png(byte[] d) => d.Length >= 24 && d[1] == 80 && d[2] == 78 && d[3] == 71;
        if (!Png(data))
        {
            throw new ArgumentException("not a PNG image");
        }
        // The header width, read big-endian, is used as both icon width and height, so a
        // non-square PNG is requested as a width-by-width square.
        var px = (int)BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16));
        return NativeMethods.CreateIconFromResourceEx(
            data, (uint)data.Length, true, IconVersion, px, px, 0);
    }
}
