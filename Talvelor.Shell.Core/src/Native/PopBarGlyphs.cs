/*
 * Maps icon names to factories that build vector glyphs from SVG path data, plus two helpers for
 * SVG files and markup. A caller asks Glyph for a name and a dark flag; the matching factory runs
 * on every call, so each lookup gets a newly built glyph, and the flag only changes the colours of
 * the theme-aware entries. The factories assemble parts from path strings made by Circle, Rect,
 * Line, Poly and Sparkle, and most of them pass those strings through Normalize. Lucide and
 * Stroked wrap a list of paths into a square glyph with one shared stroke width. IsTemplate and
 * Whiten work on icon file names and raw SVG text and do not touch the table. The table's lambdas
 * read ReadBars, DoodleArrow and KbLines only when they are invoked, so those fields being
 * declared after Table does not matter.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Talvelor.Shell.Core.Native;

/// <summary>
/// Native PopBar glyph library: named vector icons shared by the PopBar and island
/// surfaces. Lucide icons are drawn on a 24-unit canvas with a 1.9 stroke.
/// </summary>
public static class PopBarGlyphs
{
    /// <summary>Template icon: a file name of the form "*.template.ext".</summary>
    public static bool IsTemplate(string icon) => TemplateIcon.IsMatch(icon);

    /// <summary>
    /// Matches ".template." followed by letters or digits at the end of the name, optionally
    /// followed by a query or fragment that starts with ? or #. For example "mic.template.svg" and
    /// "mic.TEMPLATE.png?v=2" match, while "mic.svg" and "template.svg" (no dot before "template")
    /// do not.
    /// </summary>
    static readonly Regex TemplateIcon = new(@"\.template\.[a-z0-9]+(?:[?#].*)?$", RegexOptions.IgnoreCase);

    /// <summary>Repaints black fills and strokes white; a root &lt;svg&gt; without its own
    /// fill gets a white fill.</summary>
    public static string Whiten(string svg)
    {
        // Covers both attribute syntax (fill="…" or fill='…') and CSS declarations (stroke: …),
        // and keeps the name and separator groups so that only the colour value changes. For
        // example fill="#000" becomes fill="#fff" and "stroke: black" becomes "stroke: #fff".
        // #000000 is listed before #000 because alternation is tried in order; with the reverse
        // order a six-digit black would be cut after three digits. currentColor is also repainted,
        // so inherited colour turns white too.
        var result = Regex.Replace(svg, @"\b(fill|stroke)\s*(=\s*[""']|:\s*)(#000000|#000|black|currentColor|rgb\(\s*0\s*,\s*0\s*,\s*0\s*\))",
            m => m.Groups[1].Value + m.Groups[2].Value + "#fff", RegexOptions.IgnoreCase);
        // Looks at the first opening <svg> tag only, and does so after the replacement above. A
        // root that already had fill="#000" now carries fill="#fff" and so counts as having its
        // own fill.
        var root = Regex.Match(result, @"<svg\b[^>]*>", RegexOptions.IgnoreCase);
        // The \s before "fill" means a data-fill= attribute or a fill-opacity property in a style
        // does not count as a fill, but any attribute written exactly as fill= does.
        if (root.Success && !Regex.IsMatch(root.Value, @"\sfill\s*=", RegexOptions.IgnoreCase))
            result = result.Insert(root.Index + "<svg".Length, " fill=\"#fff\"");
        // When there is no <svg> tag, the result has only the colour replacements.
        return result;
    }

    /// <summary>
    /// The keys are the table's own keys and use the dictionary's default ordinal, case-sensitive
    /// comparison, so Glyph("Copy") returns null even though "copy" exists. The enumeration order
    /// is not something callers should rely on.
    /// </summary>
    public static IReadOnlyCollection<string> Names => Table.Keys;

    /// <summary>Returns the glyph for a native icon name, or null for unknown names.</summary>
    public static PopBarGlyph? Glyph(string name, bool dark) =>
        Table.TryGetValue(name, out var build) ? build(dark) : null;

    /// <summary>
    /// Each value is a factory that takes the dark flag; entries that ignore the theme name the
    /// parameter _. Lucide entries share the 24-unit canvas and 1.9 stroke, while the hand-drawn
    /// entries use their own 8–16 unit canvases, stroke widths and Fit values. Where the Fit of a
    /// Lucide or Stroked glyph needs changing, a with expression copies the glyph with the new Fit
    /// instead of building it by hand.
    /// </summary>
    static readonly Dictionary<string, Func<bool, PopBarGlyph>> Table = new()
    {
        // ---- PopBar-specific glyphs (the original icon set) ----
        ["ask_ai"] = _ => Lucide("M7.9 20A9 9 0 1 0 4 16.1L2 22Z", "M9.09 9a3 3 0 0 1 5.83 1c0 2-3 3-3 3", "M12 17h.01"),
        ["save_to_knowledge_base"] = _ => Lucide("m19 21-7-4-7 4V5a2 2 0 0 1 2-2h10a2 2 0 0 1 2 2v16z", Line(12, 7, 12, 13), Line(15, 10, 9, 10)),
        ["ask_knowledge_base"] = _ => Lucide("M12 7v14", "M16 12h2", "M16 8h2", "M3 18a1 1 0 0 1-1-1V4a1 1 0 0 1 1-1h5a4 4 0 0 1 4 4 4 4 0 0 1 4-4h5a1 1 0 0 1 1 1v13a1 1 0 0 1-1 1h-6a3 3 0 0 0-3 3 3 3 0 0 0-3-3z", "M6 12h2", "M6 8h2"),
        ["convert_prices"] = _ => Lucide(Circle(8, 8, 6), "M18.09 10.37A6 6 0 1 1 10.34 18", "M7 6h1v4", "m16.71 13.88.7.71-2.82 2.82"),
        ["draft_reply"] = _ => Lucide(Poly("9 17 4 12 9 7"), "M20 18v-2a4 4 0 0 0-4-4H4"),
        ["explain_code"] = _ => Lucide(Poly("16 18 22 12 16 6"), Poly("8 6 2 12 8 18")),
        ["translate"] = _ => Lucide("m5 8 6 6", "m4 14 6-6 2-3", "M2 5h12", "M7 2h1", "m22 22-5-10-5 10", "M14 18h6"),
        ["summarize"] = _ => Lucide("m3 10 2.5-2.5L3 5", "m3 19 2.5-2.5L3 14", "M10 6h11", "M10 12h11", "M10 18h11"),
        ["read_aloud"] = _ => Lucide("M11 4.702a.705.705 0 0 0-1.203-.498L6.413 7.587A1.4 1.4 0 0 1 5.416 8H3a1 1 0 0 0-1 1v6a1 1 0 0 0 1 1h2.416a1.4 1.4 0 0 1 .997.413l3.383 3.384A.705.705 0 0 0 11 19.298z", "M16 9a5 5 0 0 1 0 6", "M19.364 18.364a9 9 0 0 0 0-12.728"),
        ["fix_spelling"] = _ => Lucide("m6 16 6-12 6 12", "M8 12h8", "m16 20 2 2 4-4"),
        ["screen_doodle"] = _ => Lucide("M12 20h9", "M16.376 3.622a1 1 0 0 1 3.002 3.002L7.368 18.635a2 2 0 0 1-.855.506l-2.872.838a.5.5 0 0 1-.62-.62l.838-2.872a2 2 0 0 1 .506-.854z"),
        ["terminal"] = _ => Lucide(Poly("4 17 10 11 4 5"), Line(12, 19, 20, 19)),
        ["sparkles"] = _ => Lucide("M11.017 2.814a1 1 0 0 1 1.966 0l1.051 5.558a2 2 0 0 0 1.594 1.594l5.558 1.051a1 1 0 0 1 0 1.966l-5.558 1.051a2 2 0 0 0-1.594 1.594l-1.051 5.558a1 1 0 0 1-1.966 0l-1.051-5.558a2 2 0 0 0-1.594-1.594l-5.558-1.051a1 1 0 0 1 0-1.966l5.558-1.051a2 2 0 0 0 1.594-1.594z", "M20 2v4", "M22 4h-4", Circle(4, 20, 2)),

        // ---- Lucide icons (flat, stroked to match section heroes) ----
        ["workflow"] = _ => Lucide(Circle(12, 5, 2.5), Circle(5, 18, 2.5), Circle(19, 18, 2.5),
            Line(10.8, 7.2, 6.3, 15.8), Line(13.2, 7.2, 17.7, 15.8), Line(7.5, 18, 16.5, 18)),
        // Sidebar toggle: tinted detail pane, frame and divider.
        ["sidebar"] = dark => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Rect(14.5, 4.5, 6.5, 15, 0), 0, null, PopBarPaint.Solid(dark ? Argb(0.55, 91, 140, 255) : Argb(0.4, 37, 99, 235))),
            new(Rect(3, 4.5, 18, 15, 3), 1.9, null, null),
            new(Line(14.5, 4.5, 14.5, 19.5), 1.9, null, null),
        }),
        // Search: circle + short handle, stroke 1.64.
        ["magnifier"] = _ => new PopBarGlyph(16, 16, new PopBarGlyphPart[]
        {
            new(Circle(6.8, 6.8, 5), 1.64, null, null),
            new("M10.6 10.6 L14.5 14.5", 1.7, null, null),
        }, Fit: 1.13),
        // Copy: 1.2pt strokes; front and back sheet.
        ["copy"] = _ => new PopBarGlyph(16, 16, new PopBarGlyphPart[]
        {
            new(Rect(5.2, 5.2, 9, 9, 2), 1.2, null, null),
            new("M10.8 3.2 V3 A1.8 1.8 0 0 0 9 1.2 H3 A1.8 1.8 0 0 0 1.2 3 V9 A1.8 1.8 0 0 0 3 10.8 H3.2", 1.2, null, null),
        }, Fit: 1.5),
        // Copied state: the green tick.
        ["copied"] = dark => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new("M2.5 7.4 L5.6 10.4 L11.6 3.6", 1.52,
                PopBarPaint.Solid(dark ? Argb(1.0, 89, 212, 153) : Argb(1.0, 30, 150, 96)), null),
        }),
        // Arrow up-right with a 1.28pt stroke at 12pt.
        ["arrowUpRight"] = _ => new PopBarGlyph(12, 12, new PopBarGlyphPart[]
        {
            new("M3 9 L9 3 M4.2 3 H9 V7.8", 1.28, null, null),
        }, 0.7, false, null, 0.83),
        // Plus sign at 12pt: the "add action" button.
        ["plus"] = _ => new PopBarGlyph(12, 12, new PopBarGlyphPart[]
        {
            new("M6 1.8 V10.2 M1.8 6 H10.2", 1.45, null, null),
        }),
        // Pencil at 14pt stroke 1.24.
        ["pencil"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new("M9.4 2.2 L11.8 4.6 L5 11.4 L2.2 11.8 L2.6 9 Z", 1.24, null, null),
        }, Fit: 1.18),
        // Sliders at 14pt stroke 1.07: toggle dots filled with the surface colour.
        ["sliders"] = dark =>
        {
            // One paint instance is built per call and shared by both dots, so the light and dark
            // surface colours change together.
            var fill = PopBarPaint.Solid(dark ? Argb(1.0, 40, 40, 44) : Argb(1.0, 0xFC, 0xFC, 0xFD));
            // Each dot's centre sits on one of the two lines: (5,4) on the line at y=4 and (9,10)
            // on the line at y=10. The dots come after the lines in the parts array.
            return new PopBarGlyph(14, 14, new PopBarGlyphPart[]
            {
                new("M2 4 H12 M2 10 H12", 1.07, null, null),
                new(Circle(5, 4, 1.7), 1.07, null, fill),
                new(Circle(9, 10, 1.7), 1.07, null, fill),
            }, Fit: 1.22);
        },
        // Layers at 14pt stroke 0.94: select mode and All actions.
        ["stack"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new(Rect(1.5, 4, 8.5, 8.5, 2), 0.94, null, null),
            new("M4 2.2 A1.4 1.4 0 0 1 5.3 1.5 H11 A1.5 1.5 0 0 1 12.5 3 V8.7 A1.4 1.4 0 0 1 11.8 10", 0.94, null, null),
            new("M5.75 6.2 V10.3 M3.7 8.25 H7.8", 0.94, null, null),
        }, Fit: 1.55),
        // Puzzle piece at 14pt stroke 1: Ask Plugins in Chat.
        ["puzzle"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new("M2.2 4.6 H5.2 A1.4 1.4 0 1 1 7.8 4.6 H9.6 V6.6 A1.4 1.4 0 1 1 9.6 9.2 V12 H2.2 Z", 1, null, null),
        }, Fit: 1.45),
        // Globe at 14pt: Web Search chip.
        ["globe"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new(Circle(7, 7, 5.6), 1.26, null, null),
            new("M1.4 7 H12.6 M7 1.4 C5 3.2 5 10.8 7 12.6 M7 1.4 C9 3.2 9 10.8 7 12.6", 0.96, null, null),
        }, Fit: 1.22),
        // Remove circle at 14pt stroke 1.26: Settings remove-action button.
        ["minusCircle"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new(Circle(7, 7, 5.6), 1.26, null, null),
            new("M4.4 7 H9.6", 1.26, null, null),
        }, Fit: 1.22),
        // Power at 14pt stroke 1.2: Settings extension state toggle.
        ["power"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new("M7 1.5 V6.5", 1.2, null, null),
            new("M4.2 3.4 A4.9 4.9 0 1 0 9.8 3.4", 1.2, null, null),
        }, Fit: 1.29),
        // Reload at 14pt stroke 1.2: Settings reset button.
        ["reset"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new("M2.6 6.6 A4.6 4.6 0 1 0 4 3.4", 1.2, null, null),
            new("M1.8 1.8 V4.6 H4.6", 1.2, null, null),
        }, Fit: 1.27),
        // Filled play triangle at 12pt.
        ["play"] = _ => new PopBarGlyph(12, 12, new PopBarGlyphPart[]
        {
            new("M3.4 1.9 L10 6 L3.4 10.1 Z", 1.2, null, null, FillInk: true),
        }, Fit: 1.25),
        // Reload at 14pt stroke 1.3: translation retry button.
        ["retry"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new("M11.4 6.6 A4.6 4.6 0 1 1 10 3.4", 1.3, null, null),
            new("M12.2 1.8 V4.6 H9.4", 1.3, null, null),
        }, Fit: 1.22),
        ["wand"] = _ => Lucide("m21.64 3.64-1.28-1.28a1.21 1.21 0 0 0-1.72 0L2.36 18.64a1.21 1.21 0 0 0 0 1.72l1.28 1.28a1.2 1.2 0 0 0 1.72 0L21.64 5.36a1.2 1.2 0 0 0 0-1.72", "m14 7 3 3", "M5 6v4", "M19 14v4", "M10 2v2", "M7 8H3", "M21 16h-4", "M11 3H9"),
        // Toast success.
        ["check_circle"] = _ => Lucide(Circle(12, 12, 10), "m9 12 2 2 4-4") with { Fit = 1.18 },
        // Toast/banner warning.
        ["warning"] = _ => Lucide("m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3", "M12 9v4", "M12 17h.01") with { Fit = 1.15 },
        // Quote (Copy as Markdown quick key): 1.3pt stroke.
        ["quote"] = _ => new PopBarGlyph(12, 12, new PopBarGlyphPart[]
        {
            new("M1.6 2 V10", 1.3, null, null),
            new("M4.6 3 H10.5 M4.6 6 H10.5 M4.6 9 H8.4", 1.0, null, null),
        }, Fit: 1.13),
        // List lines (Copy as Plain Text quick key).
        ["lines"] = _ => new PopBarGlyph(12, 12, new PopBarGlyphPart[]
        {
            new("M0.1 3 H11.9 M0.1 6 H11.9 M0.1 9 H11.9", 1.22, null, null),
        }),
        // Return key label.
        ["ret"] = _ => new PopBarGlyph(10, 10, new PopBarGlyphPart[]
        {
            new("M8.5 1.5 V5 H2 M4.2 2.8 L2 5 L4.2 7.2", 1.1, null, null),
        }, Fit: 1.3),
        // Activation-bar settings gear: 8 teeth + hub hole, 2.04pt stroke @24.
        ["gear"] = _ => Stroked(24, 2.04,
            "M10.25 4.71 L10.69 2.25 L13.31 2.25 L13.75 4.71 L15.92 5.61 L17.97 4.18 L19.82 6.03 L18.39 8.08 L19.29 10.25 L21.75 10.69 L21.75 13.31 L19.29 13.75 L18.39 15.92 L19.82 17.97 L17.97 19.82 L15.92 18.39 L13.75 19.29 L13.31 21.75 L10.69 21.75 L10.25 19.29 L8.08 18.39 L6.03 19.82 L4.18 17.97 L5.61 15.92 L4.71 13.75 L2.25 13.31 L2.25 10.69 L4.71 10.25 L5.61 8.08 L4.18 6.03 L6.03 4.18 L8.08 5.61 Z",
            Circle(12, 12, 2.88)) with { Fit = 1.20 },
        // Arrow to the left line, weight 1.5.
        ["toLeftLine"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new("M2 2 V12 M12.5 7 H5 M8 4 L5 7 L8 10", 1.5, null, null),
        }, Fit: 1.15),
        // Check (settings rows + dialogs).
        ["check"] = _ => new PopBarGlyph(12, 12, new PopBarGlyphPart[]
        {
            new("M2 6.4 L4.8 9.2 L10 3", 1.39, null, null),
        }, Fit: 1.25),
        ["chevronDown"] = _ => new PopBarGlyph(12, 12, new PopBarGlyphPart[]
        {
            new("M2.5 4.5 L6 8 L9.5 4.5", 1.35, null, null),
        }, Fit: 1.33),
        // Picker submenus.
        ["chevronRight"] = _ => new PopBarGlyph(12, 12, new PopBarGlyphPart[]
        {
            new("M4.5 2.5 L8 6 L4.5 9.5", 1.44, null, null),
        }, Fit: 1.21),
        // Mirror of chevronRight.
        ["chevronLeft"] = _ => new PopBarGlyph(12, 12, new PopBarGlyphPart[]
        {
            new("M7.5 2.5 L4 6 L7.5 9.5", 1.44, null, null),
        }, Fit: 1.21),
        // Close/clear cross.
        ["x"] = _ => new PopBarGlyph(8, 8, new PopBarGlyphPart[]
        {
            new("M1.5 1.5 L6.5 6.5 M6.5 1.5 L1.5 6.5", 1.25, null, null),
        }, Fit: 1.0),
        ["clock"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new(Circle(7, 7, 5.6), 1.29, null, null),
            new("M7 3.8 V7.2 L9.2 8.6", 1.29, null, null),
        }, Fit: 1.25),
        // Send arrow for the chat input.
        ["arrowUp"] = _ => new PopBarGlyph(14, 14, new PopBarGlyphPart[]
        {
            new("M7 12 V2.4 M2.8 6.4 L7 2.2 L11.2 6.4", 1.85, null, null),
        }, Fit: 1.1),
        ["spinner"] = _ => new PopBarGlyph(16, 16, new PopBarGlyphPart[]
        {
            new(Circle(8, 8, 6), 2, null, null, Opacity: 0.2),
            new("M14 8 A6 6 0 0 0 8 2", 2, null, null),
        }, 0.7, true),
        // Toast badges: solid discs with a white mark.
        ["toastOk"] = _ => new PopBarGlyph(16, 16, new PopBarGlyphPart[]
        {
            new(Circle(8, 8, 8), 0, null, PopBarPaint.Solid(Argb(1, 0x34, 0xC7, 0x59))),
            new("M4.6 8.3 L7 10.6 L11.4 5.6", 1.8, PopBarPaint.Solid(0xFFFFFFFF), null),
        }),
        ["toastError"] = _ => new PopBarGlyph(16, 16, new PopBarGlyphPart[]
        {
            new(Circle(8, 8, 8), 0, null, PopBarPaint.Solid(Argb(1, 0xFF, 0x95, 0x00))),
            new("M8 4.2 V8.8", 1.8, PopBarPaint.Solid(0xFFFFFFFF), null),
            new(Circle(8, 11.4, 1.05), 0, null, PopBarPaint.Solid(0xFFFFFFFF)),
        }),

        // Translate bar actions: read aloud (speaker + bars) and doodle (arrow + loop).
        ["readAloudBar"] = dark => ReadAloud(dark),
        ["doodleBar"] = dark =>
        {
            // LIGHT #FF806E / #DE3A2C; DARK #FFC9C0 / #FF7A68.
            var ink = dark ? new PopBarPaint(Argb(1, 255, 201, 192), Argb(1, 255, 122, 104), true)
                           : new PopBarPaint(Argb(1, 255, 128, 110), Argb(1, 222, 58, 44), true);
            // The canvas is 38 by 16, wider than it is tall, to fit the arrow on the left and the
            // loop on the right.
            const double w = 38, h = 16;
            // Every stroke of the doodle uses this one opacity value, so changing it here changes
            // all three parts at once.
            const double tone = 1;
            // The two arrow parts (the shaft and the head) share the DoodleArrow replay tracks so
            // that they move together. The loop is built with the positional constructor and has
            // its own single "draw" track, not DoodleArrow.
            var parts = new[]
            {
                new PopBarGlyphPart("M1.5 13.5 C5 13.2 9 11.6 13.2 8.6", 2, ink, null, Opacity: tone, Replay: DoodleArrow),
                new PopBarGlyphPart("M9.2 8.3 L13.2 8.6 L12.2 12.5", 2, ink, null, Opacity: tone, Replay: DoodleArrow),
                new PopBarGlyphPart("M32.5 3.4 C28.6 1.2 20.6 2.4 19.4 6.8 C18.3 11 24.4 14.4 29.6 13.6 C34.8 12.8 37.4 8.8 35.6 5.4 C34.4 3.2 31 1.9 27.6 2.3",
                    2, ink, null, false, tone, null, 0, 0, new[]
                    {
                        new PopBarTrack("draw", 0d, new[] { new PopBarFrame(0, 100, "linear"), new PopBarFrame(1, 450, "draw") }),
                    }, 50.2),
            };
            // Only the sixth argument depends on the theme (0.55 dark, 0.8 light). ReadAloud's
            // bars and saveKbBar use the same pair.
            return new PopBarGlyph(w, h, parts, 1, false, dark ? 0.55 : 0.8, 1);
        },
        // Save to Knowledge Base: three lines plus a lifting tag over a rear sheet.
        ["saveKbBar"] = dark =>
        {
            // LIGHT #14B8A6 / #0F766E; DARK #99F6E4 / #2DD4BF.
            var teal = dark ? new PopBarPaint(Argb(1, 153, 246, 228), Argb(1, 45, 212, 191), true)
                            : new PopBarPaint(Argb(1, 20, 184, 166), Argb(1, 15, 118, 110), true);
            // The canvas is 34 by 16; the three lines take the left side and the tag and rear
            // sheet take the right side from x=18.5.
            const double w = 34, h = 16;
            // Five parts. The three lines share the KbLines tracks; the tag diamond has its own y
            // and opacity tracks, starting at -4 and 0; the rear sheet has no replay and stays
            // still.
            var parts = new[]
            {
                new PopBarGlyphPart("M1.5 3.5 L11 3.5", 1.8, teal, null, Replay: KbLines),
                new PopBarGlyphPart("M1.5 8 L13 8", 1.8, teal, null, Replay: KbLines),
                new PopBarGlyphPart("M1.5 12.5 L8.5 12.5", 1.8, teal, null, Replay: KbLines),
                new PopBarGlyphPart("M25.5 1.5 L32.5 5.5 L25.5 9.5 L18.5 5.5 Z", 1.8, teal, null, Replay: new[]
                {
                    new PopBarTrack("y", -4d, new[] { new PopBarFrame(-4, 120, "linear"), new PopBarFrame(0.8, 220, "inOut"), new PopBarFrame(0, 140, "inOut") }),
                    new PopBarTrack("opacity", 0d, new[] { new PopBarFrame(0, 120, "linear"), new PopBarFrame(1, 160, "out") }),
                }),
                new PopBarGlyphPart("M18.5 10 L25.5 14 L32.5 10", 1.8, teal, null), // rear sheet, steady
            };
            // Same trailing arguments as doodleBar, so the two bar glyphs differ only in their
            // parts and canvas width.
            return new PopBarGlyph(w, h, parts, 1, false, dark ? 0.55 : 0.8, 1);
        },
        // Island detail leading icons.
        ["island_new_chat"] = dark => Stroked(24, 2.4,
            "M12 3H6.5a3.5 3.5 0 0 0-3.5 3.5v11a3.5 3.5 0 0 0 3.5 3.5h11a3.5 3.5 0 0 0 3.5-3.5v-5.5",
            "M18.375 2.625a1 1 0 0 1 3 3l-9.013 9.014a2 2 0 0 1-.853.505l-2.873.84a.5.5 0 0 1-.62-.62l.84-2.873a2 2 0 0 1 .506-.852z"),
        // Home: roof line, filled house body with a door cut-out, chimney.
        ["island_home"] = dark => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("M2 12.6 L12 3.2 L22 12.6"), 2.5, null, null),
            new(Normalize("M12 6.9 L19.3 13.6 V20.7 A1.8 1.8 0 0 1 17.5 22.5 H6.5 A1.8 1.8 0 0 1 4.7 20.7 V13.6 Z M9.5 15.3 V21 H14.5 V15.3 Z"), 0, null, null, FillInk: true),
            new(Normalize("M18.1 4.4 V7.5"), 2.2, null, null),
        }),
        ["island_history"] = dark => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("M4.2 11 A9.3 9.3 0 1 1 8 19.7"), 2.3, null, null),
            new(Normalize("M1.1 10.8 H7.3 L4.2 14.8 Z"), 1, null, null, FillInk: true),
            new(Normalize("M13.1 6.5 V12.3 L16.6 15.9"), 1.9, null, null),
        }),
        // Settings gear: 8 teeth plus the hub hole.
        ["island_settings"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("M9.72 3.40 L9.78 0.82 L14.22 0.82 L14.28 3.40 L16.47 4.30 L18.33 2.52 L21.48 5.67 L19.70 7.53 L20.60 9.72 L23.18 9.78 L23.18 14.22 L20.60 14.28 L19.70 16.47 L21.48 18.33 L18.33 21.48 L16.47 19.70 L14.28 20.60 L14.22 23.18 L9.78 23.18 L9.72 20.60 L7.53 19.70 L5.67 21.48 L2.52 18.33 L4.30 16.47 L3.40 14.28 L0.82 14.22 L0.82 9.78 L3.40 9.72 L4.30 7.53 L2.52 5.67 L5.67 2.52 L7.53 4.30 Z M16.55 12 A4.55 4.55 0 1 1 7.45 12 A4.55 4.55 0 1 1 16.55 12 Z"), 1.2, null, null, FillInk: true),
        }),
        ["island_share"] = _ => Stroked(24, 2.5,
            "M8 8.5 H7.6 A3.2 3.2 0 0 0 4.35 11.7 V19.5 A3.2 3.2 0 0 0 7.6 22.75 H16.4 A3.2 3.2 0 0 0 19.65 19.5 V11.7 A3.2 3.2 0 0 0 16.4 8.5 H16",
            "M12 15.4 V1.4", "M8.4 4.8 L12 1.2 L15.6 4.8"),
        // Sidebar: framed pane with a divider and three list dashes in the detail column.
        ["island_sidebar"] = dark => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("M5 3.5 H19 A3.2 3.2 0 0 1 22.2 6.7 V17.3 A3.2 3.2 0 0 1 19 20.5 H5 A3.2 3.2 0 0 1 1.8 17.3 V6.7 A3.2 3.2 0 0 1 5 3.5 Z"), 2.4, null, null),
            new(Normalize("M15 3.5 V20.5"), 2.4, null, null),
            new(Normalize("M17.8 7.6 H19.6"), 1.6, null, null),
            new(Normalize("M17.8 10.8 H19.6"), 1.6, null, null),
            new(Normalize("M17.8 14 H19.6"), 1.6, null, null),
        }),
        // Open in chat window: two opposing expand corners.
        ["island_open_in_chat_window"] = _ => Stroked(24, 2.67,
            "M2.55 9.4 V3.2 H9.2", "M2.55 3.2 L10.1 10.2", "M21.45 14.6 V20.8 H14.8", "M21.45 20.8 L13.9 13.8"),
        ["island_avatar"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("M15.1 2.4 A2.4 2.4 0 1 1 10.3 2.4 A2.4 2.4 0 1 1 15.1 2.4 Z"), 0, null, null, FillInk: true),
            new(Normalize("M7.6 .9 L8 6 Q8.2 7.8 10.3 7.9"), 1.5, null, null),
            new(Normalize("M10.3 7.1 H15.6 V15.4 H10.3 Z"), 0, null, null, FillInk: true),
            new(Normalize("M15 7.85 Q16.6 7.85 16.6 9.5 V14.8"), 1.5, null, null),
            new(Normalize("M11.3 15 V23"), 2, null, null), new(Normalize("M14.3 15 V23"), 2, null, null),
        }),
        ["island_send"] = _ => Stroked(24, 2.2,
            "M14.536 21.686a.5.5 0 0 0 .937-.024l6.5-19a.496.496 0 0 0-.635-.635l-19 6.5a.5.5 0 0 0-.024.937l7.93 3.18a2 2 0 0 1 1.112 1.11z",
            "m21.854 2.147-10.94 10.939"),
        ["island_more"] = _ => new PopBarGlyph(24, 24, Enumerable.Range(0, 3)
            .Select(i => new PopBarGlyphPart(Normalize(Circle(3.2 + i * 8.8, 12, 2.9)), 0, null, null, FillInk: true)).ToArray()),
        // Quick capture: four viewfinder corners around a filled camera.
        ["island_quickCapture"] = dark => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("M2 7.6 V6 A3.2 3.2 0 0 1 5.2 2.75 H7.2"), 2.6, null, null),
            new(Normalize("M16.8 2.75 H18.8 A3.2 3.2 0 0 1 22 6 V7.6"), 2.6, null, null),
            new(Normalize("M22 16.4 V18 A3.2 3.2 0 0 1 18.8 21.25 H16.8"), 2.6, null, null),
            new(Normalize("M7.2 21.25 H5.2 A3.2 3.2 0 0 1 2 18 V16.4"), 2.6, null, null),
            new(Normalize("M7.2 8.4 H9.2 L10 7 H14 L14.8 8.4 H16.8 A1.6 1.6 0 0 1 18.4 10 V15.4 A1.6 1.6 0 0 1 16.8 17 H7.2 A1.6 1.6 0 0 1 5.6 15.4 V10 A1.6 1.6 0 0 1 7.2 8.4 Z M14.6 12.6 A2.6 2.6 0 1 1 9.4 12.6 A2.6 2.6 0 1 1 14.6 12.6 Z"), 0, null, null, FillInk: true),
        }, Fit: 1.136),
        // Voice note: filled microphone with stand.
        ["island_voiceNote"] = dark => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("M12 1 A4 4 0 0 1 16 5 V11.4 A4 4 0 0 1 8 11.4 V5 A4 4 0 0 1 12 1 Z"), 0, null, null, FillInk: true),
            new(Normalize("M5.9 10 V11.6 A6.1 6.1 0 0 0 18.1 11.6 V10"), 2.2, null, null),
            new(Normalize("M12 18.2 V22.6"), 2.2, null, null),
            new(Normalize("M8.4 22.8 H15.6"), 2.2, null, null),
        }, Fit: 1.236),
        // Connections: device outline with two short bars.
        ["island_connections"] = dark => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize(Rect(6, 1.5, 12, 21, 2.6)), 2.5, null, null),
            new(Normalize("M10.2 5.3 H13.8"), 1.7, null, null),
            new(Normalize("M9.9 19 H14.1"), 1.7, null, null),
        }, Fit: 1.2),
        // Actions sparkle: one large filled star and two smaller companions.
        ["island_sparkles"] = dark => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Sparkle(13.6, 15.2, 8.4), 0.5, null, null, FillInk: true),
            new(Sparkle(6.4, 8, 4.4), 0.5, null, null, FillInk: true),
            new(Sparkle(11.6, 2.7, 2.4), 0.5, null, null, FillInk: true),
        }, Fit: 1.13),
        // Media picker: rounded image frame with a filled landscape and sun.
        ["island_photo"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("M5.2 4.45 H18.8 A3 3 0 0 1 21.8 7.45 V16.55 A3 3 0 0 1 18.8 19.55 H5.2 A3 3 0 0 1 2.2 16.55 V7.45 A3 3 0 0 1 5.2 4.45 Z"), 1.96, null, null),
            new(Normalize("M2.4 18.6 V17 L8.2 12 L11.9 15 L15.8 11 L21.6 16 V18.6 Z"), 0.6, null, null, FillInk: true),
            new(Normalize("M9.2 9 A1.6 1.6 0 1 1 6 9 A1.6 1.6 0 1 1 9.2 9 Z"), 0, null, null, FillInk: true),
        }),
        // Doodle: a freehand scribble in three tapering strokes.
        ["island_doodle"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("M3.4 14.25 L11.3 6.65 Q14.8 3.4 16.2 5.2"), 3, null, null),
            new(Normalize("M16.2 5.2 Q17.2 7 11.3 13.2 Q7.6 17.4 8.4 18.6 Q9.6 19.6 14.8 14.5"), 2.4, null, null),
            new(Normalize("M14.8 14.5 Q17.5 11.2 18.3 12.4 Q18.6 14 17.4 16.4 Q17.2 18 19.2 16.8 Q20.6 16.4 21.4 18.1"), 1.9, null, null),
        }),
        // Terminal: window + prompt + cursor.
        ["island_terminal"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize(Rect(1.6, 4.3, 20.8, 15.4, 2.8)), 2.3, null, null),
            new(Normalize("M5.6 8 L9 10.3 L5.6 12.6"), 1.9, null, null),
            new(Normalize("M10.8 13.2 H14.4"), 1.9, null, null),
        }, Fit: 1.29),
        // Workflow: three connected circles joined by dotted links.
        ["island_workflow"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Circle(2.455, 5.35, 3.09), 2.55, null, null), new(Circle(21.545, 5.35, 3.09), 2.55, null, null), new(Circle(12, 18.65, 3.09), 2.55, null, null),
            new(Circle(8.86, 5.35, 0.98), 0, null, null, FillInk: true), new(Circle(12, 5.35, 0.98), 0, null, null, FillInk: true),
            new(Circle(15.14, 5.35, 0.98), 0, null, null, FillInk: true), new(Circle(5.45, 10.8, 0.98), 0, null, null, FillInk: true),
            new(Circle(7.91, 13.42, 0.98), 0, null, null, FillInk: true), new(Circle(18.55, 10.8, 0.98), 0, null, null, FillInk: true),
            new(Circle(16.09, 13.42, 0.98), 0, null, null, FillInk: true),
        }),
        // Warning: filled triangle with an orange exclamation mark.
        ["island_warning"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3"), 2, null, null, FillInk: true),
            new(Normalize("M12 9.5v3.5"), 2.4, PopBarPaint.Solid(Argb(1, 0xF6, 0x84, 0x30)), null),
            new(Normalize("M12 17h.01"), 2.6, PopBarPaint.Solid(Argb(1, 0xF6, 0x84, 0x30)), null),
        }, Fit: 1.2),
        // Alert: filled triangle with a black exclamation mark.
        ["island_alert"] = dark => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("m21.73 18-8-14a2 2 0 0 0-3.48 0l-8 14A2 2 0 0 0 4 21h16a2 2 0 0 0 1.73-3"), 2, null, null, FillInk: true),
            new(Normalize("M12 9.5v3.5"), 2.4, PopBarPaint.Solid(Argb(1, 0, 0, 0)), null),
            new(Normalize("M12 17h.01"), 2.6, PopBarPaint.Solid(Argb(1, 0, 0, 0)), null),
        }, Fit: 1.2),
        // Filled sparkles with a slightly heavier outline.
        ["island_sparkles_fill"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Sparkle(13.6, 15.2, 8.4), 0.6, null, null, FillInk: true),
            new(Sparkle(6.4, 8, 4.4), 0.6, null, null, FillInk: true),
            new(Sparkle(11.6, 2.7, 2.4), 0.6, null, null, FillInk: true),
        }),
        // Filled circle with a black check mark.
        ["island_check_circle"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize(Circle(12, 12, 10)), 1, null, null, FillInk: true),
            new(Normalize("m7.5 12.2 3.1 3.1 6-6.3"), 2.4, PopBarPaint.Solid(Argb(1, 0, 0, 0)), null),
        }),
        ["island_shield_alert"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize("M12 1.6 L22.3 4.6 V11.6 C22.3 17 18 20.6 12 22.4 C6 20.6 1.7 17 1.7 11.6 V4.6 Z " +
                "M10.2 6.2 H13.8 V13.8 H10.2 Z " + Circle(12, 17.3, 2.1)), 1,
                null, null, FillInk: true),
        }, Fit: 1.09),
        ["island_close"] = _ => Stroked(24, 2.8, "M18 6 6 18", "m6 6 12 12") with { Fit = 1.33 },
        ["island_check"] = _ => Stroked(24, 2.15, "M7.66 12.87 L10.56 16.68 L16.61 7.93"),
        ["island_circle"] = _ => Stroked(24, 2.5, Circle(12, 12, 10)) with { Fit = 1.143 },
        ["island_scribble"] = _ => Stroked(24, 2,
            "M3 16.5c1.6-4.2 3.6-9 5.6-9 2.4 0 .2 9.3 2.8 9.3 2.3 0 3.4-8.6 5.6-8.6 1.8 0 1.2 5.9 2.6 7.3.6.6 1.3.5 1.4.4"),
        ["island_display"] = _ => Lucide(Rect(2, 3.5, 20, 13.5, 2.5), Line(12, 17, 12, 20.5), Line(8, 20.5, 16, 20.5)),
        ["island_speaker"] = _ => Lucide("M11 4.702a.705.705 0 0 0-1.203-.498L6.413 7.587A1.4 1.4 0 0 1 5.416 8H3a1 1 0 0 0-1 1v6a1 1 0 0 0 1 1h2.416a1.4 1.4 0 0 1 .997.413l3.383 3.384A.705.705 0 0 0 11 19.298z", "M16 9a5 5 0 0 1 0 6", "M19.364 18.364a9 9 0 0 0 0-12.728"),
        ["island_voice_check"] = _ => Stroked(24, 3, "M20 6 9 17l-5-5"),
        // Record: outer ring with a filled centre dot.
        ["island_record"] = _ => new PopBarGlyph(24, 24, new PopBarGlyphPart[]
        {
            new(Normalize(Circle(12, 12, 10.8)), 2.3, null, null),
            new(Normalize(Circle(12, 12, 5.6)), 0, null, null, FillInk: true),
        }, Fit: 1.04)
    };

    // Speaker triangle followed by eight rounded bars, each delayed 35ms after the previous.
    static PopBarGlyph ReadAloud(bool dark)
    {
        // The speaker uses a single solid colour that depends on the theme. The bars below use a
        // two-colour paint instead.
        var speaker = PopBarPaint.Solid(dark ? Argb(1, 207, 199, 255) : Argb(1, 109, 93, 252));
        // The third constructor argument is false here, while doodleBar and saveKbBar pass true
        // for their two-colour paints.
        var bars = dark ? new PopBarPaint(Argb(1, 220, 214, 255), Argb(1, 156, 140, 255), false)
                        : new PopBarPaint(Argb(1, 142, 128, 255), Argb(1, 91, 71, 232), false);
        // The speaker triangle has stroke 0 and a fill paint, so it is drawn as a filled shape
        // with no outline.
        var parts = new List<PopBarGlyphPart>
        {
            new("M1.2 4.1 C1.2 3.5 1.8 3.2 2.3 3.5 L8.2 7.3 C8.7 7.6 8.7 8.4 8.2 8.7 L2.3 12.5 C1.8 12.8 1.2 12.5 1.2 11.9 Z", 0, null, speaker),
        };
        // Bar i starts at x = 15 + 4i and is 2 units wide, leaving a 2-unit gap between bars. It
        // is centred vertically in the 16-unit height; for i=2 the height is 13, so y = 1.5 and
        // the bar spans 1.5 to 14.5. The 2d forces floating-point division: for a height of 5,
        // integer division would give 5 instead of 5.5. The last argument, i * 35, gives delays
        // from 0 up to 245 across the eight bars.
        for (var i = 0; i < ReadBars.Length; i++)
            parts.Add(new PopBarGlyphPart(Rect(15 + i * 4, (16 - ReadBars[i]) / 2d, 2, ReadBars[i], 1), 0, null, bars,
                false, 1, dark ? 0.55 : 0.8, 0, i * 35));
        // The width 45 is where the last bar ends: 15 + 7 × 4 + 2.
        return new PopBarGlyph(45, 16, parts);
    }

    /// <summary>
    /// Normalizes every path and gives each one the standard 24-unit canvas and 1.9 stroke, with no
    /// colour overrides.
    /// </summary>
    static PopBarGlyph Lucide(params string[] paths) =>
        new(24, 24, paths.Select(p => new PopBarGlyphPart(Normalize(p), 1.9, null, null)).ToList());

    /// <summary>
    /// Same as Lucide, but the caller picks the square canvas size and the single stroke width that
    /// all paths share.
    /// </summary>
    static PopBarGlyph Stroked(double units, double stroke, params string[] paths) =>
        new(units, units, paths.Select(p => new PopBarGlyphPart(Normalize(p), stroke, null, null)).ToList());

    // Rewrites path data as single-letter commands and invariant-culture numbers separated by spaces.
    public static string Normalize(string data)
    {
        // Splits path data into single letters and numbers. A sign or a second decimal point
        // starts a new number, so "-7-4" gives -7 and -4, and ".705.705" gives .705 twice. Commas
        // and whitespace are never matched and therefore drop out. The exponent part lets a token
        // like 1e5 stay one number.
        var matches = Regex.Matches(data, @"[A-Za-z]|[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?");
        // Tokens are joined with single spaces, with none at the start or end. An input that
        // yields no tokens returns an empty string.
        var value = new StringBuilder();
        foreach (Match match in matches)
        {
            if (value.Length > 0) value.Append(' ');
            // Letters pass through unchanged. Numbers are parsed with the invariant culture and
            // printed again through F, so "M12 17h.01" becomes "M 12 17 h 0.01", "-.5" becomes
            // "-0.5" and "01.50" becomes "1.5".
            value.Append(char.IsLetter(match.Value[0]) && match.Value.Length == 1
                ? match.Value
                : F(double.Parse(match.Value, CultureInfo.InvariantCulture)));
        }
        return value.ToString();
    }


    /// <summary>
    /// Packs the colour into 0xAARRGGBB. Alpha is scaled from 0–1 to 0–255 and rounded with
    /// Math.Round's default round-half-to-even, so 0.55 gives 140 (0x8C) and 0.5 gives 128. For
    /// example, Argb(1, 0x34, 0xC7, 0x59) is 0xFF34C759. Shifts bind tighter than |, so each
    /// channel lands in its own byte.
    /// </summary>
    public static uint Argb(double alpha, byte r, byte g, byte b) =>
        (uint)Math.Round(alpha * 255) << 24 | (uint)r << 16 | (uint)g << 8 | b;

    /// <summary>
    /// Prints at most four decimal places, drops trailing zeros and always uses a dot as the
    /// decimal separator. For example 5.0 gives "5", 2.455 gives "2.455" and 1/3 gives "0.3333".
    /// </summary>
    static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds a two-point open path; for example, Line(12, 7, 12, 13) gives "M12 7 L12 13".
    /// </summary>
    static string Line(double x1, double y1, double x2, double y2) =>
        $"M{F(x1)} {F(y1)} L{F(x2)} {F(y2)}";

    // Four-point sparkle with concave sides.
    static string Sparkle(double cx, double cy, double r)
    {
        // Each side is a quadratic curve from one tip to the next, with its control point only c =
        // 0.16r away from the centre, which pulls the side inward. For r=8.4, c=1.344: the top tip
        // (13.6, 6.8) curves through the control point (14.944, 13.856) to the right tip (22,
        // 15.2).
        var c = r * 0.16;
        return $"M{F(cx)} {F(cy - r)} Q{F(cx + c)} {F(cy - c)} {F(cx + r)} {F(cy)} Q{F(cx + c)} {F(cy + c)} {F(cx)} {F(cy + r)} " +
               $"Q{F(cx - c)} {F(cy + c)} {F(cx - r)} {F(cy)} Q{F(cx - c)} {F(cy - c)} {F(cx)} {F(cy - r)} Z";
    }

    /// <summary>
    /// Draws two half-circle arcs, from the left point to the right point and back, because a
    /// single SVG arc whose start and end points are the same draws nothing. For example,
    /// Circle(12, 12, 10) gives "M2 12 A10 10 0 1 0 22 12 A10 10 0 1 0 2 12 Z".
    /// </summary>
    static string Circle(double cx, double cy, double r) =>
        $"M{F(cx - r)} {F(cy)} A{F(r)} {F(r)} 0 1 0 {F(cx + r)} {F(cy)} A{F(r)} {F(r)} 0 1 0 {F(cx - r)} {F(cy)} Z";

    /// <summary>
    /// x and y are the top-left corner, w and h the size, and rx the corner radius. The radius is
    /// not clamped to half the width or height.
    /// </summary>
    static string Rect(double x, double y, double w, double h, double rx)
    {
        // A zero or negative radius gives sharp corners drawn with H and V only; the sidebar's
        // tinted pane uses this form.
        if (rx <= 0) return $"M{F(x)} {F(y)} H{F(x + w)} V{F(y + h)} H{F(x)} Z";
        // The radius is formatted once and reused for all four arcs.
        var r = F(rx);
        // Starts just right of the top-left corner and goes clockwise, with a quarter arc (sweep
        // flag 1) at each corner. For Rect(5.2, 5.2, 9, 9, 2) the path starts "M7.2 5.2 H12.2 A2 2
        // 0 0 1 14.2 7.2".
        return $"M{F(x + rx)} {F(y)} H{F(x + w - rx)} A{r} {r} 0 0 1 {F(x + w)} {F(y + rx)} V{F(y + h - rx)} A{r} {r} 0 0 1 {F(x + w - rx)} {F(y + h)} " +
               $"H{F(x + rx)} A{r} {r} 0 0 1 {F(x)} {F(y + h - rx)} V{F(y + rx)} A{r} {r} 0 0 1 {F(x + rx)} {F(y)} Z";
    }

    /// <summary>
    /// Turns a points list in the style of an SVG polyline, such as "9 17 4 12 9 7", into path data
    /// such as "M9 17 L4 12 L9 7".
    /// </summary>
    static string Poly(string points)
    {
        // Splits on spaces only, so the points must be written as space-separated numbers, not as
        // comma pairs. The tokens are copied as written, without going through F.
        var v = points.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The first pair becomes the move-to, so the input needs at least two numbers or the
        // indexing throws.
        var sb = new StringBuilder("M" + v[0] + " " + v[1]);
        // The i + 1 bound ignores a trailing odd coordinate instead of reading past the end of the
        // array.
        for (var i = 2; i + 1 < v.Length; i += 2) sb.Append($" L{v[i]} {v[i + 1]}");
        return sb.ToString();
    }

    // Bar heights of the read-aloud glyph.
    static readonly int[] ReadBars = { 5, 9, 13, 8, 11, 6, 9, 4 };

    // Doodle arrow: horizontal swing plus an opacity fade.
    static readonly PopBarTrack[] DoodleArrow = new[]
    {
        new PopBarTrack("x", -3, new[] { new PopBarFrame(0.6, 270, "inOut"), new PopBarFrame(0, 180, "inOut") }),
        new PopBarTrack("opacity", 0.2, new[] { new PopBarFrame(1, 270, "out") }),
    };

    // Knowledge-base lines: nudge out, back, and settle while fading in.
    static readonly PopBarTrack[] KbLines = new[]
    {
        new PopBarTrack("x", 0, new[] { new PopBarFrame(4, 160, "in"), new PopBarFrame(-3, 80, "linear"), new PopBarFrame(0, 240, "out") }),
        new PopBarTrack("opacity", 1, new[] { new PopBarFrame(0, 160, "in"), new PopBarFrame(0, 80, "linear"), new PopBarFrame(1, 240, "out") }),
    };
}
