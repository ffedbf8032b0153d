using System.Text.Json;

namespace Talvelor.Shell.Core.Windows;

/// <summary>
/// Whether the focused element of a page takes typing: text inputs (not
/// buttons, checkboxes, radios and the like), text areas, selects,
/// editable content, and frames.
/// </summary>
public static class PageFieldFocus
{
    /// <summary>
    /// Descends through open shadow roots to the element with focus. An iframe counts as a field.
    /// Non-text input types return false.
    /// </summary>
    public const string Question = """
        (() => {
          let el = document.activeElement;
          while (el && el.shadowRoot && el.shadowRoot.activeElement) el = el.shadowRoot.activeElement;
          if (!el) return false;
          if (el.tagName === 'INPUT') return !/^(button|checkbox|radio|submit|reset|file|image|range|color|hidden)$/i.test(el.type);
          return el.tagName === 'TEXTAREA' || el.tagName === 'SELECT' || el.tagName === 'IFRAME' || el.isContentEditable;
        })()
        """;

    // Posts a fieldLeft message when focus leaves a field for the page body;
    // an Escape pressed inside a frame is relayed up to the top window.
    public const string Watch = """
        (() => {
          if (window.top !== window) {
            window.addEventListener('keydown', (event) => {
              if (event.key !== 'Escape' || event.isComposing) return;
              setTimeout(() => {
                if (!event.defaultPrevented) { try { window.top.postMessage({ talvelorFieldEscape: true }, '*'); } catch {} }
              }, 0);
            });
            return;
          }
          const post = (frame) => {
            try { window.chrome.webview.postMessage(JSON.stringify({ c: 'fieldLeft', b: { frame } })); } catch {}
          };
          let last;
          let pointedAt = -Infinity;
          const isField = (el) => {
            while (el && el.shadowRoot && el.shadowRoot.activeElement) el = el.shadowRoot.activeElement;
            if (!el) return false;
            if (el.tagName === 'INPUT') return !/^(button|checkbox|radio|submit|reset|file|image|range|color|hidden)$/i.test(el.type);
            return el.tagName === 'TEXTAREA' || el.tagName === 'SELECT' || el.tagName === 'IFRAME' || el.isContentEditable;
          };
          const report = (gone) => {
            const active = document.activeElement;
            const focused = isField(active);
            if (focused === last) return;
            const wasFocused = last;
            last = focused;
            // A focused field removed from the page reports no focusout.
            if (focused) removals.observe(document, { childList: true, subtree: true });
            else removals.disconnect();
            const left = wasFocused === true && !focused && (!active || active === document.body)
              && (gone || performance.now() - pointedAt > 500);
            if (left) post(false);
          };
          const removals = new MutationObserver(() => report(true));
          const settled = () => setTimeout(() => report(false), 0);
          document.addEventListener('pointerdown', () => { pointedAt = performance.now(); }, true);
          document.addEventListener('focusin', () => report(false), true);
          document.addEventListener('focusout', settled, true);
          window.addEventListener('blur', settled);
          window.addEventListener('message', (event) => {
            if (event.source !== window && event.data && event.data.talvelorFieldEscape === true) post(true);
          });
          report(false);
        })();
        """;

    /// <summary>
    /// Matches JSON.stringify output from Watch, where c is written first. A message with other key
    /// order or spacing is not recognised.
    /// </summary>
    private const string LeftPrefix = "{\"c\":\"fieldLeft\"";

    /// <summary>
    /// The script result arrives as JSON text; only "true" counts, and false, null or an error text
    /// give false.
    /// </summary>
    public static bool HasKeys(string answer) => answer == "true";

    /// null for any other message; otherwise whether a frame's Escape sent it
    public static bool? Left(string message)
    {
        // Cheap prefix test before parsing, so other messages cost no parse.
        if (!message.StartsWith(LeftPrefix, System.StringComparison.Ordinal)) return null;
        try
        {
            using var doc = JsonDocument.Parse(message);
            // {"c":"fieldLeft","b":{"frame":true}} gives true. A missing b, a non-object b, or a
            // non-true frame gives false, not null.
            return doc.RootElement.TryGetProperty("b", out var b) && b.ValueKind == JsonValueKind.Object
                && b.TryGetProperty("frame", out var frame) && frame.ValueKind == JsonValueKind.True;
        }
        catch (JsonException) { return null; }
    }
}
