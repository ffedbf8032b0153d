using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.System;

namespace Talvelor.Shell;

/// <summary>
/// A text box whose text carries mention tokens, <c>[[{json}]]</c>. In the box each token is a
/// run of placeholder characters (its chip's span), and the chip's face is drawn over that run on
/// <see cref="Layer"/>. Text going out, and the caret and selection, are in token text.
/// </summary>
internal sealed class MentionField
{
    /// <summary>One mention: its token, what its face shows, and where its run stands in the box.</summary>
    public sealed class Chip(string token, string title, string icon, string commandType)
    {
        public string Token { get; } = token;
        public string Title { get; } = title;
        public string Icon { get; } = icon;
        public string CommandType { get; } = commandType;
        internal int Start { get; set; }
        internal int Length { get; set; }
        internal int End => Start + Length;
    }

    private readonly TextBox input;
    private readonly MentionChips chips;
    private readonly Action<string> changed;
    private List<Chip> shown = [];
    // The box's text as last set or read, with the chips' runs in it.
    private string display = "";
    private bool setting;

    /// <summary>The chips' faces, laid over the text box and sized with it.</summary>
    public Canvas Layer { get; } = new() { IsHitTestVisible = false };

    /// <param name="changed">Hears the token text after every edit the user makes.</param>
    public MentionField(TextBox input, MentionChips chips, Action<string> changed)
    {
        this.input = input;
        this.chips = chips;
        this.changed = changed;
        input.TextChanged += (_, _) => Edited();
        input.SizeChanged += (_, _) => Redraw();
        input.Loaded += (_, _) =>
        {
            // A scrolled box moves its text under the faces.
            if (Find<ScrollViewer>(input, "ContentElement") is { } scroller)
                scroller.ViewChanged += (_, _) => Redraw();
            Redraw();
        };
    }

    /// <summary>
    /// Puts token text in the box; the caret, in token text, goes where given or to the end. A
    /// caret inside a token stands after its chip.
    /// </summary>
    public void Set(string text, int? caret = null)
    {
        var (plain, list) = Lay(text);
        shown = list;
        display = plain;
        var at = ToDisplay(caret ?? text.Length, text);
        if (input.Text != plain)
        {
            setting = true;
            try { input.Text = plain; }
            finally { setting = false; }
        }
        input.Select(Math.Clamp(at, 0, plain.Length), 0);
        Later();
    }

    /// <summary>The selection, from start to end, in token text.</summary>
    public (int start, int end) Selection()
    {
        var start = input.SelectionStart;
        var end = start + input.SelectionLength;
        return (ToToken(start, false), ToToken(end, true));
    }

    /// <summary>
    /// Before Backspace or Delete lands: a chip the key would cut into is selected whole, so the
    /// key takes the chip away at once.
    /// </summary>
    public void SelectChip(VirtualKey key)
    {
        var start = input.SelectionStart;
        var end = start + input.SelectionLength;
        if (start == end)
        {
            foreach (var chip in shown)
            {
                var hit = key == VirtualKey.Back
                    ? start > chip.Start && start <= chip.End
                    : start >= chip.Start && start < chip.End;
                if (!hit) continue;
                input.Select(chip.Start, chip.Length);
                return;
            }
            return;
        }
        // A selection that takes part of a chip takes all of it.
        var from = start;
        var to = end;
        foreach (var chip in shown)
        {
            if (chip.End <= start || chip.Start >= end) continue;
            from = Math.Min(from, chip.Start);
            to = Math.Max(to, chip.End);
        }
        if (from != start || to != end) input.Select(from, to - from);
    }

    /// <summary>
    /// Whether the caret is on the box's first line (<paramref name="up"/>) or its last, so an
    /// arrow would leave the text rather than move through it.
    /// </summary>
    public bool CaretOnEdgeLine(bool up)
    {
        var text = input.Text;
        if (text.Length == 0) return true;
        var caret = input.SelectionStart + (up ? 0 : input.SelectionLength);
        var here = Line(caret, text);
        var edge = Line(up ? 0 : text.Length, text);
        if (here is not { } a || edge is not { } b) return true;
        // Half a line apart is another line.
        return Math.Abs(a.Y - b.Y) < Math.Max(a.Height, 1) / 2;
    }

