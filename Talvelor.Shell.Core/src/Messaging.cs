/*
 * Plain property classes that each carry the body of one native operation, one class per request
 * shape. Each string field defaults to an empty string and each list to an empty list, so a body
 * built without a field still holds a usable value. Fields typed as nullable (`string?`, `long?`,
 * `List<NotifyAction>?`) are the optional parts, where null is a different case from an empty
 * value. `SpecOp<T>` wraps any parameterless-constructible spec type in a single `Spec` field.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Core.Scheme;

namespace Talvelor.Shell.Core;

// Bodies of the native operations, read from incoming messages.
internal sealed class TrayMenuOp { public List<TrayItem> Items { get; set; } = new(); }
internal sealed class HotkeyOp { public string Key { get; set; } = ""; public string Accelerator { get; set; } = ""; }
/// <summary>
/// `Tag` and `Actions` are nullable, so a notification sent without them keeps null rather than an
/// empty string or an empty list.
/// </summary>
internal sealed class NotifyOp { public string Title { get; set; } = ""; public string Body { get; set; } = ""; public string? Tag { get; set; } public List<NotifyAction>? Actions { get; set; } }
/// <summary>A button on a notification.</summary>
public sealed class NotifyAction { public string Id { get; set; } = ""; public string Title { get; set; } = ""; }
internal sealed class NotifyClearOp { public string Tag { get; set; } = ""; }
internal sealed class HudOp { public string Type { get; set; } public string Text { get; set; } = ""; }
internal sealed class UrlOp { public string Url { get; set; } = ""; }
internal sealed class TargetOp { public string Target { get; set; } = ""; }
internal sealed class ApplicationIconOp { public string Path { get; set; } = ""; }
/// <summary>
/// `Files` starts as an empty list, so a launch with no files still gets a list to iterate.
/// </summary>
internal sealed class ApplicationLaunchOp { public string Path { get; set; } = ""; public List<string> Files { get; set; } = new(); public string BundleId { get; set; } = ""; }
/// <summary>
/// `Size` falls back to 512 when no size is set.
/// </summary>
internal sealed class ThumbnailOp { public string Path { get; set; } = ""; public int Size { get; set; } = 512; public string Out { get; set; } = ""; }
internal sealed class PdfPagesOp { public string Path { get; set; } = ""; public List<PdfPageSpec> Pages { get; set; } = new(); public string Out { get; set; } = ""; }
internal sealed class LoginItemOp { public bool Enabled { get; set; } }
internal sealed class ThemeOp { public string Theme { get; set; } = ""; public string SmartBar { get; set; } = ""; }
/// <summary>
/// The `new()` constraint lets `Spec` start as a fresh `T`, so it is never null after construction.
/// </summary>
internal sealed class SpecOp<T> where T : new() { public T Spec { get; set; } = new(); }
/// <summary>
/// `Html` and `Rtf` are optional alternate forms next to the required plain `Text`.
/// </summary>
internal sealed class TextOp { public string Text { get; set; } = ""; public string? Html { get; set; } public string? Rtf { get; set; } }
internal sealed class PathOp { public string Path { get; set; } = ""; }
/// <summary>
/// `Microphone` defaults to true and `System` to false, so a bare start request captures only the
/// microphone. `Device` and `App` stay null unless given.
/// </summary>
internal sealed class RecordStartOp { public string Path { get; set; } = ""; public bool Microphone { get; set; } = true; public string? Device { get; set; } public bool System { get; set; } public string? App { get; set; } public string Slot { get; set; } = ""; }
internal sealed class RecordStopOp { public string Slot { get; set; } = ""; }
internal sealed class SystemInfoOp { public bool Microphones { get; set; } }
internal sealed class ReadTextOp { public bool Primary { get; set; } public bool SelectAllInField { get; set; } public bool Formats { get; set; } }
internal sealed class ScreenOp { public bool WithoutTalvelor { get; set; } public string? Display { get; set; } public int Width { get; set; } }
internal sealed class WindowShotOp { public long Window { get; set; } public int Width { get; set; } public bool Fly { get; set; } }
internal sealed class IslandFlyOp { public string Image { get; set; } = ""; public string Land { get; set; } = ""; public string To { get; set; } = ""; }
internal sealed class CuWindowsOp { public bool Context { get; set; } }
/// <summary>
/// `Window` is a nullable long here, so leaving it out is distinct from passing window 0.
/// </summary>
internal sealed class WindowContentOp { public long? Window { get; set; } }
internal sealed class WindowPlaceOp { public long Window { get; set; } public WmRect Frame { get; set; } public bool Resize { get; set; } }
internal sealed class WindowIdOp { public long Window { get; set; } }
internal sealed class PidOp { public int Pid { get; set; } }
internal sealed class CuInputOp { public long Window { get; set; } public List<CuEvent> Events { get; set; } }
internal sealed class TypeOp { public string Text { get; set; } public long Window { get; set; } }
internal sealed class DesktopOp { public int Step { get; set; } }
internal sealed class ActionOp { public string Action { get; set; } = ""; }
internal sealed class AfterOp { public long After { get; set; } }
internal sealed class WhatOp { public string What { get; set; } = ""; }
internal sealed class PathsOp { public List<string> Paths { get; set; } = new(); }
internal sealed class ImageOp { public string Path { get; set; } = ""; public string Base64 { get; set; } = ""; }
