/*
 * Builds and refreshes a sign-in card: Card stacks a canvas of Compositor drop shadows, a black
 * rounded Rectangle whose alpha masks those shadows, and the Border card inside a centred Grid
 * holder, and records the card's glow shadow in a weak table. Fill is then called with each new
 * SmartBarSignIn to retint that glow by phase and to swap the card's size, corners, padding and
 * child between a tall gate layout, a one-row gate strip, a waiting pill and a done pill. The
 * content builders share Row, Orb, Button and Circle, and report clicks as action strings
 * ("dismiss", "start", "reopen") through the caller's act callback and hover through its hover
 * callback. Orbs draw a pixel figure from '#' grids as rectangle geometry and animate it on a
 * shared 120 ms wall-clock tick while loaded. Card must run before Fill for that card, or Fill
 * finds no glow to retint.
 */
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.UI;
using Talvelor.Shell.Core.Native;
using static Talvelor.Shell.SmartBarRoot;
using static Talvelor.Shell.SmartBarView;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Talvelor.Shell;

/// <summary>
/// The sign in card: a rounded card with a Compositor shadow stack behind it.
/// </summary>
internal static class SignInCapsule
{
    /// <summary>
    /// A comma-separated fallback list, so a glyph resolves in the second family when the first is
    /// not installed; every FontIcon in this class uses it.
    /// </summary>
    private static readonly FontFamily Fluent = new("Segoe Fluent Icons,Segoe MDL2 Assets");
    private static readonly Color CapsuleText = Color.FromArgb(255, 244, 247, 251);
    private static readonly Color CapsuleSecondary = Color.FromArgb(255, 167, 176, 188);
    private static readonly Color CapsuleTicketText = Color.FromArgb(255, 214, 221, 230);
    private static readonly Color CapsuleAmber = Color.FromArgb(255, 255, 200, 87);
    private static readonly Color CapsuleGreen = Color.FromArgb(255, 89, 212, 153);
    private static readonly Color CapsuleBlue = Color.FromArgb(255, 127, 178, 255);
    private static readonly Color CapsuleRunBlue = Color.FromArgb(255, 138, 176, 255);
    private static readonly Color CapsulePrimaryFill = Color.FromArgb(255, 248, 250, 252);
    private static readonly Color CapsulePrimaryText = Color.FromArgb(255, 11, 15, 20);
    /// <summary>
    /// Weak keys let Fill find the glow shadow that Card made for a card without keeping a dropped
    /// card alive. A Border not built by Card has no entry, and Fill then leaves its shadow alone.
    /// </summary>
    private static readonly ConditionalWeakTable<Border, DropShadow> Shades = new();
    private static readonly Color GlowBlue = Color.FromArgb(255, 37, 99, 235);

    /// <summary>
    /// Pixel grids for the orb figure: each string is one row and each '#' becomes one filled
    /// square in CreatureGeometry, every other character staying empty. Every row here is 11
    /// characters wide, which Creature relies on when it takes the width from the first row.
    /// </summary>
    private static readonly string[] CreatureStand = new[]
    {
        "..#...#....", ".#######...", "##.#.#.##..", ".#######...", "..#...#....",
    };

    /// <summary>
    /// Differs from CreatureStand only in the middle row. Orb swaps it in for the blink, and the
    /// amber orb shows it without animating.
    /// </summary>
    private static readonly string[] CreatureClosed = new[]
    {
        "..#...#....", ".#######...", "#########..", ".#######...", "..#...#....",
    };

    /// <summary>
    /// Running frames cycled by WaitingOrb, one frame per two animation ticks, so the four frames
    /// loop every 8 ticks (960 ms).
    /// </summary>
    private static readonly string[][] CreatureRun = new[]
    {
        new[] { "..#...#....", ".#######...", "##.#.#.##..", ".#######.#.", "..#...#...." },
        new[] { "...#.#.....", ".#######.#.", "##..#..###.", ".#######...", "..#...#...." },
        new[] { "..#...#....", ".#######...", "##.#.#.##..", "#.#######..", "...#.#....#" },
        new[] { "...#.#.....", "#.#######..", ".##.#.#.##.", ".#######...", "..#...#...." },
    };

    /// <summary>
    /// Chooses Orb's colours and behaviour: Amber does not blink, Blue gets no badge, and any value
    /// other than Amber or Green falls into the blue arm.
    /// </summary>
    private enum OrbTone
    {
        Blue = 0,
        Amber = 1,
        Green = 2,
    }

