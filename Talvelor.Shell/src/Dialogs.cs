/*
 * Shows native file open and save dialogs through raw COM vtable calls, and message boxes through
 * TaskDialogIndirect with a MessageBoxW fallback. Open and Save create the dialog object, run
 * Setup to merge option flags and set the title, button label, start folder, file name and
 * filters, then Show it and read the chosen shell items' file system paths. Strings passed to
 * native code are copied to unmanaged memory by PinnedStrings and freed when its using scope ends,
 * after every call that reads them. While a dialog is modal, a static thread timer polls for its
 * popup and raises it; that static state allows one raise loop at a time.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell;

// The Windows SDK's global `Com` namespace would otherwise hide the helper class.
using Com = Talvelor.Shell.Native.Com;

internal static partial class Dialogs
{
    /// <summary>
    /// Class and interface ids passed to CoCreateInstance; the dialog pointer comes back already
    /// cast to the requested interface.
    /// </summary>
    static readonly Guid ClsidFileOpenDialog = new("dc1c5a9c-e88a-4dde-a5a1-60f82a20aef7");
    static readonly Guid IidFileOpenDialog = new("d57c7288-d4ad-4768-be02-9d969532d960");
    static readonly Guid ClsidFileSaveDialog = new("c0b4e2f3-ba21-4773-8dba-335ec946eb8b");
    static readonly Guid IidFileSaveDialog = new("84bccd23-5fde-4cdb-aea4-af64b83d78ab");
    static readonly Guid IidShellItem = new("43826d1e-e718-42ee-bc55-a1e261c37bfe");

    [DllImport("comctl32.dll")]
    static extern int TaskDialogIndirect(byte[] config, out int pressed, out int radio, out int verified);

    // COM vtable slots of IFileDialog, IShellItem and IShellItemArray.
    const int FdShow = 3;
    const int FdSetFileTypes = 4;
    const int FdSetOptions = 9;
    const int FdGetOptions = 10;
    const int FdSetFolder = 12;
    const int FdSetFileName = 15;
    const int FdSetTitle = 17;
    const int FdSetOkButtonLabel = 18;
    const int FdGetResult = 20;
    const int FodGetResults = 27;
    const int SiGetDisplayName = 5;
    const int SiaGetCount = 7;
    const int SiaGetItemAt = 8;

    /// <summary>
    /// Asks GetDisplayName for a file system path; items without one make the call fail.
    /// </summary>
    const uint SigdnFileSysPath = 0x80058000;

    /// <summary>
    /// Returns an empty list when the dialog cannot be created, is cancelled, or yields no results;
    /// items whose path cannot be read are skipped.
    /// </summary>
    public static unsafe List<string> Open(OpenDialogSpec o, nint owner)
    {
        var result = new List<string>();
        nint dlg = Create(ClsidFileOpenDialog, IidFileOpenDialog);
        if (dlg == 0) return result;
        try
        {
            using var strings = new PinnedStrings();
            Setup(dlg, DialogPlan.OpenOptions(o), o.Title, o.ButtonLabel, o.DefaultPath, o.Filters, strings);
            if (Com.Failed(Show(dlg, owner))) return result;

            nint items = 0;
            if (Com.Failed(Com.Call(dlg, FodGetResults, (nint)(&items))) || items == 0) return result;
            try
            {
                uint count = 0;
                // If GetCount fails, count stays 0 and the loop does nothing.
                Com.Call(items, SiaGetCount, (nint)(&count));
                for (uint i = 0; i < count; i++)
                {
                    nint item = 0;
                    // A failed GetItemAt leaves no item to release, so the loop moves on.
                    if (Com.Call(items, SiaGetItemAt, (nint)i, (nint)(&item)) != 0) continue;
                    string? path = ItemPath(item);
                    if (!string.IsNullOrEmpty(path)) result.Add(path);
                    Com.Release(item);
                }
            }
            finally { Com.Release(items); }
            return result;
        }
        finally { Com.Release(dlg); }
    }

    /// <summary>
    /// Returns "" when the dialog cannot be created, is cancelled, or the result has no file system
    /// path.
    /// </summary>
    public static unsafe string Save(SaveDialogSpec o, nint owner)
    {
        nint dlg = Create(ClsidFileSaveDialog, IidFileSaveDialog);
        if (dlg == 0) return "";
        try
        {
            using var strings = new PinnedStrings();
            // FOS_OVERWRITEPROMPT | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST
            Setup(dlg, 0x842, o.Title, o.ButtonLabel, o.DefaultPath, o.Filters, strings);
            if (Com.Failed(Show(dlg, owner))) return "";

            nint item = 0;
            if (Com.Failed(Com.Call(dlg, FdGetResult, (nint)(&item))) || item == 0) return "";
            string? path = ItemPath(item);
            Com.Release(item);
            return path ?? "";
        }
        finally { Com.Release(dlg); }
    }

    // While a dialog is up, a timer looks for a visible enabled popup owned by the owner window and
    // raises it once found, giving up after RaiseTicksMax ticks.
    static nint raiseOwner;
    static nuint raiseTimer;
    static int raiseTicks;
    const int RaiseTickMs = 50;
    const int RaiseTicksMax = 100;

    /// <summary>
    /// Raising starts before Show blocks and stops in the finally, even if Show throws.
    /// </summary>
    static int Show(nint dlg, nint owner)
    {
        RaiseWhenUp(owner);
        try
        {
            return Com.Call(dlg, FdShow, owner);
        }
        finally { StopRaising(); }
    }

    /// Raises the dialog once it is up: a thread timer looks for the owner's popup every
    /// RaiseTickMs, for at most RaiseTicksMax ticks.
    static unsafe void RaiseWhenUp(nint owner)
    {
        // Killing any earlier timer first keeps ticks from a previous dialog from running against
        // the new owner.
        StopRaising();
        if (owner == 0) return;
        raiseOwner = owner;
        raiseTicks = 0;
        // With no window handle, the timer fires through the message loop of this thread, which
        // the modal dialog keeps pumping, and calls RaiseTick through an unmanaged function
        // pointer.
        raiseTimer = NativeMethods.SetTimer(0, 0, RaiseTickMs,
            (nint)(delegate* unmanaged<nint, uint, nuint, uint, void>)&RaiseTick);
    }

    static void StopRaising()
    {
        if (raiseTimer != 0)
        {
            NativeMethods.KillTimer(0, raiseTimer);
            raiseTimer = 0;
        }
        raiseOwner = 0;
    }

    [UnmanagedCallersOnly]
    static void RaiseTick(nint hwnd, uint msg, nuint id, uint time)
    {
        // GetWindow with GW_ENABLEDPOPUP returns the owner itself when it has no enabled popup,
        // hence the check against raiseOwner.
        nint probe = raiseOwner == 0 ? 0 : NativeMethods.GetWindow(raiseOwner, 6);
        if (probe != 0 && probe != raiseOwner && NativeMethods.IsWindowVisible(probe))
        {
            StopRaising();
            SelectionHost.Raise(probe);
            return;
        }
        // 100 ticks of 50 ms give up after about five seconds.
        if (++raiseTicks >= RaiseTicksMax) StopRaising();
    }

    static nint Create(Guid clsid, Guid iid)
    {
        return !Com.Failed(Com.CoCreateInstance(clsid, 0, Com.ClsctxInprocServer, iid, out nint dlg)) ? dlg : 0;
    }

    static unsafe void Setup(
        nint dlg, uint opts, string title, string button, string defaultPath,
        List<FileFilter> filters, PinnedStrings strings)
    {
        // The requested flags are OR'd onto the dialog's current options, so its defaults are
        // kept.
        uint current = 0;
        Com.Call(dlg, FdGetOptions, (nint)(&current));
        Com.Call(dlg, FdSetOptions, (nint)(current | opts));
        if (title != "") Com.Call(dlg, FdSetTitle, strings.Pin(title));
        if (button != "") Com.Call(dlg, FdSetOkButtonLabel, strings.Pin(button));

        // DefaultLocation splits the path into a start folder and a file name, checking with
        // Directory.Exists which part is a folder.
        if (defaultPath != "")
        {
            (string folder, string name) = DialogPlan.DefaultLocation(defaultPath, Directory.Exists);
            if (Com.Failed(Com.SHCreateItemFromParsingName(folder, 0, IidShellItem, out nint item)) == false
                && item != 0)
            {
                Com.Call(dlg, FdSetFolder, item);
                Com.Release(item);
            }
            if (name != "") Com.Call(dlg, FdSetFileName, strings.Pin(name));
        }

        var specs = DialogPlan.FilterSpecs(filters);
        if (specs.Count > 0)
        {
            // Laid out as consecutive name and pattern pointers, one pair per filter: two filters
            // give four entries.
            var pairs = new nint[specs.Count * 2];
            for (int i = 0; i < specs.Count; i++)
            {
                pairs[i * 2] = strings.Pin(specs[i].Item1);
                pairs[i * 2 + 1] = strings.Pin(specs[i].Item2);
            }
            fixed (nint* p = pairs) Com.Call(dlg, FdSetFileTypes, specs.Count, (nint)p);
        }
    }

    static unsafe string? ItemPath(nint item)
    {
        // The item variable is reused as the out slot for the returned string pointer; a failure
        // gives "", which Open skips.
        return Com.Failed(Com.Call(item, SiGetDisplayName, unchecked((nint)SigdnFileSysPath), (nint)(&item)))
            ? ""
            : Com.TakeString(item);
    }

    /// <summary>
    /// Returns the id of the pressed button, or CancelId when the task dialog call fails.
    /// </summary>
    public static int Message(MessageSpec o, nint owner)
    {
        var lines = DialogPlan.Buttons(o);
        using var strings = new PinnedStrings();
        var ids = lines.Select(b => (long)strings.Pin(b)).ToList();
        // The button array is pinned because the config blob holds its raw address rather than a
        // copy.
        GCHandle pinned = GCHandle.Alloc(DialogPlan.TaskDialogButtons(ids), GCHandleType.Pinned);
        try
        {
            byte[] config = DialogPlan.TaskDialogConfig(
                owner, NativeMethods.Instance, o.Type, strings.Pin(DialogPlan.Title(o)), strings.Pin(o.Message),
                o.Detail == "" ? 0L : (long)strings.Pin(o.Detail), lines.Count, (long)pinned.AddrOfPinnedObject(), o.DefaultId);
            RaiseWhenUp(owner);
            int pressed;
            try
            {
                try
                {
                    // The return inside the try still runs the finally that stops the raise timer.
                    return Com.Failed(TaskDialogIndirect(config, out int button, out _, out _))
                        ? o.CancelId
                        : DialogPlan.Pressed(button, lines.Count, o.CancelId);
                }
                catch (EntryPointNotFoundException)   // no TaskDialogIndirect available: fall back to a message box
                {
                    pressed = Legacy(owner, o, lines.Count);
                }
            }
            finally { StopRaising(); }
            return pressed;
        }
        finally { pinned.Free(); }
    }

    static int Legacy(nint owner, MessageSpec o, int buttonCount)
    {
        return DialogPlan.LegacyPressed(
            NativeMethods.MessageBoxW(owner, DialogPlan.LegacyText(o), o.Title, DialogPlan.LegacyStyle(o.Type, buttonCount)), buttonCount, o.CancelId);
    }

    public static void ErrorBox(string title, string text)
    {
        // No owner window; 0x10 shows the error icon with a single OK button.
        NativeMethods.MessageBoxW(0, text, title, 0x10);
    }

    // Copies managed strings to unmanaged memory for the duration of a native call and frees them on dispose.
    sealed class PinnedStrings : IDisposable
    {
        /// <summary>
        /// Every allocation made by Pin, kept so Dispose can free each.
        /// </summary>
        readonly List<nint> pinned = new();

        public nint Pin(string s)
        {
            // The copy is UTF-16 and NUL-terminated, as wide-string native calls expect.
            nint p = Marshal.StringToHGlobalUni(s);
            pinned.Add(p);
            return p;
        }

        public void Dispose()
        {
            foreach (nint p in pinned) Marshal.FreeHGlobal(p);
            // Clearing after freeing keeps a second Dispose from freeing the same pointers again.
            pinned.Clear();
        }
    }
}
