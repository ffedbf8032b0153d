using System.Xml.Linq;
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Xunit;

namespace Talvelor.Shell.Core.Tests;

/// <summary>Tray and app chrome, hotkeys, notifications, dialogs.</summary>
public sealed class JobsShellServicesTests
{
    [Fact]
    public void Tray_menu_click_quit_theme_links_and_login_item()
    {
        using var shell = new ShellHarness();
        shell.Send(
            """{"op":"tray.menu","items":[{"id":"open","label":"Open"},{"separator":true},{"label":"More","children":[{"id":"about","label":"About","badge":true}]}]}""",
            """{"op":"theme.set","theme":"dark","smartBar":"light"}""",
            """{"op":"openExternal","url":"https://talvelor.example/help"}""",
            """{"op":"openExternal","url":"file:///c:/windows/system32/calc.exe"}""",
            """{"op":"loginItem.set","enabled":true}""",
            """{"op":"hotkey.register","key":"bar","accelerator":"Alt+Space"}""");
        var items = (IReadOnlyList<TrayItem>)shell.Platform.Last("SetTrayMenu")[0]!;
        // the separator counts as an item, so More sits at index 2 and not 1
        Assert.Equal(("More", "about"), (items[2].Label, items[2].Children![0].Id));
        // the popup numbers the flattened tree from 1; the app reports the chosen id
        shell.Dispatcher.Events.Tray(TrayMenu.Chosen(4, items));
        // Chosen(4) lands on About only because the separator and the More parent each take a
        // number: Open 1, separator 2, More 3, About 4
        Assert.Equal("about", Assert.Single(shell.Events("tray")).GetProperty("id").GetString());

        // theme first, then the smart bar's, in the order SetAppearance takes them
        Assert.Equal(["dark", "light"], shell.Platform.Last("SetAppearance"));
        Assert.Equal(["https://talvelor.example/help"], Assert.Single(shell.Platform.Calls, c => c.Name == "OpenExternal").Args);
        Assert.Equal([true], shell.Platform.Last("SetLaunchAtLogin"));

        // the Alt+Space hotkey from the first batch is what gives quit something to unregister
        shell.Send("""{"op":"quit"}""");
        Assert.True(shell.Dispatcher.Quitting);
        // hotkeys are given back before the platform shuts down
        Assert.Equal(["UnregisterHotkey", "Quit"], shell.Platform.Calls.Select(c => c.Name).TakeLast(2));
    }

    [Fact]
    public void Hotkey_registers_fires_releases_and_reports_failures()
    {
        using var shell = new ShellHarness();
        shell.Send("""{"op":"hotkey.register","key":"dictate","accelerator":"Ctrl+Shift+Space"}""");
        var args = shell.Platform.Last("RegisterHotkey");
        // ModNoRepeat is added though the accelerator never names it, so held keys do not
        // auto-repeat the hotkey
        Assert.Equal(Accelerator.ModControl | Accelerator.ModShift | Accelerator.ModNoRepeat, args[1]);
        // 0x20 is the Windows virtual-key code for Space
        Assert.Equal(0x20u, args[2]);

        // WM_HOTKEY: wParam is the id, the high word of lParam the key
        shell.Dispatcher.Hotkey((int)args[0]!, 0x20);
        Assert.Equal("dictate", Assert.Single(shell.Events("hotkey")).GetProperty("key").GetString());
        // a press leaves the hotkey held until a poll sees its keys up
        Assert.True(shell.Dispatcher.HotkeysHeld);
        // the key-state check answers false for every key, so the poll reads the hotkey as
        // released
        shell.Dispatcher.PollHeldHotkeys(_ => false);
        Assert.Equal("dictate", Assert.Single(shell.Events("hotkey.up")).GetProperty("key").GetString());

        // an accelerator that fails to parse is reported the same way as one the platform refuses
        shell.Send("""{"op":"hotkey.register","key":"bad","accelerator":"Ctrl+Nope"}""");
        // from here the platform refuses every registration, so Alt+F4 fails at RegisterHotkey and
        // not at parsing
        shell.Platform.RegisterHotkeyReturns = (_, _, _) => false;
        shell.Send("""{"op":"hotkey.register","key":"taken","accelerator":"Alt+F4"}""");
        Assert.Equal([("bad", "Ctrl+Nope"), ("taken", "Alt+F4")], shell.Events("hotkey.failed")
            .Select(e => (e.GetProperty("key").GetString(), e.GetProperty("accelerator").GetString())));
        // a refused registration leaves no key behind for a late message
        shell.Dispatcher.Hotkey((int)shell.Platform.Last("RegisterHotkey")[0]!, 0x73);
        // still only the dictate press from above
        Assert.Single(shell.Events("hotkey"));
    }

