/*
 * Decides whether keyboard focus should go to the bar's chat input or stay on the hosted web page.
 * When the page's WebView2 holds focus, each of the three async focus methods runs
 * FocusedFieldScript in the page to ask whether a typing field is active, so the input does not
 * take keys from a page field. They share the look state and the web host, and re-read them after
 * awaits because both can change meanwhile.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Core.Windows;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    // Tells whether the page's focused element takes typed keys.
    private const string FocusedFieldScript = "(() => {\n  let el = document.activeElement;\n  while (el && el.shadowRoot && el.shadowRoot.activeElement) el = el.shadowRoot.activeElement;\n  if (!el) return false;\n  if (el.tagName === 'INPUT') return !/^(button|checkbox|radio|submit|reset|file|image|range|color|hidden)$/i.test(el.type);\n  return el.tagName === 'TEXTAREA' || el.tagName === 'SELECT' || el.tagName === 'IFRAME' || el.isContentEditable;\n})()";

    private enum Rest
    {
        Bead,
        Bare,
    }

    private static TappedEventHandler InvokeOnTap(InvokeBorder row) => (_, e) =>
    {
        e.Handled = true;
        row.Invoke();
    };

    /// <summary>
    /// The pin button paints as pinned only when look reports Pinned; a null look counts as
    /// unpinned.
    /// </summary>
    private Action RepaintOf(Grid button) => () =>
        Paint(button, button == pinButton && (look?.Pinned ?? false), Hovered(button));

    private TappedEventHandler AgentEffortsOnTap(InvokeBorder button, SmartBarAgentPicker picker)
    {
        // Each effort becomes a menu entry whose action string is prefixed with "agentPick:".
        void Open() => ShowEfforts(button, picker.Efforts.Select(effort => (effort.Title, effort.Selected, "agentPick:" + effort.Action)));

        return (_, e) =>
        {
            e.Handled = true;
            Open();
        };
    }

    private async void RefocusChatInput(bool frame)
    {
        // After this 150 ms wait, look is read afresh rather than captured before the call.
        await Task.Delay(150);

        var current = look;
        if (current is null || !current.Input || current.Mode != "chat" || current.Small)
            return;

        var root = web.XamlRoot;
        if (root is null || FocusManager.GetFocusedElement(root) != web.Child)
            return;

        // Passing frame as true skips the page probe and refocuses the input directly.
        if (!frame && web.Child is WebView2 view && view.CoreWebView2 is { } core)
        {
            try
            {
                if (PageFieldFocus.HasKeys(await core.ExecuteScriptAsync(FocusedFieldScript)))
                    return;
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidOperationException)
            {
                // A failed script aborts without refocusing, unlike ClaimFocusFromPage, which
                // falls through to FocusInput.
                return;
            }
        }

        // Re-read after the script await; Small is not rechecked here.
        current = look;
        if (current is not null && current.Input && current.Mode == "chat")
            FocusInput();
    }

    private async void ClaimFocusFromPage()
    {
        var root = web.XamlRoot;
        var focused = root is not null ? FocusManager.GetFocusedElement(root) : null;
        // Another TextBox or a different WebView2 keeps its focus.
        if (focused is TextBox || focused is WebView2 other && other != web.Child)
            return;

        if (focused == web.Child && web.Child is WebView2 view && view.CoreWebView2 is { } core)
        {
            try
            {
                if (PageFieldFocus.HasKeys(await core.ExecuteScriptAsync(FocusedFieldScript)))
                    return;
            }
            catch (Exception ex) when (ex is COMException || ex is InvalidOperationException)
            {
            }
        }

        var current = look;
        if (current is not null && current.Input && !current.Running)
            FocusInput();
    }

    private async void RestoreFocus()
    {
        // While an alert is set, root stays null, so focus always goes to the input.
        var root = look?.Alert is null ? web.XamlRoot : null;
        var focused = root is not null ? FocusManager.GetFocusedElement(root) as UIElement : null;

        if (focused is null || focused == input || !Showing(focused))
        {
            FocusInput();
            return;
        }

        if (focused is TextBox || focused is WebView2 && focused != web.Child)
        {
            focused.Focus(FocusState.Programmatic);
            return;
        }

        if (focused is not WebView2 view || view.CoreWebView2 is not { } core)
        {
            FocusInput();
            return;
        }

        var keys = false;
        try
        {
            keys = PageFieldFocus.HasKeys(await core.ExecuteScriptAsync(FocusedFieldScript));
        }
        catch (Exception ex) when (ex is COMException || ex is InvalidOperationException)
        {
        }

        // If focus moved while the script ran, nothing is changed.
        root = web.XamlRoot;
        if (root is null || FocusManager.GetFocusedElement(root) != focused)
            return;

        // A typing field keeps focus on the page; otherwise the input is focused only when
        // HasInput holds.
        if (keys)
            focused.Focus(FocusState.Programmatic);
        else if (HasInput)
            FocusInput();
    }
}