    /// <summary>
    /// Builds the card and the holder that draws its mask and shadows.
    /// </summary>
    public static Border Card(out Grid holder, bool floating = false)
    {
        // The background stops at offset 0.58 and stays flat black below that. Border alphas come
        // from Byte, for example Byte(0.1537) = round(39.19) = 39. OuterBorderEdge paints the
        // background under the 1 px border as well.
        Border card = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(255, 17, 20, 25), Offset = 0.0 },
                    new GradientStop { Color = Color.FromArgb(255, 0, 0, 0), Offset = 0.58 },
                },
            },
            BorderBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop { Color = Color.FromArgb(Byte(0.1537), 255, 255, 255), Offset = 0.0 },
                    new GradientStop { Color = Color.FromArgb(Byte(0.09), 255, 255, 255), Offset = 0.5 },
                },
            },
            BorderThickness = new Thickness(1),
            BackgroundSizing = BackgroundSizing.OuterBorderEdge,
        };
        AutomationProperties.SetName(card, "Sign in");

        // This rectangle is never visible, because the card covers it in holder. Its opaque black
        // alpha is the source of the shadow masks, which is how the shadows take the card's
        // rounded outline rather than the square shape of their sprites.
        Rectangle mask = new()
        {
            Fill = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)),
            IsHitTestVisible = false,
        };

        // The compositor comes from the mask's element visual, so the shadow visuals and the alpha
        // mask belong to the same compositor as the element tree.
        Compositor compositor = ElementCompositionPreview
            .GetElementVisual(mask).Compositor;
        // One sprite per shadow goes into this container. The sprites list is captured by the
        // SizeChanged handler below so each sprite can be resized.
        ContainerVisual shadows = compositor.CreateContainerVisual();
        List<SpriteVisual> sprites = new();

        // Glow shadow: opacity 0.24, radius 18 when floating or 14 otherwise, no offset. Shadow
        // doubles the radius, giving a BlurRadius of 36 or 28. Because Shadow inserts each new
        // sprite at the top, the dark shadow added next draws above the glow.
        DropShadow glow = Shadow(compositor, mask, shadows, sprites,
            GlowBlue, 0.24, floating ? 18 : 14, 0);
        // Dark shadow pushed down 10 px when floating and 6 px otherwise, with a BlurRadius of 28
        // or 20.
        Shadow(compositor, mask, shadows, sprites, Color.FromArgb(255, 0, 0, 0),
            floating ? 0.42 : 0.30, floating ? 14 : 10, floating ? 10 : 6);
        // Only the glow is recorded, because it is the only shadow Fill recolours. AddOrUpdate
        // replaces any earlier entry for the same card.
        Shades.AddOrUpdate(card, glow);

        // The canvas only hosts the shadow visual tree and takes no pointer input.
        Canvas shadowCanvas = new() { IsHitTestVisible = false };
        ElementCompositionPreview.SetElementChildVisual(shadowCanvas, shadows);

        // The sprites and the mask have no size of their own, so they are sized from the card
        // after each layout change. For example, a 460×146 gate card gives 460×146 sprites and a
        // 460×146 mask.
        card.SizeChanged += (_, e) =>
        {
            mask.Width = e.NewSize.Width;
            mask.Height = e.NewSize.Height;
            foreach (SpriteVisual sprite in sprites)
            {
                sprite.Size = new Vector2(
                    (float)e.NewSize.Width, (float)e.NewSize.Height);
            }
        };
        // A Rectangle has a single corner radius, so the mask copies the card's top-left radius.
        // The callback runs only on a change, so the mask stays square until Fill first sets
        // CornerRadius (24, 28 or 30).
        card.RegisterPropertyChangedCallback(
            Border.CornerRadiusProperty,
            (_, _) => mask.RadiusX = mask.RadiusY = card.CornerRadius.TopLeft);

        // Child order is paint order: shadows first, then the mask, then the card on top. Callers
        // place holder, not card, in the tree.
        holder = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { shadowCanvas, mask, card },
        };
        return card;
    }

    /// <summary>One drop shadow, masked by the card shape, on its own sprite.</summary>
    private static DropShadow Shadow(
        Compositor compositor,
        Rectangle mask,
        ContainerVisual shadows,
        List<SpriteVisual> sprites,
        Color color,
        double opacity,
        double radius,
        double y)
    {
        // Each call makes a new DropShadow on its own sprite. The caller's radius is doubled for
        // BlurRadius, so a radius of 10 gives a blur of 20, and the offset is vertical only.
        DropShadow shadow = compositor.CreateDropShadow();
        shadow.Color = color;
        shadow.Opacity = (float)opacity;
        shadow.BlurRadius = (float)(radius * 2);
        shadow.Offset = new Vector3(0, (float)y, 0);
        // GetAlphaMask follows the mask rectangle's current size and radius, so the shadow outline
        // tracks later resizes without being rebuilt.
        shadow.Mask = mask.GetAlphaMask();
        SpriteVisual sprite = compositor.CreateSpriteVisual();
        sprite.Shadow = shadow;
        // Inserting at the top makes each later shadow draw above the earlier ones. The sprite is
        // also added to the list so the caller can size it.
        shadows.Children.InsertAtTop(sprite);
        sprites.Add(sprite);
        return shadow;
    }

    /// <summary>Update visual state from new data; stable across redraws.</summary>
    public static void Fill(
        Border card,
        SmartBarSignIn signIn,
        Action<string> act,
        Action<FrameworkElement, Action<bool>> hover,
        bool ticket = false,
        Func<string, string>? word = null,
        bool floating = false,
        double width = 460,
        bool strip = false)
    {
        // The default word function returns its input unchanged, so labels stay as written when no
        // translation function is passed.
        word ??= w => w;
        // Glow by phase: "done" is green at 0.20 and an expired "gate" is amber at 0.16. Every
        // other phase, a non-expired gate included, falls back to the blue 0.24 glow that Card
        // started with.
        if (Shades.TryGetValue(card, out DropShadow? shade))
        {
            (Color color, double opacity) = signIn.Phase switch
            {
                "done" => (CapsuleGreen, 0.20),
                "gate" when signIn.Expired => (CapsuleAmber, 0.16),
                _ => (GlowBlue, 0.24),
            };
            shade.Color = color;
            shade.Opacity = (float)opacity;
        }
        // Phase strings are matched exactly. The strip flag matters only for "gate", and any phase
        // other than "gate" or "done" (for example "verifying" or an unknown value) gets the
        // waiting pill. Widths are capped: a requested width of 520 gives 460 for the gate, 300
        // for done and 350 otherwise.
        switch (signIn.Phase)
        {
            case "gate" when strip:
                Pill(card, Math.Min(width, 460), StripContent(signIn, act, hover));
                // Runs after Pill, so this right padding of 12 replaces Pill's 10 for the strip.
                card.Padding = new Thickness(8, 0, 12, 0);
                break;
            case "gate":
                card.Width = Math.Min(width, 460);
                // NaN restores automatic height, undoing Pill's fixed 56 when a card returns from
                // a pill phase to the gate. MinHeight then keeps the gate at least 146 tall.
                card.Height = double.NaN;
                card.MinHeight = 146;
                card.CornerRadius = new CornerRadius(floating ? 30 : 24);
                card.Padding = new Thickness(18);
                // The whole child tree is rebuilt on every call. Animated orbs from the old child
                // stop their timers when it is unloaded.
                card.Child = GateContent(signIn, act, hover, ticket, word);
                break;
            case "done":
                Pill(card, Math.Min(width, 300), DoneContent(signIn, word));
                break;
            default:
                Pill(card, Math.Min(width, 350), WaitingContent(
                    signIn.Phase == "verifying", act, hover));
                break;
        }
    }

    /// <summary>
    /// Height 56 with radius 28, half the height, gives fully round ends. MinHeight is reset
    /// because a leftover 146 from the gate would override the 56.
    /// </summary>
    private static void Pill(Border card, double width, UIElement content)
    {
        card.Width = width;
        card.Height = 56;
        card.MinHeight = 0;
        card.CornerRadius = new CornerRadius(28);
        card.Padding = new Thickness(8, 0, 10, 0);
        card.Child = content;
    }

    private static UIElement GateContent(
        SmartBarSignIn signIn,
        Action<string> act,
        Action<FrameworkElement, Action<bool>> hover,
        bool ticket,
        Func<string, string> word)
    {
        // Expired wins over everything: the email is named when it is known. When not expired, the
        // plain prompt is used only when there is no request text and Holds is false; otherwise
        // the copy promises the saved request.
        string title = signIn.Expired ? "Your session expired" : "Sign in to use Talvelor";
        string body = signIn.Expired
            ? (signIn.Email == ""
                ? "Sign in again. Your plan and points are unchanged."
                : "Sign in again as " + signIn.Email + ". Your plan and points are unchanged.")
            : ((signIn.Request == "" && !signIn.Holds)
                ? "Sign in with your Talvelor account to continue."
                : "Your request is saved and sends the moment you're signed in.");
        // A shorter variant of the body text, placed after it inside ThatFits.
        string narrow = signIn.Expired
            ? (signIn.Email == "" ? "Sign in again to continue."
                : "Sign in again as " + signIn.Email + ".")
            : ((signIn.Request == "" && !signIn.Holds)
                ? "Sign in to continue."
                : "Sends the moment you're signed in.");

        StackPanel copy = new() { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(CapsuleText),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        });
        // ThatFits receives the full body first and the narrow variant second, with Room set to
        // 34.
        ThatFits text = new() { Room = 34 };
        text.Children.Add(new TextBlock
        {
            Text = body,
            FontSize = 12.5,
            Foreground = new SolidColorBrush(CapsuleSecondary),
            TextWrapping = TextWrapping.Wrap,
        });
        text.Children.Add(new TextBlock
        {
            Text = narrow,
            FontSize = 12.5,
            Foreground = new SolidColorBrush(CapsuleSecondary),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        copy.Children.Add(text);

        // The 60 px header puts the 48 px orb in an auto-width column and the text in the
        // remaining width.
        Grid header = new()
        {
            Height = 60,
            ColumnSpacing = 14,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        header.Children.Add(Orb(
            signIn.Expired ? OrbTone.Amber : OrbTone.Blue, 48));
        Grid.SetColumn(copy, 1);
        header.Children.Add(copy);

        // Flattens the request to one line: splitting on CR and LF drops empty pieces, the pieces
        // are joined with single spaces, and the result is trimmed. For example "a\r\n\r\nb "
        // becomes "a b", and a request of only spaces becomes "", which shows no bubble.
        string request = string.Join(" ", signIn.Request
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        // The quote bubble appears only when the caller asks for it and the flattened request is
        // non-empty.
        Border? bubble = ticket && request != ""
            ? Ticket(request, word("Not sent"))
            : null;

        // The top gap is 12 when the bubble is present, since the bubble already adds its own 14
        // px top margin, and 14 otherwise. The two star columns give both buttons the same width.
        Grid actions = new()
        {
            Margin = new Thickness(0, bubble != null ? 12 : 14, 0, 0),
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        actions.Children.Add(Button("Not now", "dismiss", false, act, hover));
        ButtonBox primary = Button(
            signIn.Expired ? "Sign in again" : "Sign in", "start", true, act, hover);
        Grid.SetColumn(primary, 1);
        actions.Children.Add(primary);

        StackPanel panel = new();
        panel.Children.Add(header);
        if (bubble != null)
        {
            panel.Children.Add(bubble);
        }
        panel.Children.Add(actions);
        return panel;
    }

    private static UIElement StripContent(
        SmartBarSignIn signIn,
        Action<string> act,
        Action<FrameworkElement, Action<bool>> hover)
    {
        // Follows the same rules as the gate's narrow text, without the trailing period.
        string sub = signIn.Expired
            ? (signIn.Email == "" ? "Sign in again to continue"
                : "Sign in again as " + signIn.Email)
            : ((signIn.Request == "" && !signIn.Holds)
                ? "Sign in to continue" : "Sends once you're signed in");
        // The middle flag sends the subtitle through PopBarView.MiddleCut.
        Grid row = Row(
            Orb(signIn.Expired ? OrbTone.Amber : OrbTone.Blue, 40),
            signIn.Expired ? "Your session expired" : "Sign in to use Talvelor", sub, true);

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        // The icon-only dismiss button and the 32 px primary button line up with the 32 px Circle
        // height.
        buttons.Children.Add(Circle(
            "\uE711", "Not now", "dismiss", act, hover));
        buttons.Children.Add(Button(
            signIn.Expired ? "Sign in again" : "Sign in", "start", true, act, hover, 32));
        // Column 2 is Row's auto-width trailing column, which Row itself leaves empty for callers.
        Grid.SetColumn(buttons, 2);
        row.Children.Add(buttons);
        return row;
    }

    /// <summary>An amber quote bubble holding the un-sent question.</summary>
    private static Border Ticket(string request, string notSent)
    {
        // Three columns: icon, quote and status. The quote takes the star column so it is the part
        // that trims when space runs short.
        Grid row = new()
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        row.Children.Add(new FontIcon
        {
            Glyph = "\uE121",
            FontFamily = Fluent,
            FontSize = 11,
            Foreground = new SolidColorBrush(CapsuleAmber),
            VerticalAlignment = VerticalAlignment.Center,
        });
        TextBlock quote = new()
        {
            Text = "“" + request + "”",
            FontSize = 12.5,
            Foreground = new SolidColorBrush(CapsuleTicketText),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(quote, 1);
        row.Children.Add(quote);
        TextBlock status = new()
        {
            Text = notSent,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(CapsuleAmber),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
        };
        Grid.SetColumn(status, 2);
        row.Children.Add(status);

        // Height 34 with radius 17 gives round ends, and the background is white at alpha 18 of
        // 255.
        Border bubble = new()
        {
            Height = 34,
            CornerRadius = new CornerRadius(17),
            Padding = new Thickness(14, 0, 14, 0),
            Margin = new Thickness(0, 14, 0, 0),
            Background = new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)),
            Child = row,
        };
        // The accessible name carries both the full flattened request and the status, since the
        // visible quote may be trimmed.
        AutomationProperties.SetName(bubble, request + ", " + notSent);
        return bubble;
    }

    private static UIElement WaitingContent(
        bool verifying,
        Action<string> act,
        Action<FrameworkElement, Action<bool>> hover)
    {
        // The verifying state shows no buttons. Otherwise the row offers "reopen" and "dismiss"
        // actions.
        Grid row = Row(
            WaitingOrb(),
            verifying ? "Signing in…" : "Waiting for browser",
            verifying ? "Checking your account" : "Finish signing in on talvelor.com");
        if (!verifying)
        {
            StackPanel buttons = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
            };
            buttons.Children.Add(
                Circle("\uE8A7", "Open sign in again", "reopen", act, hover));
            buttons.Children.Add(
                Circle("\uE711", "Cancel", "dismiss", act, hover));
            Grid.SetColumn(buttons, 2);
            row.Children.Add(buttons);
        }
        return row;
    }

    private static UIElement DoneContent(
        SmartBarSignIn signIn, Func<string, string> word)
    {
        // When Email is empty, Row adds no subtitle line, so only "Signed in" shows.
        Grid row = Row(Orb(OrbTone.Green, 40), word("Signed in"), signIn.Email);
        // While Sending is true, a small active progress ring and label fill Row's trailing
        // column.
        if (signIn.Sending)
        {
            StackPanel status = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            };
            status.Children.Add(new ProgressRing
            {
                Width = 12,
                Height = 12,
                IsActive = true,
                Foreground = new SolidColorBrush(CapsuleGreen),
            });
            status.Children.Add(new TextBlock
            {
                Text = word("Sending"),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(CapsuleGreen),
            });
            Grid.SetColumn(status, 2);
            row.Children.Add(status);
        }
        return row;
    }

    private static Grid Row(
        FrameworkElement orb, string title, string subtitle, bool middle = false)
    {
        // Row is shared by the strip, waiting and done layouts: orb in the auto column, text in
        // the star column, and the third column left for callers.
        Grid row = new()
        {
            ColumnSpacing = 10,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto },
            },
        };
        orb.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(orb);

        StackPanel copy = new()
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        copy.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(CapsuleText),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        });
        // An empty subtitle adds no second line, which keeps the title centred beside the orb on
        // its own.
        if (subtitle != "")
        {
            TextBlock line = new()
            {
                Text = subtitle,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(CapsuleSecondary),
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            };
            copy.Children.Add(middle ? PopBarView.MiddleCut(line) : line);
        }
        Grid.SetColumn(copy, 1);
        row.Children.Add(copy);
        return row;
    }

    /// <summary>
    /// Amber and Green derive their four colours from one base colour through Alpha, while Blue
    /// uses its own literal values. For example Byte(0.34) = round(86.7) = 87 and Byte(0.28) =
    /// round(71.4) = 71.
    /// </summary>
    private static Grid Orb(OrbTone tone, double size)
    {
        (Color inner, Color outer, Color rim, Color figure) = tone switch
        {
            OrbTone.Amber => (Alpha(CapsuleAmber, 0.30), Alpha(CapsuleAmber, 0.07), Alpha(CapsuleAmber, 0.30), CapsuleAmber),
            OrbTone.Green => (Alpha(CapsuleGreen, 0.32), Alpha(CapsuleGreen, 0.08), Alpha(CapsuleGreen, 0.30), CapsuleGreen),
            _ => (Color.FromArgb(Byte(0.34), 82, 158, 255), Color.FromArgb(Byte(0.10), 37, 99, 235), Color.FromArgb(Byte(0.28), 138, 176, 255), CapsuleBlue),
        };
        Grid orb = new() { Width = size, Height = size };
        orb.Children.Add(new Ellipse
        {
            Fill = Lit(inner, outer, 0.72),
            Stroke = new SolidColorBrush(rim),
            StrokeThickness = 1,
        });
        // The 48 px gate orb uses 3 px cells, so the 11×5 grid spans 33×15. Smaller orbs use 2.5
        // px cells, spanning 27.5×12.5.
        double cell = size >= 48 ? 3 : 2.5;
        Path creature = Creature(
            tone == OrbTone.Amber ? CreatureClosed : CreatureStand, figure, cell);
        orb.Children.Add(creature);

        if (tone != OrbTone.Amber)
        {
            // Blink state: the condition reads as (tick % 26 == 0) != shut, so geometry is rebuilt
            // only when the state flips. The figure stays closed for one 120 ms tick out of every
            // 26, about every 3.1 s, and orbs blink together because ticks come from the wall
            // clock.
            bool shut = false;
            Animate(orb, tick =>
            {
                if (tick % 26 == 0 != shut)
                {
                    shut = !shut;
                    creature.Data = CreatureGeometry(
                        shut ? CreatureClosed : CreatureStand, cell);
                }
            });
        }
        // Amber and green orbs get a corner badge. The amber one is 18 px and offset 3 px outward,
        // the green one 16 px and offset 2 px.
        if (tone != OrbTone.Blue)
        {
            bool warn = tone == OrbTone.Amber;
            Grid badge = new()
            {
                Width = warn ? 18 : 16,
                Height = warn ? 18 : 16,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = warn
                    ? new Thickness(0, 0, -3, -3)
                    : new Thickness(0, 0, -2, -2),
            };
            badge.Children.Add(new Ellipse
            {
                Fill = new SolidColorBrush(warn ? CapsuleAmber : CapsuleGreen),
                Stroke = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)),
                StrokeThickness = 2,
            });
            badge.Children.Add(new FontIcon
            {
                Glyph = warn ? "\uE121" : "\uE73E",
                FontFamily = Fluent,
                FontSize = warn ? 9 : 8,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(
                    Color.FromArgb(Byte(warn ? 0.80 : 0.85), 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
            orb.Children.Add(badge);
        }
        return orb;
    }

    /// <summary>
    /// Layers, bottom to top: a rotating conic sweep image, a black 36 px disc that leaves only a 2
    /// px ring of the sweep visible, a lit 36 px disc, and the running figure.
    /// </summary>
    private static Grid WaitingOrb()
    {
        Grid orb = new() { Width = 40, Height = 40 };
        // The centre is half of 40, so the sweep turns about the orb's middle.
        RotateTransform turn = new() { CenterX = 20, CenterY = 20 };
        orb.Children.Add(new Image
        {
            Source = Sweep(CapsuleRunBlue, 0.95, 300),
            Width = 40,
            Height = 40,
            Stretch = Stretch.Fill,
            RenderTransform = turn,
        });
        orb.Children.Add(new Ellipse
        {
            Width = 36,
            Height = 36,
            Fill = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0)),
        });
        orb.Children.Add(new Ellipse
        {
            Width = 36,
            Height = 36,
            Fill = Lit(
                Color.FromArgb(Byte(0.34), 82, 158, 255),
                Color.FromArgb(Byte(0.10), 37, 99, 235), 0.7222222222222222),
        });
        Path figure = Creature(CreatureRun[0], CapsuleRunBlue, 2.5);
        orb.Children.Add(figure);

        // frame starts at 0 to match the CreatureRun[0] geometry already drawn, so the first
        // gait-0 tick builds no new geometry.
        long frame = 0;
        Animate(orb, tick =>
        {
            // 36° per tick makes one full turn every 10 ticks (1.2 s). The gait index changes
            // every second tick and wraps over the frame count.
            turn.Angle = (tick % 10) * 36;
            long gait = (tick / 2) % CreatureRun.Length;
            if (gait != frame)
            {
                frame = gait;
                figure.Data = CreatureGeometry(CreatureRun[frame], 2.5);
            }
        });
        return orb;
    }

    /// <summary>The pixel creature, filled in.</summary>
    private static Path Creature(string[] rows, Color color, double cell)
    {
        // The size comes from the grid, for example 11 × 2.5 = 27.5 wide and 5 × 2.5 = 12.5 high.
        // The render transform shifts the drawn figure right by one cell without changing its
        // layout size.
        Path path = new()
        {
            Data = CreatureGeometry(rows, cell),
            Fill = new SolidColorBrush(color),
            Width = rows[0].Length * cell,
            Height = rows.Length * cell,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransform = new TranslateTransform { X = cell },
            IsHitTestVisible = false,
        };
        return path;
    }

    /// <summary>One rectangle per glyph cell.</summary>
    private static GeometryGroup CreatureGeometry(string[] rows, double cell)
    {
        // One RectangleGeometry is added per '#' cell. The cells never overlap, so the fill rule
        // does not change the result.
        GeometryGroup geometry = new() { FillRule = FillRule.Nonzero };
        for (int y = 0; y < rows.Length; y++)
        {
            for (int x = 0; x < rows[y].Length; x++)
            {
                if (rows[y][x] != '#')
                {
                    continue;
                }
                geometry.Children.Add(new RectangleGeometry
                {
                    Rect = new Rect(x * cell, y * cell, cell, cell),
                });
            }
        }
        return geometry;
    }

    /// <summary>
    /// The tick number is wall-clock milliseconds divided by 120, not a counter, so every animated
    /// element sees the same tick at the same moment. The last check skips a repeated tick, but a
    /// late timer can skip ticks, so step must derive its state from the tick value alone.
    /// </summary>
    private static void Animate(FrameworkElement element, Action<long> step)
    {
        DispatcherTimer timer = new()
        {
            Interval = TimeSpan.FromMilliseconds(120),
        };
        long last = -1;
        void Step()
        {
            long tick = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 120;
            if (tick != last)
            {
                last = tick;
                step(tick);
            }
        }
        timer.Tick += (_, _) => Step();
        // Runs one step at once so the first frame is correct without waiting 120 ms, then starts
        // the timer. Unloaded stops it and a later Loaded restarts it; an element that never loads
        // never animates.
        element.Loaded += (_, _) =>
        {
            Step();
            timer.Start();
        };
        element.Unloaded += (_, _) => timer.Stop();
    }

    /// <summary>
    /// The centre and gradient origin sit at (0.5, 0.3) of the element's bounds, so the bright
    /// inner colour sits above the middle and fades to the outer colour at the given radius.
    /// </summary>
    private static RadialGradientBrush Lit(Color inner, Color outer, double radius) => new()
    {
        Center = new Point(0.5, 0.3),
        GradientOrigin = new Point(0.5, 0.3),
        RadiusX = radius,
        RadiusY = radius,
        GradientStops =
        {
            new GradientStop { Color = inner, Offset = 0.0 },
            new GradientStop { Color = outer, Offset = 1.0 },
        },
    };

    /// <summary>A conic sweep with premultiplied colour.</summary>
    private static WriteableBitmap Sweep(Color color, double most, double span)
    {
        // The bitmap is drawn at 120×120 and shown at 40×40, so the sweep is downscaled.
        const int size = 120;
        WriteableBitmap bitmap = new(size, size);
        byte[] pixels = new byte[size * size * 4];
        double center = size / 2.0;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                double dx = x + 0.5 - center;
                double dy = y + 0.5 - center;
                // A one-pixel soft edge: pixels whose centre lies within 59.5 of the middle get
                // full coverage, and beyond 60.5 they get none.
                double inside = Math.Clamp(center - Math.Sqrt(dx * dx + dy * dy) + 0.5, 0, 1);
                // Angle in degrees, folded into 0–360. Because y grows downward, the angle
                // increases clockwise from the positive x axis.
                double angle = (Math.Atan2(dy, dx) * 180 / Math.PI + 360) % 360;
                // Alpha ramps linearly from 0 at 0° to most at span, and is transparent past span.
                // For example, at 150° with most 0.95 and span 300, alpha is 0.95 × 0.5 = 0.475.
                double alpha = angle <= span ? most * angle / span * inside : 0;
                int i = (y * size + x) * 4;
                // Bytes are written in B, G, R, A order, with each colour channel already
                // multiplied by alpha, as the WriteableBitmap pixel buffer expects premultiplied
                // BGRA.
                pixels[i] = (byte)Math.Round(color.B * alpha);
                pixels[i + 1] = (byte)Math.Round(color.G * alpha);
                pixels[i + 2] = (byte)Math.Round(color.R * alpha);
                pixels[i + 3] = (byte)Math.Round(255 * alpha);
            }
        }
        using (System.IO.Stream stream = bitmap.PixelBuffer.AsStream())
        {
            stream.Write(pixels, 0, pixels.Length);
        }
        // Invalidate makes the bitmap redraw with the pixels just written to its buffer.
        bitmap.Invalidate();
        return bitmap;
    }

    /// <summary>
    /// Maps an opacity from 0 to 1 onto an alpha byte, for example 0.34 → 87.
    /// </summary>
    private static byte Byte(double opacity) =>
        (byte)Math.Round(opacity * 255);

    /// <summary>
    /// Keeps the RGB channels and replaces only the alpha.
    /// </summary>
    private static Color Alpha(Color color, double opacity) =>
        Color.FromArgb(Byte(opacity), color.R, color.G, color.B);

    /// <summary>
    /// Height defaults to 36 with a radius of half the height, so the ends are round. The primary
    /// button adds a second, translucent (alpha 115) text glyph after the title.
    /// </summary>
    private static ButtonBox Button(
        string title,
        string action,
        bool primary,
        Action<string> act,
        Action<FrameworkElement, Action<bool>> hover,
        double height = 36)
    {
        StackPanel content = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 13,
            FontWeight = primary ? FontWeights.SemiBold : FontWeights.Medium,
            Foreground = new SolidColorBrush(primary ? CapsulePrimaryText : CapsuleText),
        });
        if (primary)
        {
            content.Children.Add(new TextBlock
            {
                Text = "↩",
                FontSize = 12,
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(Color.FromArgb(
                    115, CapsulePrimaryText.R, CapsulePrimaryText.G, CapsulePrimaryText.B)),
            });
        }
        SolidColorBrush rest = primary
            ? new SolidColorBrush(CapsulePrimaryFill)
            : new SolidColorBrush(Color.FromArgb(33, 255, 255, 255));
        SolidColorBrush lit = primary
            ? new SolidColorBrush(Color.FromArgb(
                230, CapsulePrimaryFill.R, CapsulePrimaryFill.G, CapsulePrimaryFill.B))
            : new SolidColorBrush(Color.FromArgb(46, 255, 255, 255));
        Border face = new()
        {
            Height = height,
            CornerRadius = new CornerRadius(height / 2),
            Padding = new Thickness(14, 0, 14, 0),
            Background = rest,
            Child = content,
        };
        // The hover callback receives the face and a setter, and the setter swaps between the rest
        // and lit brushes the caller's hover logic chooses.
        hover(face, on => face.Background = on ? lit : rest);

        // The action string is captured both in the ButtonBox constructor delegate and in the
        // Tapped handler. Marking the tap handled keeps it from reaching ancestor Tapped handlers
        // that do not listen for handled events.
        ButtonBox box = new(() => act(action)) { Children = { face } };
        box.Tapped += (_, e) =>
        {
            e.Handled = true;
            act(action);
        };
        // The title doubles as the accessible name, since the content is plain text.
        AutomationProperties.SetName(box, title);
        return box;
    }

    /// <summary>A round icon button with a tooltip.</summary>
    private static ButtonBox Circle(
        string glyph,
        string tip,
        string action,
        Action<string> act,
        Action<FrameworkElement, Action<bool>> hover)
    {
        SolidColorBrush rest = new(Color.FromArgb(33, 255, 255, 255));
        SolidColorBrush lit = new(Color.FromArgb(46, 255, 255, 255));
        // A fixed 32 px face with radius 16 makes a circle. It uses the same rest and lit alphas
        // (33 and 46) as the secondary Button.
        Border face = new()
        {
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(16),
            Background = rest,
            Child = new FontIcon
            {
                Glyph = glyph,
                FontFamily = Fluent,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(CapsuleText),
            },
        };
        hover(face, on => face.Background = on ? lit : rest);
        ButtonBox box = new(() => act(action)) { Children = { face } };
        box.Tapped += (_, e) =>
        {
            e.Handled = true;
            act(action);
        };
        // An icon-only button has no visible label, so the tip serves as both the tooltip and the
        // accessible name.
        ToolTipService.SetToolTip(box, tip);
        AutomationProperties.SetName(box, tip);
        return box;
    }
}
