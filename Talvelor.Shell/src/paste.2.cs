using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;

namespace Talvelor.Shell
{
    /// <summary>
    /// Paste into the app the user was in, by watching which window has the
    /// foreground. Every foreground switch to another process's window is noted,
    /// and paste takes the last one that is not a shell window.
    ///
    /// Paste resolves one concrete hwnd — the last app — so the target it names
    /// and the target it sends keys to are the same window.
    /// </summary>
    internal sealed class Paste
    {
        const uint EventSystemForeground = 3;
        const uint WineventOutOfContext = 0;
        const uint WineventSkipOwnProcess = 2;
        const ushort VkReturn = 13;
        const ushort VkShift = 16;
        const ushort VkEnd = 35;
        const ushort VkLeft = 37;
        const uint KeyeventfExtendedKey = 1;
        const long MaxHeldBytes = 64L * 1024 * 1024;

        private readonly ShellClipboard clipboard;
        private readonly TagLog log;
        private readonly Action<TimeSpan, Action> after;
        private readonly PasteLedger ledger;

        public Paste(ShellClipboard clipboard, TagLog log, Action<TimeSpan, Action> after)
        {
            this.clipboard = clipboard;
            this.log = log;
            this.after = after;
            ledger = new PasteLedger(new LedgerClipboard(clipboard));
            callback = (_, ev, hwnd, obj, _, _, _) =>
            {
                if (ev != EventSystemForeground || obj != 0) return;
                Note(hwnd);
                Switched?.Invoke(hwnd);
            };
        }

        /// <summary>Raised after another process's window takes the foreground.</summary>
        public Action<nint> Switched { get; set; }

        readonly NativeMethods.WinEventProc callback;
        nint hook;

        nint lastApp;

        /// <summary>Starts following foreground switches.</summary>
        public void Watch()
        {
            var foreground = NativeMethods.GetForegroundWindow();
            if (foreground != 0 && !Owns(foreground))
            {
                // Another app is already in front when the watch starts: it is the
                // target until a switch says otherwise.
                Note(foreground);
            }
            hook = NativeMethods.SetWinEventHook(
                EventSystemForeground,
                EventSystemForeground,
                0, callback, 0, 0,
                WineventOutOfContext | WineventSkipOwnProcess);
            if (hook == 0) log.Warn("cannot watch the foreground window; paste targets the current window", null);
        }

        public void Unwatch()
        {
            if (hook == 0) return;
            NativeMethods.UnhookWinEvent(hook);
            hook = 0;
        }

        static readonly uint CurrentPid = (uint)Environment.ProcessId;

        static bool Owns(nint hwnd)
        {
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            return pid == CurrentPid;
        }

        void Note(nint hwnd)
        {
            if (hwnd == 0 || PasteTarget.IsShellWindow(NativeMethods.ClassName(hwnd))) return;
            lastApp = hwnd;
        }

        /// <summary>The window to paste into: the last app the user had up.</summary>
        public nint Target()
        {
            if (lastApp != 0 && NativeMethods.IsWindow(lastApp)) return lastApp;
            // No switch observed yet (nothing had moved since Watch). Fall back
            // to the current foreground, but never our own window or a shell
            // chrome window.
            var foreground = NativeMethods.GetForegroundWindow();
            if (foreground == 0 || Owns(foreground) || PasteTarget.IsShellWindow(NativeMethods.ClassName(foreground)))
                return 0;
            return foreground;
        }

        static byte[] PastedImage(PasteSpec o)
        {
            try
            {
                return !string.IsNullOrEmpty(o.Image)
                    ? File.ReadAllBytes(o.Image)
                    : Convert.FromBase64String(o.ImageBase64 ?? "");
            }
            catch (Exception error) when (error is IOException or FormatException or UnauthorizedAccessException)
            {
                throw new ShellException("cannot read the image: " + error.Message);
            }
        }