    /// <summary>The first element of type T named <paramref name="name"/> under root, depth first.</summary>
    public static T? Find<T>(DependencyObject root, string name) where T : FrameworkElement
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T found && found.Name == name) return found;
            if (Find<T>(child, name) is { } deeper) return deeper;
        }
        return null;
    }

    /// <summary>The edge of the character before index, or of the one at it when at the start.</summary>
    private Rect? Line(int index, string text)
    {
        try
        {
            return index >= text.Length
                ? input.GetRectFromCharacterIndex(text.Length - 1, true)
                : input.GetRectFromCharacterIndex(index, false);
        }
        catch (ArgumentException) { return null; }
    }

    /// <summary>Token text laid out for the box: every readable token becomes its chip's run.</summary>
    private (string Display, List<Chip> Chips) Lay(string text)
    {
        var plain = new StringBuilder();
        var list = new List<Chip>();
        var at = 0;
        foreach (var (start, end) in Core.Native.SmartBar.TokenRanges(text))
        {
            if (Read(text[start..end]) is not { } chip) continue;
            plain.Append(text, at, start - at);
            chip.Start = plain.Length;
            var run = chips.Span(chip.Title, chip.Icon, chip.CommandType);
            chip.Length = run.Length;
            plain.Append(run);
            list.Add(chip);
            at = end;
        }
        plain.Append(text, at, text.Length - at);
        return (plain.ToString(), list);
    }

    /// <summary>The user edited the box: the changed stretch is found by what stayed the same at
    /// both ends, a chip it cuts into is dropped whole, and the token text is laid out again.</summary>
    private void Edited()
    {
        if (setting) return;
        var now = input.Text;
        if (now == display) { Redraw(); return; }
        var was = display;
        var prefix = 0;
        while (prefix < was.Length && prefix < now.Length && was[prefix] == now[prefix]) prefix++;
        var suffix = 0;
        while (suffix < was.Length - prefix && suffix < now.Length - prefix
               && was[was.Length - 1 - suffix] == now[now.Length - 1 - suffix]) suffix++;
        var oldEnd = was.Length - suffix;
        var inserted = now[prefix..(now.Length - suffix)];
        var head = Tokened(0, prefix) + inserted;
        var text = head + Tokened(oldEnd, was.Length);
        var caret = TokenCaret(input.SelectionStart, prefix, inserted.Length, oldEnd, now.Length - was.Length);
        var broken = shown.Exists(chip => chip.End > prefix && chip.Start < oldEnd);
        if (broken)
        {
            Set(text, caret);
        }
        else
        {
            // The box already shows the right runs: only the chips' places move.
            var delta = now.Length - was.Length;
            foreach (var chip in shown)
                if (chip.Start >= oldEnd) chip.Start += delta;
            display = now;
            Later();
        }
        changed(text);
    }

    /// <summary>The old display's stretch [from, to) as token text; a chip only partly inside
    /// gives nothing.</summary>
    private string Tokened(int from, int to)
    {
        var text = new StringBuilder();
        var at = from;
        foreach (var chip in shown)
        {
            if (chip.End <= from || chip.Start >= to) continue;
            text.Append(display, at, Math.Max(chip.Start - at, 0));
            if (chip.Start >= from && chip.End <= to) text.Append(chip.Token);
            at = Math.Min(chip.End, to);
        }
        if (at < to) text.Append(display, at, to - at);
        return text.ToString();
    }

    /// <summary>A box index in token text; inside a run it goes to the run's end, or its start.</summary>
    private int ToToken(int index, bool after)
    {
        var offset = 0;
        foreach (var chip in shown)
        {
            if (index <= chip.Start) break;
            if (index < chip.End) return chip.Start + offset + (after ? chip.Token.Length : 0);
            offset += chip.Token.Length - chip.Length;
        }
        return index + offset;
    }

    /// <summary>The caret in the new token text while an edit is read: before the edit it counts
    /// the old text up to it, in the inserted text it counts from the edit's start, after it from
    /// the old text's end.</summary>
    private int TokenCaret(int caret, int prefix, int inserted, int oldEnd, int delta)
    {
        if (caret <= prefix) return Tokened(0, caret).Length;
        var head = Tokened(0, prefix).Length + inserted;
        if (caret <= prefix + inserted) return head - (prefix + inserted - caret);
        return head + Tokened(oldEnd, Math.Min(caret - delta, display.Length)).Length;
    }

    /// <summary>A token text index in the box; inside a token it stands after the chip.</summary>
    private int ToDisplay(int caret, string text)
    {
        var at = Math.Clamp(caret, 0, text.Length);
        var shift = 0;
        var chip = 0;
        foreach (var (start, end) in Core.Native.SmartBar.TokenRanges(text))
        {
            if (chip >= shown.Count || shown[chip].Token != text[start..end]) continue;
            var run = shown[chip++].Length;
            if (at <= start) break;
            if (at < end) return end - shift - (end - start) + run;
            shift += end - start - run;
        }
        return at - shift;
    }

    /// <summary>Redraws the faces once the box has laid out its new text.</summary>
    private void Later() =>
        input.DispatcherQueue?.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, Redraw);

    private void Redraw()
    {
        Layer.Children.Clear();
        if (shown.Count == 0 || input.XamlRoot is null || input.Text != display) return;
        GeneralTransform toLayer;
        try { toLayer = input.TransformToVisual(Layer); }
        catch (ArgumentException) { return; }
        foreach (var chip in shown)
        {
            if (chip.Length == 0 || chip.End > display.Length) continue;
            Rect first, last;
            try
            {
                first = input.GetRectFromCharacterIndex(chip.Start, false);
                last = input.GetRectFromCharacterIndex(chip.End - 1, true);
            }
            catch (ArgumentException) { continue; }
            var origin = toLayer.TransformPoint(new Point(first.X, first.Y));
            var width = Math.Max(last.X - first.X, 0);
            chips.Draw(Layer, chip, origin.X, origin.Y, width, first.Height);
        }
    }

    /// <summary>A token's JSON: its title, icon and command type; null when it reads as none.</summary>
    private static Chip? Read(string token)
    {
        try
        {
            using var json = JsonDocument.Parse(token[2..^2]);
            if (json.RootElement.ValueKind != JsonValueKind.Object) return null;
            string Text(string name) =>
                json.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() ?? "" : "";
            return new Chip(token, Text("title"), Text("icon"), Text("commandType"));
        }
        catch (JsonException) { return null; }
    }
}