    [Fact]
    public void Notify_clear_hud_and_a_toast_click()
    {
        using var shell = new ShellHarness();
        shell.Send(
            """{"op":"notify","title":"Done","body":"Your file is ready","tag":"t1","actions":[{"id":"open","title":"Open"}]}""",
            """{"op":"notify.clear","tag":"t1"}""",
            """{"op":"hud.show","type":"success","text":"  Copied  "}""");
        var notify = shell.Platform.Last("Notify");
        // title, body and tag; slot 3 holds the action buttons
        Assert.Equal(["Done", "Your file is ready", "t1"], notify[..3]);
        Assert.Equal(["t1"], shell.Platform.Last("ClearNotification"));
        // the HUD text arrives trimmed and the type string maps to HudStyle.Success
        Assert.Equal(["Copied", HudStyle.Success], shell.Platform.Last("Hud"));

        // the toast the app shows carries the tag and button back through Windows on a click
        var xml = XElement.Parse(Toasts.Xml((string)notify[0]!, (string)notify[1]!, (string)notify[2]!,
            (IReadOnlyList<NotifyAction>)notify[3]!)!);
        var button = xml.Descendants("action").Single().Attribute("arguments")!.Value;
        var (tag, action) = Toasts.Clicked(button);
        shell.Dispatcher.Events.NotifyClick(tag, action);
        (tag, action) = Toasts.Clicked(xml.Attribute("launch")!.Value);
        shell.Dispatcher.Events.NotifyClick(tag, action);
        // clicks come back in dispatch order: the button first, then the body press
        var clicks = shell.Events("notify.click");
        Assert.Equal(("t1", "open"), (clicks[0].GetProperty("tag").GetString(), clicks[0].GetProperty("action").GetString()));
        Assert.False(clicks[1].TryGetProperty("action", out _));  // the body press
    }

    [Fact]
    public void Dialogs_answer_with_result_events()
    {
        using var shell = new ShellHarness();
        shell.Platform.OpenDialogReturns = _ => ["/home/u/a.txt"];
        // an empty path from the save dialog means cancel and comes back as a null value
        shell.Platform.SaveDialogReturns = _ => "";
        shell.Platform.MessageBoxReturns = _ => 1;
        // button 0 was pressed, choice 2 was picked, and the one field holds "typed"
        shell.Platform.FormReturns = _ => new FormAnswer(0, 2, ["typed"]);
        shell.Send(
            """{"op":"dialog.open","id":1,"spec":{"title":"Pick","properties":["openFile","multiSelections"],"filters":[{"name":"Text","extensions":["txt"]}]}}""",
            """{"op":"dialog.save","id":2,"spec":{"defaultPath":"out.txt"}}""",
            """{"op":"dialog.message","id":3,"spec":{"type":"question","message":"Sure?","buttons":["No","Yes"]}}""",
            """{"op":"dialog.form","id":4,"spec":{"title":"Name","fields":[{"label":"Name"}],"buttons":["OK"]}}""");
        var open = (OpenDialogSpec)shell.Platform.Last("OpenDialog")[0]!;
        Assert.Equal(("Pick", "multiSelections", "txt"), (open.Title, open.Properties[1], open.Filters[0].Extensions[0]));
        Assert.Equal("out.txt", ((SaveDialogSpec)shell.Platform.Last("SaveDialog")[0]!).DefaultPath);
        Assert.Equal("Yes", ((MessageSpec)shell.Platform.Last("MessageBox")[0]!).Buttons[1]);
        Assert.Equal("Name", ((FormSpec)shell.Platform.Last("Form")[0]!).Fields[0].Label);

        // each result is matched to its request by the id sent with it
        Assert.Equal("/home/u/a.txt", shell.Result(1).GetProperty("value")[0].GetString());
        Assert.Equal(System.Text.Json.JsonValueKind.Null, shell.Result(2).GetProperty("value").ValueKind);  // cancelled
        Assert.Equal(1, shell.Result(3).GetProperty("value").GetInt32());
        var form = shell.Result(4).GetProperty("value");
        Assert.Equal((0, 2, "typed"), (form.GetProperty("button").GetInt32(), form.GetProperty("choice").GetInt32(),
            form.GetProperty("values")[0].GetString()));
    }
}