        /// <summary>Puts the content on the clipboard, brings the target forward and
        /// sends Ctrl+V. Text that is not kept is handed back to the earlier clipboard
        /// once the paste is done.</summary>
        public void Run(PasteSpec o, Action<object, string> answer, nint origin = 0)
        {
            // A live origin window wins over the last app.
            nint target = origin != 0 && NativeMethods.IsWindow(origin) ? origin : Target();
            if (target == 0)
            {
                answer(null, "no_target_app");
                return;
            }
            int pasteId = 0;
            IDisposable held = null;
            try
            {
                if (o.Text is not null && o.Keep)
                    clipboard.WriteText(o.Text, o.Html, o.Rtf);
                else if (o.Text is not null)
                {
                    held = clipboard.HoldHistory();
                    pasteId = ledger.Begin(o.Text, o.Html, o.Rtf).Item1;
                }
                else if (o.Files.Count > 0)
                    clipboard.WriteFiles(o.Files);
                else if (!string.IsNullOrEmpty(o.Image) || !string.IsNullOrEmpty(o.ImageBase64))
                    clipboard.WriteImage(PastedImage(o));
                else
                {
                    answer(null, "nothing to paste");
                    return;
                }
            }
            catch (ShellException error)
            {
                held?.Dispose();
                answer(null, error.Message);
                return;
            }
            if (target == origin)
                SelectionHost.Raise(target);
            else
                Focus(target);
            after(PasteTarget.FocusDelay, () =>
            {
                if (o.Below)
                {
                    // End of the current line, then Shift+Enter opens a new line
                    // below it for the paste.
                    SendKeys(VkEnd);
                    SendKeys(VkReturn, VkShift);
                    after(PasteTarget.NewLineDelay, PasteNow);
                }
                else PasteNow();
            });

            void PasteNow()
            {
                if (!SendPaste())
                {
                    // nothing landed, so the clipboard was never ours to hand back
                    if (pasteId != 0) ledger.Finish(pasteId);
                    held?.Dispose();
                    log.Warn("Ctrl+V did not go through; not pasted",
                        new() { ["files"] = o.Files.Count, ["origin"] = target == origin });
                    answer(null, "paste_not_sent");
                    return;
                }
                if (o.CursorFromEnd > 0)
                {
                    // once the paste is in, so the caret is in the pasted text and not
                    // in front of an insertion that has not happened
                    var back = Math.Min(o.CursorFromEnd, MaxCaretBack);
                    after(PasteTarget.NewLineDelay, () =>
                    {
                        if (NativeMethods.GetForegroundWindow() == target) Press(VkLeft, back);
                    });
                }
                answer(true, null);
                log.Info("pasted into the last app", new()
                {
                    ["below"] = o.Below,
                    ["files"] = o.Files.Count,
                    ["cursor"] = o.CursorFromEnd > 0,
                    ["origin"] = target == origin
                });
                if (pasteId != 0)
                    after(PasteTarget.RestoreDelay, () =>
                    {
                        var outcome = ledger.Finish(pasteId);
                        held?.Dispose();
                        log.Info("clipboard after the paste", new() { ["outcome"] = outcome.ToString() });
                    });
            }
        }

        public static void Focus(nint hwnd)
        {
            if (NativeMethods.GetForegroundWindow() == hwnd) return;
            if (NativeMethods.IsIconic(hwnd)) NativeMethods.ShowWindow(hwnd, NativeMethods.SW_RESTORE);
            NativeMethods.SetForegroundWindow(hwnd);
        }

        public static void SendKeys(ushort key, params ushort[] modifiers)
        {
            var extended = Extended(key);
            var inputs = new List<NativeMethods.KeyInput>();
            inputs.AddRange(modifiers.Select(m => Own(m, 0)));
            inputs.Add(Own(key, extended));
            inputs.Add(Own(key, NativeMethods.KEYEVENTF_KEYUP | extended));
            for (var i = modifiers.Length - 1; i >= 0; i--) inputs.Add(Own(modifiers[i], NativeMethods.KEYEVENTF_KEYUP));
            NativeMethods.SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<NativeMethods.KeyInput>());
        }

