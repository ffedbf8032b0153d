/*
 * Detects whether keyboard focus sits in a text-entry field of a web page, and reports when it
 * leaves one. Question is evaluated once in the page and HasKeys reads its answer. Watch stays
 * installed. In a child frame it forwards Escape presses that nothing handled to the top window.
 * In the top window it posts fieldLeft messages to the WebView2 host, which Left parses.
 */
using System;
using System.Text.Json;

namespace Talvelor.Shell.Core.Windows;

public static class PageFieldFocus
{
    /// <summary>
    /// Focus is followed down through open shadow roots. Button-like input types do not count. A
    /// focused iframe counts, since the parent cannot see focus inside it.
    /// </summary>
    public const string Question = "(() => {\n  let el = document.activeElement;\n  while (el && el.shadowRoot && el.shadowRoot.activeElement) el = el.shadowRoot.activeElement;\n  if (!el) return false;\n  if (el.tagName === 'INPUT') return !/^(button|checkbox|radio|submit|reset|file|image|range|color|hidden)$/i.test(el.type);\n  return el.tagName === 'TEXTAREA' || el.tagName === 'SELECT' || el.tagName === 'IFRAME' || el.isContentEditable;\n})()";

    /// <summary>
    /// Only a change from field to non-field with focus on body or nothing is posted. The removal
    /// observer runs only while a field is focused, so a deleted field is always reported. A plain
    /// blur within 500 ms of a pointerdown is skipped. Focusout is judged after a zero timeout,
    /// once activeElement has settled.
    /// </summary>
    public const string Watch = "(() => {\n  if (window.top !== window) {\n    window.addEventListener('keydown', (event) => {\n      if (event.key !== 'Escape' || event.isComposing) return;\n      setTimeout(() => {\n        if (!event.defaultPrevented) { try { window.top.postMessage({ talvelorFieldEscape: true }, '*'); } catch {} }\n      }, 0);\n    });\n    return;\n  }\n  const post = (frame) => {\n    try { window.chrome.webview.postMessage(JSON.stringify({ c: 'fieldLeft', b: { frame } })); } catch {}\n  };\n  let last;\n  let pointedAt = -Infinity;\n  const isField = (el) => {\n    while (el && el.shadowRoot && el.shadowRoot.activeElement) el = el.shadowRoot.activeElement;\n    if (!el) return false;\n    if (el.tagName === 'INPUT') return !/^(button|checkbox|radio|submit|reset|file|image|range|color|hidden)$/i.test(el.type);\n    return el.tagName === 'TEXTAREA' || el.tagName === 'SELECT' || el.tagName === 'IFRAME' || el.isContentEditable;\n  };\n  const report = (gone) => {\n    const active = document.activeElement;\n    const focused = isField(active);\n    if (focused === last) return;\n    const wasFocused = last;\n    last = focused;\n    // A focused field removed from the page reports no focusout.\n    if (focused) removals.observe(document, { childList: true, subtree: true });\n    else removals.disconnect();\n    const left = wasFocused === true && !focused && (!active || active === document.body)\n      && (gone || performance.now() - pointedAt > 500);\n    if (left) post(false);\n  };\n  const removals = new MutationObserver(() => report(true));\n  const settled = () => setTimeout(() => report(false), 0);\n  document.addEventListener('pointerdown', () => { pointedAt = performance.now(); }, true);\n  document.addEventListener('focusin', () => report(false), true);\n  document.addEventListener('focusout', settled, true);\n  window.addEventListener('blur', settled);\n  window.addEventListener('message', (event) => {\n    if (event.source !== window && event.data && event.data.talvelorFieldEscape === true) post(true);\n  });\n  report(false);\n})();";

    /// <summary>
    /// This matches Watch's JSON.stringify output, which writes c first with no spaces.
    /// </summary>
    private const string LeftPrefix = "{\"c\":\"fieldLeft\"";

    /// <summary>
    /// Any other answer means false, including "false" or an error text.
    /// </summary>
    public static bool HasKeys(string answer) => answer == "true";

    // A fieldLeft report: null when the message is not one or is not valid JSON;
    // true only when its body's `frame` is JSON true.
    public static bool? Left(string message)
    {
        if (!message.StartsWith(LeftPrefix, StringComparison.Ordinal)) return null;
        try
        {
            using var doc = JsonDocument.Parse(message);
            // A missing or non-true frame gives false, not null.
            return doc.RootElement.TryGetProperty("b", out var body)
                   && body.ValueKind == JsonValueKind.Object
                   && body.TryGetProperty("frame", out var frame)
                   && frame.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            // Malformed JSON after a matching prefix is treated like any other message.
            return null;
        }
    }
}
