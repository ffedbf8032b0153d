/*
 * Builds the dark preview card for one SmartBarPreview as a tree of WinUI elements, starting from
 * Content. Content stacks a header of icon, title, subtitle and round action buttons, then one
 * body chosen from the card's status, image, text, media or document, then a grid of detail rows,
 * all on a diagonal gradient. App and window cards get an image and a text body stacked in one
 * cell, and a header button that swaps which one is visible. Every label passes through the word
 * callback, every failure goes to the warn callback, and the accent brush colours selected text.
 * Document thumbnails are rendered on a worker thread and cached as PNG files in the temp folder,
 * and a media player is paused and disposed when its element unloads.
 */
using Talvelor.Shell.Core.App;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Media.Core;
using Windows.Media.Playback;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;
using DispatcherQueueHandler = Microsoft.UI.Dispatching.DispatcherQueueHandler;
using Thickness = Microsoft.UI.Xaml.Thickness;

namespace Talvelor.Shell;

// The shared preview card: a header with right-aligned round actions (toggle,
// open, copy), then status/image/text/media/document body content and detail
// rows. Unusable image paths draw a photo symbol.
internal sealed class ContextPreviewCard(
    SolidColorBrush accent,
    Action<string, string> warn,
    Func<string, string> word)
{
    /// <summary>
    /// Fixed width of the card's content panel; the header, body and detail rows all lay out inside
    /// it.
    /// </summary>
    public const double CardWidth = 390;
    /// <summary>
    /// Shared fixed height for the image, text, media and document frames, and for the "fetching"
    /// and "unreadable" status boxes, so those bodies are all one size.
    /// </summary>
    const double PreviewHeight = 210;
    static readonly FontFamily Mono = new("Cascadia Mono,Consolas");
    // "Segoe Fluent Icons,Segoe MDL2 Assets": Fluent where Windows 11 shipped
    // it, the universal MDL2 fallback elsewhere.
    static readonly FontFamily Fluent = new("Segoe Fluent Icons,Segoe MDL2 Assets");
    /// <summary>
    /// Lower-case extensions without the dot that PreviewMedia treats as video; any other extension
    /// is played as audio.
    /// </summary>
    static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "avi", "m4v", "mov", "mp4", "mpeg", "mpg", "webm",
    };

    // Popover style: no drop shadow, a clear fill and a one-pixel stroke.
    public static Microsoft.UI.Xaml.Style PopoverStyle() =>
        SmartBarView.PanelStyle(light: false, maxWidth: 392, corner: 14,
            fill: SmartBarView.ClearFill, rim: 1);

    /// <summary>
    /// Builds the whole card. The body is chosen before the header so that, for a toggling card,
    /// the toggle button exists and can be placed in the header's action row.
    /// </summary>
    public FrameworkElement Content(SmartBarPreview card, string icon)
    {
        // Forced to the dark theme because every brush below is translucent white on a dark fill.
        var content = new StackPanel { Width = CardWidth, Spacing = 12, Padding = new(14),
                                       RequestedTheme = ElementTheme.Dark };
        FrameworkElement body;
        SmartBarView.ButtonBox? windowButton = null;
        // TogglesWindow takes precedence over PreviewBody, so an app or window card with both an
        // image and text never reaches the single-body order.
        if (TogglesWindow(card))
        {
            // An app/window card alternates between its window image and the
            // accessibility text it describes. The image is the default.
            var picture = PreviewImage(card.Image);
            var words = PreviewText(card.Text);
            words.Visibility = Visibility.Collapsed;
            // Both children sit in the same grid cell; WindowToggle flips their visibility, so
            // only one shows at a time.
            body = new Grid { Children = { picture, words } };
            windowButton = WindowToggle(picture, words);
        }
        else
        {
            body = PreviewBody(card);
        }
        content.Children.Add(PreviewHeader(card, icon, windowButton));

        // PreviewBody returns null when the card has no status, image, text, media or document,
        // and then the header is followed directly by the details.
        if (body != null)
            content.Children.Add(body);

        // Details are added only when rows exist, which also keeps PreviewDetails from measuring
        // an empty label list.
        if (card.Rows.Count > 0)
            content.Children.Add(PreviewDetails(card));

        // Diagonal fill from top-left to bottom-right. With Alpha the stops come to white at 28 of
        // 255, white at 9 (0.035 × 255 = 8.925, rounded), and black at 36 (0.14 × 255 = 35.7).
        var fill = new LinearGradientBrush
        {
            StartPoint = new(0, 0),
            EndPoint = new(1, 1),
        };
        fill.GradientStops.Add(new()
        {
            Color = WhiteColor(0.11),
            Offset = 0,
        });
        fill.GradientStops.Add(new()
        {
            Color = WhiteColor(0.035),
            Offset = 0.5,
        });
        fill.GradientStops.Add(new()
        {
            Color = Windows.UI.Color.FromArgb(Alpha(0.14), 0, 0, 0),
            Offset = 1,
        });
        return new Border { Background = fill, Child = content };
    }

    // An app or window without a status that has both an image and text.
    internal static bool TogglesWindow(SmartBarPreview card) =>
        card.Status == "" && card.Image != ""
        && card.Text.Trim() != ""
        && card.Kind is "App" or "Window";

    /// <summary>
    /// The button's label and symbol always name the next action. It starts as "Show text"; after
    /// one press the text is visible and the button shows the photo symbol and "Show image".
    /// </summary>
    SmartBarView.ButtonBox WindowToggle(FrameworkElement picture, FrameworkElement words)
    {
        // Declared before assignment so the press handler can refer to the button; the handler
        // only runs on a press, after CardButton has returned.
        SmartBarView.ButtonBox? button = null;
        button = CardButton("text.alignleft", word("Show text"), () =>
        {
            // The picture's current visibility decides the direction, so both elements stay in
            // opposite states.
            var showPicture = picture.Visibility == Visibility.Visible;
            picture.Visibility = showPicture ? Visibility.Collapsed : Visibility.Visible;
            words.Visibility = showPicture ? Visibility.Visible : Visibility.Collapsed;
            var name = word(showPicture ? "Show image" : "Show text");
            // Replaces the first child, which is the symbol CardButton added, so the button never
            // collects extra symbols.
            button!.Children[0] = ContextSymbols.Draw(showPicture ? "photo" : "text.alignleft",
                12, White(0.82));
            AutomationProperties.SetName(button, name);
            ToolTipService.SetToolTip(button, name);
        }, 0.82, 0.1);
        return button;
    }

    /// <summary>
    /// Three columns: the icon badge, a star column for the title and subtitle that takes the
    /// remaining width and trims, and an auto column for the action buttons.
    /// </summary>
    Grid PreviewHeader(SmartBarPreview card, string icon, FrameworkElement? toggle)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        grid.Children.Add(PreviewIcon(icon));

        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = card.Title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = White(0.94),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        });
        // The subtitle is "Loading..." for a Link and "Downloading..." for any other kind while
        // the status is "loading"; otherwise it is the card's kind, passed through word.
        text.Children.Add(new TextBlock
        {
            Text = word(card.Status == "loading"
                ? card.Kind == "Link" ? "Loading..." : "Downloading..."
                : card.Kind),
            FontSize = 10,
            FontWeight = FontWeights.Medium,
            Foreground = White(0.52),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (toggle != null)
            actions.Children.Add(toggle);
        // The open button appears only when there is a URL. When ExternalLinks.Allowed accepts it
        // the URL is opened with the shell; otherwise it is treated as a file path and Explorer is
        // started with /select.
        if (card.Url != "")
        {
            var web = ExternalLinks.Allowed(card.Url);
            // The URL and the web flag are copied into locals so the press handler uses the values
            // the card was built with.
            var url = card.Url;
            actions.Children.Add(CardButton(web ? "arrow.up.forward" : "folder",
                word(web ? "Open link" : "Show in File Explorer"),
                () => {
                    if (web)
                        NativeMethods.ShellExecuteW(0, "open", url, null, null, NativeMethods.SW_SHOWNORMAL);
                    else
                        NativeMethods.ShellExecuteW(0, "open", "explorer.exe",
                            "/select,\"" + url.Replace("\"", "") + "\"", null, NativeMethods.SW_SHOWNORMAL);
                }, 0.8, 0.08));
        }
        // The copy button is always present and uses CopyText to decide what goes to the
        // clipboard.
        actions.Children.Add(CardButton("doc.on.doc", word("Copy"), () =>
            Copy(CopyText(card)), 0.8, 0.08));
        Grid.SetColumn(actions, 2);
        grid.Children.Add(actions);

        return grid;
    }

    // A partial item copies its URL; otherwise its text, URL or title, in
    // that order.
    internal static string CopyText(SmartBarPreview card) =>
        card.Partial && card.Url != "" ? card.Url : card.Text != "" ? card.Text : card.Url != "" ? card.Url : card.Title;

    /// <summary>
    /// Clipboard failures are reported through warn with the exception message and are not
    /// rethrown, so a press never fails loudly.
    /// </summary>
    void Copy(string text)
    {
        try
        {
            var data = new DataPackage();
            data.SetText(text);
            Clipboard.SetContent(data);
        }
        catch (Exception error)
        {
            warn("context preview not copied", error.Message);
        }
    }

    /// <summary>
    /// Draws the 30-pixel rounded badge at the left of the header. An image is tried only when
    /// SmartBar.Glyph gives nothing, the icon is not empty, it does not start with "status:", and
    /// PopBarView.IconUri yields a URI.
    /// </summary>
    Border PreviewIcon(string icon)
    {
        var surface = new Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new(8),
            BorderThickness = new(1),
            BackgroundSizing = BackgroundSizing.OuterBorderEdge,
            BorderBrush = White(0.12),
            Background = White(0.08),
        };
        // Glyph is checked first, so an icon name with a Fluent glyph never loads an image even if
        // it could be read as a path.
        if (string.IsNullOrEmpty(SmartBar.Glyph(icon))
            && icon != ""
            && !icon.StartsWith("status:", StringComparison.Ordinal)
            && PopBarView.IconUri(icon) is { } uri)
        {
            // An explicit file path is a square cover filling the badge; a
            // resource is an aspect-fit image inside it.
            if (uri.IsFile)
                surface.Background = new ImageBrush
                {
                    // Decoded at twice the badge size so high-DPI displays
                    // stay sharp.
                    ImageSource = new BitmapImage(uri)
                    {
                        DecodePixelWidth = (int)(30 * 2.0),
                        DecodePixelType = DecodePixelType.Logical,
                    },
                    Stretch = Stretch.UniformToFill,
                };
            else
                surface.Child = new Image
                {
                    Source = new BitmapImage(uri)
                    {
                        DecodePixelWidth = 40,
                        DecodePixelType = DecodePixelType.Logical,
                    },
                    Margin = new(5),
                    Stretch = Stretch.Uniform,
                };
            // The image paths return early; the symbol fallback below is used only when none of
            // the image conditions hold.
            return surface;
        }

        // A known symbol is drawn; otherwise a Fluent glyph, or the text
        // symbol when there is no glyph either.
        surface.Child = ContextSymbols.For(icon) != null ||
            string.IsNullOrEmpty(SmartBar.Glyph(icon))
            ? ContextSymbols.Draw(ContextSymbols.For(icon) ?? "text.alignleft",
                15, White(0.72))
            : new FontIcon { Glyph = SmartBar.Glyph(icon), FontFamily = Fluent,
                             FontSize = 15, Foreground = White(0.72) };
        return surface;
    }

    /// <summary>
    /// Makes a 24-pixel round button whose name and tooltip share one text. ink and fill are the
    /// white alpha of the symbol and of the background.
    /// </summary>
    SmartBarView.ButtonBox CardButton(string symbol, string tip, Action press,
        double ink = 0.8, double fill = 0.08)
    {
        var button = new SmartBarView.ButtonBox(press)
        {
            Width = 24,
            Height = 24,
            CornerRadius = new(12),
            Background = White(fill),
        };
        button.Children.Add(ContextSymbols.Draw(symbol, 12, White(ink)));
        AutomationProperties.SetName(button, tip);
        ToolTipService.SetToolTip(button, tip);
        // The tap is marked handled so it does not also reach the elements under the button, and
        // it is passed on to the button's Invoke, which was built with press.
        button.Tapped += (_, e) =>
        {
            e.Handled = true;
            button.Invoke();
        };
        return button;
    }

    /// <summary>
    /// Picks one body in a fixed order: status, image, text, media, document. The first non-empty
    /// field wins and the rest are ignored.
    /// </summary>
    FrameworkElement? PreviewBody(SmartBarPreview card)
    {
        if (card.Status != "")
        {
            var status = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Padding = new(12),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // An "unreadable" status shows a yellow warning triangle; every other status shows the
            // crystal, drawn in its failed form only for "failed".
            status.Children.Add(card.Status == "unreadable"
                ? ContextSymbols.Draw("exclamationmark.triangle.fill", 18,
                    new SolidColorBrush(Windows.UI.Color.FromArgb(219, 255, 214, 0)))
                : ContextSymbols.Crystal(26, card.Status == "failed", false));
            status.Children.Add(new TextBlock
            {
                Text = card.Message,
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = White(card.Status == "unreadable" ? 0.68 : 0.74),
                MaxLines = 4,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 302,
            });
            var surface = Surface(status);
            // Only these two statuses get the fixed preview height; others, such as "loading" or
            // "failed", shrink to fit their message.
            if (card.Status is "fetching" or "unreadable")
                surface.Height = PreviewHeight;
            return surface;
        }

        if (card.Image != "")
            return PreviewImage(card.Image);

        if (card.Text != "")
            return PreviewText(card.Text);

        if (card.Media != "")
            return PreviewMedia(card.Media);

        return card.Document != "" ? PreviewDocument(card.Document) : null;
    }

    // A playable clip with compact transport controls. Video starts playing
    // muted; audio waits to be played.
    Border PreviewMedia(string path)
    {
        var surface = PreviewFrame(Windows.UI.Color.FromArgb(0x47, 0, 0, 0));
        surface.Padding = new(0);
        // A path that does not parse as an absolute URI shows a play symbol and creates no player.
        if (!Uri.TryCreate(path, UriKind.Absolute, out var uri))
        {
            surface.Child = ContextSymbols.Draw("play.rectangle", 28, White(0.6));
            return surface;
        }
        // Path.GetExtension keeps the dot and may keep capitals, so ".MP4" becomes "mp4" before
        // the lookup.
        var video = VideoExtensions.Contains(Path.GetExtension(path).TrimStart('.').ToLowerInvariant());
        var player = new MediaPlayer
        {
            Source = MediaSource.CreateFromUri(uri),
            IsMuted = video,
            AutoPlay = video,
        };
        var element = new MediaPlayerElement
        {
            AreTransportControlsEnabled = true,
            Stretch = Stretch.Uniform,
        };
        element.TransportControls.IsCompact = true;
        // Transport controls are compact to fit the narrow card.
        element.SetMediaPlayer(player);
        AutomationProperties.SetName(element, word("Preview media"));
        // Runs when the element leaves the tree, so closing the card ends playback and frees the
        // player.
        element.Unloaded += (_, _) =>
        {
            // Paused before disposal so its audio does not outlive the card.
            player.Pause();
            element.SetMediaPlayer(null);
            player.Dispose();
        };
        surface.Child = element;
        return surface;
    }

    // A thumbnail of the document, rendered off the UI thread and cached in
    // the temp folder per file and modification time. Without a thumbnail the
    // document symbol is shown.
    Border PreviewDocument(string path)
    {
        // The progress ring is shown at once, and the worker below replaces it with either the
        // thumbnail or the document symbol.
        var surface = PreviewFrame(Windows.UI.Color.FromArgb(0x24, 0, 0, 0));
        // A progress ring while the page renders.
        var frame = new Grid
        {
            Children = { new ProgressRing { IsActive = true, Width = 20, Height = 20,
                                            Foreground = White(0.86) } },
        };
        surface.Child = frame;
        // The dispatcher queue is taken on the UI thread before the work starts, because the
        // worker must post back to it to change the frame.
        var queue = surface.DispatcherQueue;
        _ = System.Threading.Tasks.Task.Run(() =>
        {
            string? page = null;
            try
            {
                // The folder is created on every call; CreateDirectory does nothing if it already
                // exists.
                var cacheDir = Path.Combine(Path.GetTempPath(), "Talvelor", "previews");
                Directory.CreateDirectory(cacheDir);
                // The cache key is the path plus the last write time in ticks, so editing the file
                // produces a new name and the old PNG stays.
                var modified = File.GetLastWriteTimeUtc(path).Ticks;
                // Hex, not Base64, so the name stays a valid file name.
                var png = Path.Combine(cacheDir,
                    Convert.ToHexString(SHA256.HashData(
                        Encoding.UTF8.GetBytes(path + "\n" + modified))).Substring(0, 32) + ".png");
                // An existing PNG is reused without rendering. If rendering is needed and Write
                // returns false, page stays null and the symbol is shown.
                if (!File.Exists(png) && !new ThumbnailReader().Write(path, 692, png))
                    png = null;
                page = png;
            }
            catch (Exception error) { warn("document preview failed", error.GetType().Name); }
            // Element changes happen only inside this posted callback, on the UI thread.
            queue.TryEnqueue(() =>
            {
                frame.Children.Clear();
                // A null page clears the ring and shows the document symbol in its place.
                if (page == null)
                {
                    frame.Children.Add(ContextSymbols.Draw("doc", 28, White(0.6)));
                    return;
                }
                var image = new Image
                {
                    Source = new BitmapImage(new(page)),
                    Stretch = Stretch.Uniform,
                };
                AutomationProperties.SetName(image, word("Preview document"));
                frame.Children.Add(image);
            });
        });
        return surface;
    }

    /// <summary>
    /// Fixed-height rounded frame used behind media and documents; paper is the backing colour,
    /// with alpha such as 0x47 or 0x24.
    /// </summary>
    Border PreviewFrame(Windows.UI.Color paper) => new()
    {
        Height = PreviewHeight,
        CornerRadius = new(10),
        BorderThickness = new(1),
        BorderBrush = White(0.10),
        Background = new SolidColorBrush(paper),
        Padding = new(8),
    };

    // Read-only, monospaced text in a borderless box.
    Border PreviewText(string value)
    {
        // Read-only but still a TextBox, so the user can select and copy part of the text; the
        // selection uses the accent brush.
        var box = new TextBox
        {
            AcceptsReturn = true,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = Mono,
            FontSize = 12,
            Padding = new(12),
            IsSpellCheckEnabled = false,
            SelectionHighlightColor = accent,
            Text = value,
        };
        Plain(box);
        // The foreground is set for each visual state, because a state's own resource would
        // otherwise replace the white text.
        foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" })
            box.Resources["TextControlForeground" + state] = White(0.82);
        ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
        AutomationProperties.SetName(box, word("Preview text"));
        // Wrapped in the shared surface and fixed to the preview height, so long text scrolls with
        // the automatic vertical scroll bar instead of growing the card.
        var surface = Surface(box);
        surface.Height = PreviewHeight;
        return surface;
    }

    // A photo is scaled to fit its box.
    Border PreviewImage(string path)
    {
        // The ring is the first child of the frame and stays until the image opens or fails.
        var frame = new Grid();
        var ring = new ProgressRing
        {
            IsActive = true,
            Width = 20,
            Height = 20,
            Foreground = White(0.86),
        };
        frame.Children.Add(ring);
        var box = new Border
        {
            Height = PreviewHeight,
            CornerRadius = new(10),
            BorderThickness = new(1),
            BackgroundSizing = BackgroundSizing.OuterBorderEdge,
            BorderBrush = White(0.10),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x2E, 0, 0, 0)),
            Padding = new(8),
            Child = frame,
        };
        // A malformed path draws the photo symbol instead of loading.
        if (!Uri.TryCreate(path, UriKind.Absolute, out var uri))
        {
            frame.Children.Clear();
            frame.Children.Add(PhotoSymbol());
            return box;
        }
        // Decoded at 692 logical pixels wide, so a large photo is not decoded at full size.
        var decoder = new BitmapImage
        {
            DecodePixelWidth = 692,
            DecodePixelType = DecodePixelType.Logical,
        };
        var image = new Image
        {
            Source = decoder,
            Stretch = Stretch.Uniform,
        };
        AutomationProperties.SetName(image, word("Preview image"));
        // On success only the ring is removed; the image stays.
        decoder.ImageOpened += (_, _) => frame.Children.Remove(ring);
        // On failure the frame is emptied, removing both ring and image, and the photo symbol
        // takes their place.
        decoder.ImageFailed += (_, _) =>
        {
            frame.Children.Clear();
            frame.Children.Add(PhotoSymbol());
        };
        frame.Children.Add(image);
        // The source is set last, after both handlers are attached, so neither event can be raised
        // before a handler exists.
        decoder.UriSource = uri;
        return box;
    }

    FrameworkElement PhotoSymbol() => ContextSymbols.Draw("photo", 28, White(0.6));

    /// <summary>
    /// Lays out each row as a label column sized to the widest measured label and a value column
    /// taking the rest.
    /// </summary>
    Border PreviewDetails(SmartBarPreview card)
    {
        var labels = card.Rows.Select(row => FieldLabel(row.Field)).ToList();
        // Ceiling so the widest label is never clipped.
        var labelWidth = Math.Max(48,
            Math.Ceiling(labels.Select(LabelWidth).DefaultIfEmpty(0).Max()) + 2);
        var details = new StackPanel { Spacing = 6, Padding = new(10) };

        for (int i = 0; i < card.Rows.Count; i++)
        {
            var row = new Grid { ColumnSpacing = 8 };
            row.ColumnDefinitions.Add(new() { Width = new(labelWidth) });
            row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

            row.Children.Add(new TextBlock
            {
                Text = labels[i],
                FontSize = 10,
                FontWeight = FontWeights.SemiBold,
                Foreground = White(0.42),
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            // URL and path values may use two lines and are cut in the middle; every other value
            // stays on one line.
            var wraps = card.Rows[i].Field is "url" or "path";
            var value = new TextBlock
            {
                Text = card.Rows[i].Field == "type"
                    ? word(card.Rows[i].Value)
                    : card.Rows[i].Value,
                FontSize = 10,
                FontWeight = FontWeights.Medium,
                Foreground = White(0.68),
                MaxLines = wraps ? 2 : 1,
                TextWrapping = wraps ? TextWrapping.Wrap : TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            // The accessible name is set from the full value before MiddleCut or MiddleCutLines
            // run.
            AutomationProperties.SetName(value, value.Text);
            if (wraps) PopBarView.MiddleCutLines(value, 2); else PopBarView.MiddleCut(value);
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            details.Children.Add(row);
        }

        return Surface(details);
    }

    string FieldLabel(string field) => word(FieldName(field));
    /// <summary>
    /// Known field keys get a display name; any other key is used as its own name and still passes
    /// through word in FieldLabel.
    /// </summary>
    static string FieldName(string field) => field switch
    {
        "type" => "Type",
        "info" => "Info",
        "mime" => "MIME",
        "size" => "Size",
        "app" => "App",
        "url" => "URL",
        "path" => "Path",
        _ => field,
    };

    /// <summary>
    /// Measures a TextBlock that is not in the tree, with unlimited space, to get its natural
    /// width. Its font size and weight must match the label TextBlock in PreviewDetails, or the
    /// column width will not fit.
    /// </summary>
    static double LabelWidth(string label)
    {
        var text = new TextBlock { Text = label, FontSize = 10, FontWeight = FontWeights.SemiBold };
        text.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
        return text.DesiredSize.Width;
    }

    /// <summary>
    /// The shared rounded, lightly tinted box behind status, text and detail content.
    /// </summary>
    Border Surface(UIElement child) => new()
    {
        CornerRadius = new(10),
        BorderThickness = new(1),
        BorderBrush = White(0.09),
        Background = White(0.06),
        Child = child,
    };

    static Windows.UI.Color WhiteColor(double alpha) =>
        Windows.UI.Color.FromArgb(Alpha(alpha), 255, 255, 255);

    /// <summary>
    /// Turns an opacity from 0 to 1 into a byte. Values outside the range are clamped first, so 1.5
    /// gives 255 and -0.2 gives 0. Math.Round rounds halves to even, so 0.5 × 255 = 127.5 becomes
    /// 128.
    /// </summary>
    internal static byte Alpha(double alpha) =>
        (byte)Math.Round(Math.Clamp(alpha, 0.0, 1.0) * 255.0);

    static SolidColorBrush White(double alpha) => new(WhiteColor(alpha));

    // A borderless, plain-background TextBox. Per-state resources are needed
    // for the visual-state setters that override a top-level one.
    static void Plain(TextBox box)
    {
        // Fully transparent brush shared by every state, so no state brings back a background or
        // border.
        var none = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        foreach (var state in new[] { "", "PointerOver", "Focused", "Disabled" })
        {
            box.Resources["TextControlBackground" + state] = none;
            box.Resources["TextControlBorderBrush" + state] = none;
        }
        // The theme thickness resources are zeroed as well, so the focused state does not draw its
        // border.
        box.Resources["TextControlBorderThemeThickness"] = new Thickness(0);
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(0);
        box.BorderThickness = new(0);
        box.Background = none;
    }

}