        /// <summary>
        /// Ctrl+V built from the keyboard's actual state, so keys the user still
        /// holds do not turn it into another chord. Every key forged here carries
        /// a marker in its extra info.
        /// </summary>
        static bool SendPaste()
        {
            var keys = PasteKeys.CtrlV(vk => (NativeMethods.GetAsyncKeyState(vk) & 0x8000) != 0)
                .Select(k => Own(k.Vk, k.Up ? NativeMethods.KEYEVENTF_KEYUP | (k.Extended ? KeyeventfExtendedKey : 0u) : (k.Extended ? KeyeventfExtendedKey : 0u)))
                .ToArray();
            return NativeMethods.SendInput((uint)keys.Length, keys, Marshal.SizeOf<NativeMethods.KeyInput>()) == keys.Length;
        }

        /// <summary>A key down and up, a number of times: step the caret.</summary>
        public static void Press(ushort key, int times)
        {
            var extended = Extended(key);
            var inputs = new List<NativeMethods.KeyInput>();
            for (var i = 0; i < times; i++)
            {
                inputs.Add(Own(key, extended));
                inputs.Add(Own(key, NativeMethods.KEYEVENTF_KEYUP | extended));
            }
            if (inputs.Count > 0)
                NativeMethods.SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<NativeMethods.KeyInput>());
        }

        static uint Extended(ushort key) => key is (>= 33 and <= 40) or (>= 45 and <= 46) ? KeyeventfExtendedKey : 0u;

        static NativeMethods.KeyInput Own(ushort vk, uint flags) => new()
        {
            Type = NativeMethods.INPUT_KEYBOARD,
            Vk = vk,
            Flags = flags,
            Extra = NativeMethods.OwnKeystroke
        };

        /// <summary>The most steps the caret is moved back after a paste.</summary>
        public const int MaxCaretBack = 2000;

        /// <summary>
        /// The app pasting goes into: the process behind the target window,
        /// with the window title when that app is a browser.
        /// </summary>
        public FrontApp FrontApp()
        {
            var hwnd = Target();
            if (hwnd == 0) return null;
            NativeMethods.GetWindowThreadProcessId(hwnd, out var pid);
            var app = AppOf(pid);
            if (app is null) return null;
            var browser = BrowserRegistry.Contains(app.Path);
            return app with { Browser = browser, WindowTitle = browser ? ScreenCapture.WindowTitle(hwnd) : null };
        }

        internal static FrontApp AppOf(uint pid)
        {
            var path = ProcessImage(pid);
            if (path == "") return null;
            string description = null, product = null;
            try
            {
                var info = FileVersionInfo.GetVersionInfo(path);
                description = info.FileDescription;
                product = info.ProductName;
            }
            catch (Exception error) when (error is FileNotFoundException or IOException or UnauthorizedAccessException) { }
            return Core.App.FrontApp.From(path, description, product, (int)pid);
        }

        static string ProcessImage(uint pid)
        {
            var process = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (process == 0) return "";
            try
            {
                var buffer = new StringBuilder(1024);
                var size = (uint)buffer.Capacity;
                return QueryFullProcessImageNameW(process, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : "";
            }
            finally { CloseHandle(process); }
        }

        const uint ProcessQueryLimitedInformation = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern nint OpenProcess(uint access, bool inherit, uint pid);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(nint handle);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageNameW(nint process, uint flags, StringBuilder name, ref uint size);

        sealed class LedgerClipboard : IPasteClipboard
        {
            public LedgerClipboard(ShellClipboard clipboard) => this.clipboard = clipboard;
            readonly ShellClipboard clipboard;
            public uint Sequence() => NativeMethods.GetClipboardSequenceNumber();
            public IClipboardSnapshot Snapshot() => clipboard.Hold(MaxHeldBytes);

            public void WriteTemporary(string text, string html = null, string rtf = null) => clipboard.WriteTemporaryText(text, html, rtf);
        }
    }
}
