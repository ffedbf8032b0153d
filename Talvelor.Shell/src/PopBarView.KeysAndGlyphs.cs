/*
 * Turns pointer, keyboard and character input on the pop bar into PopBarAction messages for the
 * app dispatcher, and builds the icons and vector glyphs the bar draws. Moving the bar window runs
 * as StartBarDrag on press, FollowBar on each move and EndBarDrag on release, all sharing barFrom
 * and barMoving. Inset, Report and PlaceRing keep short content centred, send the card size once
 * per look sequence and size, and put the ring over the element registered in owners. Icons
 * resolve to shaped glyphs, SmartBar font glyphs or image URIs; white template images are cached
 * in whites, and parsed path data in Figures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Native;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;

namespace Talvelor.Shell;

internal sealed partial class PopBarView
{
	/// <summary>
	/// Clears the three typed buffers so no pending text goes along with the click. For the ask
	/// panel's add button it also attaches a point 4 pixels below the element's bottom edge, in
	/// askPanel coordinates, so an element 20 tall yields a point 24 below its top.
	/// </summary>
	private void ClickSpot(Spot spot, bool control, bool shift, bool alt)
	{
		typed = null;
		resultTyped = null;
		askTyped = null;
		var input = PopBarAction.Click(spot.Click, spot.Part, control, shift, alt);
		if (spot.Click == look?.Ask?.Add.Id)
		{
			var at = spot.Element.TransformToVisual(askPanel).TransformPoint(new Point(0, spot.Element.ActualHeight + 4));
			input.At(at.X, at.Y);
		}
		Send(input);
	}

	/// <summary>
	/// The invoke callback looks the box up in spotOf when it fires, so invoking does nothing until
	/// a Spot with a Click is registered for it. It then clicks with no modifiers. box is declared
	/// before construction so the lambda can refer to the new instance. An empty name leaves the
	/// automation name unset.
	/// </summary>
	private InvokeBorder Pressable(string name, Func<bool>? on = null, InvokeBorder.Role role = InvokeBorder.Role.Button)
	{
		InvokeBorder? box = null;
		box = new InvokeBorder(
			() =>
			{
				if (spotOf.TryGetValue(box!, out var spot) && spot.Click != null)
					ClickSpot(spot, false, false, false);
			},
			on,
			role);
		if (name != "")
			AutomationProperties.SetName(box, name);
		return box;
	}

	/// <summary>
	/// Leaves barFrom null, so FollowBar and EndBarDrag do nothing, when another drag or edit hold
	/// is active or the handle is zero. The same holds when the press starts in editable or
	/// selectable content, or when either native query fails. Otherwise it stores the cursor and
	/// window top-left as the origin.
	/// </summary>
	private void StartBarDrag(PointerRoutedEventArgs e)
	{
		barFrom = null;
		barMoving = false;
		var hwnd = this.hwnd();
		if (
			drag != null
			|| editHold != null
			|| hwnd == 0
			|| InField(e.OriginalSource as DependencyObject)
			|| !NativeMethods.GetCursorPos(out var cursor)
			|| !NativeMethods.GetWindowRect(hwnd, out var window)
		)
			return;
		barFrom = (cursor.X, cursor.Y, window.Left, window.Top);
	}

	private bool InField(DependencyObject? element)
	{
		// Walks parents up to but not including root, ending at null for an element outside it.
		// Selectable text counts, so dragging there selects text instead of moving the window.
		for (var item = element; item != null && item != root; item = VisualTreeHelper.GetParent(item))
			if (item is TextBox or ScrollBar || item is TextBlock { IsTextSelectionEnabled: true })
				return true;
		return false;
	}

	/// <summary>
	/// Until the cursor leaves the system drag threshold on both axes, the press still counts as a
	/// click. Once either axis reaches it, barMoving latches, pressed is cleared, and the pointer
	/// is captured on host so moves keep arriving.
	/// </summary>
	private void FollowBar(Pointer? pointer, UIElement host)
	{
		var hwnd = this.hwnd();
		if (barFrom is not (var originX, var originY, var left, var top) || hwnd == 0 || !NativeMethods.GetCursorPos(out var cursor))
			return;
		var dx = cursor.X - originX;
		var dy = cursor.Y - originY;
		if (!barMoving)
		{
			// SM_CXDRAG and SM_CYDRAG.
			if (Math.Abs(dx) < NativeMethods.GetSystemMetrics(68) && Math.Abs(dy) < NativeMethods.GetSystemMetrics(69))
				return;
			barMoving = true;
			pressed = null;
			if (pointer != null)
				host.CapturePointer(pointer);
		}
		// The position is always the recorded window corner plus the total cursor offset, so
		// skipped moves add no error. Example: origin (100,100), window at (500,300) and cursor at
		// (110,95) put the window at (510,295).
		NativeMethods.SetWindowPos(hwnd, 0, left + dx, top + dy, 0, 0, NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
	}

	/// <summary>
	/// A press that never crossed the threshold only clears state. A real move is placed one last
	/// time from the current cursor, then the captures on root and card are released and the
	/// dispatcher is told the bar moved.
	/// </summary>
	private void EndBarDrag()
	{
		if (barFrom == null)
			return;
		var moving = barMoving;
		if (moving)
			FollowBar(null, root);
		barFrom = null;
		barMoving = false;
		if (!moving)
			return;
		root.ReleasePointerCaptures();
		cardRoot?.ReleasePointerCaptures();
		app.Dispatcher.PopBar.Moved(id);
	}

	private void OnKey(object sender, KeyRoutedEventArgs e)
	{
		// Keys are ignored with no look or while an input method is composing.
		if (look == null || composing)
			return;
		var ctrl = Down(VirtualKey.Control);
		var shift = Down(VirtualKey.Shift);
		var alt = e.KeyStatus.IsMenuKeyDown;
		// While the hotkey recorder is open, every key is swallowed. Modifier keys report the set
		// held so far. A key that is not an auto-repeat and has a name is sent as the hotkey with
		// that set.
		if (look.Create?.Recorder != null)
		{
			e.Handled = true;
			var held = PopBarHotkeyKeys.Modifiers(ctrl, alt || Down(VirtualKey.Menu), shift, Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows));
			if (KeyWatch.IsModifier((uint)e.Key))
			{
				Send(PopBarAction.HotkeyHeld(held));
				return;
			}
			if (!e.KeyStatus.WasKeyDown && PopBarHotkeyKeys.Name((int)e.Key) is { } key)
				Send(PopBarAction.Hotkey(key, held));
			return;
		}
		var name = KeyName(e.Key, ctrl, shift);
		var editing = look.Mode == "typing" && askBox.FocusState != FocusState.Unfocused;
		// Shift or Alt+Enter without Control in the focused ask box inserts a line break instead
		// of being sent.
		if (editing && e.Key == VirtualKey.Enter && (shift || alt) && !ctrl)
		{
			e.Handled = true;
			NewAskLine();
			return;
		}
		// Returning unhandled lets the text box move its caret between lines. Up or Down only
		// reach the bar when the caret is already on the first or last line.
		if (editing && e.Key is VirtualKey.Up or VirtualKey.Down && !ctrl && !alt && !AskCaretOnEdgeLine(e.Key == VirtualKey.Down))
			return;
		var more = look.More != null ? moreBox.Text : null;
		// Only true when the result box has focus and a non-empty selection.
		var selection = resultBox.FocusState != FocusState.Unfocused && resultBox.SelectionLength > 0;
		if (name != null && PopBarKeys.Takes(look, name, ctrl, shift, alt, selection, more))
		{
			e.Handled = true;
			typed = null;
			resultTyped = null;
			Send(PopBarAction.Key(name, ctrl, shift, alt, selection));
		}
		else if (e.Key == VirtualKey.Tab && look.Mode != "create")
			e.Handled = true;
	}

	/// <summary>
	/// Replaces the selection with one carriage return and puts the caret after it. With "abcd" and
	/// the caret at 2, the text becomes "ab\rcd" with the caret at 3.
	/// </summary>
	private void NewAskLine()
	{
		var index = askBox.SelectionStart;
		var text = askBox.Text;
		askBox.Text = text[..index] + "\r" + text[(index + askBox.SelectionLength)..];
		askBox.SelectionStart = index + 1;
	}

	/// <summary>
	/// Compares rectangle tops of characters with 1 pixel of tolerance, so wrapped lines count as
	/// lines. The first-line check uses the selection start and the last-line check the selection
	/// end. Empty text is on both edges. A trailing '\r' means an empty last line: a caret at the
	/// very end is on it and not on the first, and any other caret is never on the last line.
	/// </summary>
	private bool AskCaretOnEdgeLine(bool last)
	{
		var text = askBox.Text;
		var length = text.Length;
		if (length == 0)
			return true;
		var index = last ? askBox.SelectionStart + askBox.SelectionLength : askBox.SelectionStart;
		if (index == length && text[^1] == '\r')
			return last;
		// At the end of the text no character sits at index, so the trailing edge of the final
		// character gives the caret's line.
		var line = index < length ? askBox.GetRectFromCharacterIndex(index, false).Top : askBox.GetRectFromCharacterIndex(length - 1, true).Top;
		return last ? text[^1] != '\r' && line >= askBox.GetRectFromCharacterIndex(length - 1, false).Top - 1 : line <= askBox.GetRectFromCharacterIndex(0, false).Top + 1;
	}

	private void OnCharacter(UIElement sender, CharacterReceivedRoutedEventArgs e)
	{
		// Characters are left to the text boxes whenever any of the three has focus.
		if (
			look == null
			|| moreBox.FocusState != FocusState.Unfocused
			|| resultBox.FocusState != FocusState.Unfocused
			|| askBox.FocusState != FocusState.Unfocused
		)
			return;
		var character = e.Character.ToString();
		// A character is sent only when it counts as typed and the look takes it, always with no
		// modifiers.
		if (PopBarKeys.TypedChar(character) && PopBarKeys.Takes(look, character, false, false, false, false, null))
		{
			e.Handled = true;
			Send(PopBarAction.Key(character, false, false, false, false));
		}
	}

	/// <summary>
	/// Letters only get a name with Control held: lower case, or upper case with Shift, so
	/// Ctrl+Shift+C gives "C". Unnamed keys give null and OnKey never sends them.
	/// </summary>
	private static string? KeyName(VirtualKey key, bool ctrl, bool shift) =>
		key switch
		{
			VirtualKey.Enter => "Enter",
			VirtualKey.Escape => "Escape",
			VirtualKey.Tab => "Tab",
			VirtualKey.Up => "ArrowUp",
			VirtualKey.Down => "ArrowDown",
			VirtualKey.Left => "ArrowLeft",
			VirtualKey.Right => "ArrowRight",
			VirtualKey.Space => " ",
			VirtualKey.Back => "Backspace",
			_ when ctrl && key is >= VirtualKey.A and <= VirtualKey.Z => ((char)((shift ? 'A' : 'a') + (key - VirtualKey.A))).ToString(),
			_ => null,
		};

	/// <summary>
	/// Only the Down flag is tested, so a toggled lock state alone does not count.
	/// </summary>
	private static bool Down(VirtualKey key) => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

	private void Send(PopBarAction input) => app.Dispatcher.Events.PopBarInput(id, input);

	private void Inset()
	{
		var height = content.ActualHeight;
		// Short content gets equal top and bottom margins. With WindowMinHeight 100 and content 60
		// tall, the margin is 20 each side. Zero or taller content gets none.
		var inset = height > 0 && height < WindowMinHeight ? (WindowMinHeight - height) / 2 : 0;
		if (surface.Margin.Top != inset)
			surface.Margin = new Thickness(0, inset, 0, inset);
	}

	private void Report()
	{
		if (look == null || root.XamlRoot == null)
			return;
		// Width is rounded up to whole pixels.
		var width = (int)Math.Ceiling(content.ActualWidth);
		// The card is held at least WindowMinHeight tall; a shorter content floats in the middle.
		var height = content.ActualHeight > 0 ? (int)Math.Ceiling(Math.Max(content.ActualHeight, WindowMinHeight)) : 0;
		// One report per look sequence and size. A new sequence with an unchanged size is still
		// sent.
		if (width <= 0 || height <= 0 || reported == (look.Seq, width, height))
			return;
		reported = (look.Seq, width, height);
		app.Dispatcher.Events.PopBarSize(id, look.Seq, width, height);
	}

	/// <summary>
	/// Draws the ring 2 pixels outside each edge of the element, in overlay coordinates. An element
	/// at (10,20) sized 30 by 30 gives a ring at (8,18) sized 34 by 34. It is hidden when there is
	/// no ring, the element is unregistered or not yet laid out, or the root has no XamlRoot.
	/// </summary>
	private void PlaceRing()
	{
		if (look?.Ring is { } ring && owners.TryGetValue(ring, out var element) && element.ActualWidth > 0 && root.XamlRoot != null)
		{
			var point = element.TransformToVisual(overlay).TransformPoint(new Point(0, 0));
			this.ring.Width = element.ActualWidth + 4;
			this.ring.Height = element.ActualHeight + 4;
			Canvas.SetLeft(this.ring, point.X - 2);
			Canvas.SetTop(this.ring, point.Y - 2);
			this.ring.Visibility = Visibility.Visible;
		}
		else
			this.ring.Visibility = Visibility.Collapsed;
	}

	/// <summary>
	/// Resolution order is a "glyph:" prefix, then a SmartBar glyph, then an image URI, and
	/// anything else falls back to the terminal glyph. The SmartBar font glyph is drawn 2 units
	/// smaller than its cell.
	/// </summary>
	private FrameworkElement Icon(string icon, double size, Brush ink, bool white = false)
	{
		if (icon.StartsWith("glyph:", StringComparison.Ordinal))
			return Glyph(icon[6..], size, ink, out _);
		// A SmartBar icon picks its own glyph.
		if (SmartBar.Glyph(icon) is { } smart)
		{
			// An app with no glyph gets no icon.
			if (smart == "")
				return new Border { Width = 0, Height = size, Visibility = Visibility.Collapsed };
			return new FontIcon { Glyph = smart, FontFamily = Fluent, FontSize = size - 2, Foreground = ink, Width = size, Height = size };
		}
		if (IconUri(icon) is not { } uri)
			return Glyph("terminal", size, ink, out _);
		var svg = uri.AbsolutePath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);
		var image = new Image
		{
			Width = size,
			Height = size,
			Stretch = Stretch.Uniform,
		};
		AutomationProperties.SetAccessibilityView(image, AccessibilityView.Raw);
		// A template icon is drawn white on a dark theme or when asked; otherwise it is dimmed.
		if (PopBarGlyphs.IsTemplate(icon))
		{
			if (dark || white)
			{
				LoadWhite(image, uri, svg, size);
				return image;
			}
			image.Opacity = 0.88;
		}
		// Both image kinds decode at twice the requested size.
		image.Source = svg
			? new SvgImageSource(uri) { RasterizePixelWidth = size * 2, RasterizePixelHeight = size * 2 }
			: new BitmapImage(uri) { DecodePixelWidth = (int)(size * 2), DecodePixelType = DecodePixelType.Logical };
		return image;
	}

	/// <summary>
	/// Fully qualified paths are accepted, with or without a bare "file:" prefix, so
	/// "file:C:\a.png" becomes the path C:\a.png. Absolute file, http and https URIs are accepted
	/// too. Other input gives null, which Icon turns into the terminal glyph.
	/// </summary>
	internal static Uri? IconUri(string icon)
	{
		// A bare file: prefix is dropped; file:// URIs are kept as they are.
		var raw = icon.StartsWith("file:", StringComparison.Ordinal) && !icon.StartsWith("file://", StringComparison.Ordinal)
			? icon[5..] : icon;
		if (System.IO.Path.IsPathFullyQualified(raw))
			return new Uri(raw);
		if (!(Uri.TryCreate(raw, UriKind.Absolute, out var uri) && uri.Scheme is "file" or "http" or "https"))
			return null;
		return uri;
	}

	/// <summary>
	/// The image has no source until loading finishes. Bytes come from disk or HTTP, are recoloured
	/// white and are cached in whites. SVG keys include the size because they are rasterized per
	/// size; bitmaps are keyed by URI alone.
	/// </summary>
	private async void LoadWhite(Image image, Uri uri, bool svg, double size)
	{
		var key = (svg ? size + ":" : "") + uri.AbsoluteUri;
		try
		{
			if (!whites.TryGetValue(key, out var white))
			{
				var bytes = uri.IsFile ? await File.ReadAllBytesAsync(uri.LocalPath) : await Http.GetByteArrayAsync(uri);
				white = svg ? await WhiteSvg(bytes, size) : await WhiteBitmap(bytes);
				whites[key] = white;
			}
			image.Source = white;
		}
		// Losing an icon to a render or IO error is a repaint, not a crash.
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException or TaskCanceledException or COMException or ArgumentException)
		{
			app.Log.Warn("popbar template icon not drawn", new Dictionary<string, object?> { ["error"] = ex.Message });
		}
	}

	// A shaped glyph is a Viewbox holding a Canvas at the glyph's own size, so the children keep their coordinates.
	private FrameworkElement Glyph(string name, double height, Brush ink, out Action<bool> lit)
	{
		// Unknown names fall back to the terminal glyph. The returned lit callback shows full
		// opacity with no shift, and restarts replays only when switching from off to on. Off
		// applies each rest opacity and horizontal rest shift. Calling it with false starts the
		// glyph at rest.
		var glyph = PopBarGlyphs.Glyph(name, dark) ?? PopBarGlyphs.Glyph("terminal", dark)!;
		var canvas = new Microsoft.UI.Xaml.Controls.Canvas { Width = glyph.Width, Height = glyph.Height, Opacity = glyph.Opacity };
		var resting = new List<(Microsoft.UI.Xaml.Shapes.Path path, PopBarGlyphPart part)>();
		// The system animation setting is read once here. With animations off, no transitions or
		// replays are created, so lit changes take effect at once.
		var moving = new global::Windows.UI.ViewManagement.UISettings().AnimationsEnabled;
		var replays = new List<Storyboard>();
		// Changes to the rest opacity ease over 180ms.
		if (glyph.RestOpacity.HasValue && moving)
			canvas.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(180) };
		foreach (var part in glyph.Parts)
		{
			var path = new Microsoft.UI.Xaml.Shapes.Path { Data = Geometry(part.Data), StrokeThickness = part.Stroke, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Opacity = part.Opacity };
			// The part's own stroke paint wins over ink. A fill paint wins over FillInk, and
			// neither leaves the path unfilled.
			if (part.Stroke > 0)
				path.Stroke = part.StrokePaint != null ? Paint(part.StrokePaint, glyph) : ink;
			if (part.Fill is { } paint)
				path.Fill = Paint(paint, glyph);
			else if (part.FillInk)
				path.Fill = ink;
			if (part.Replay is { Count: > 0 } replay && moving)
				replays.Add(Replay(path, part, replay));
			if (part.RestOpacity.HasValue || part.RestShift != 0)
			{
				if (moving)
				{
					path.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(180) };
					path.TranslationTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(180) };
				}
				resting.Add((path, part));
			}
			canvas.Children.Add(path);
		}
		// Electron draws the glyph inset in its cell, so a shaped glyph keeps its own inset.
		if (glyph.Fit != 1)
		{
			canvas.RenderTransformOrigin = new Point(0.5, 0.5);
			canvas.RenderTransform = new ScaleTransform { ScaleX = glyph.Fit, ScaleY = glyph.Fit };
		}
		// Width keeps the glyph's aspect ratio: a 24 by 16 glyph at height 12 is 18 wide.
		var viewbox = new Microsoft.UI.Xaml.Controls.Viewbox { Width = height * glyph.Width / glyph.Height, Height = height, Stretch = Stretch.Uniform, Child = canvas };
		var wasLit = false;
		lit = on =>
		{
			// A new turn re-arms the replay from its first beat, e.g. search cycling again.
			if (on && !wasLit)
				foreach (var board in replays)
					board.Begin();
			wasLit = on;
			foreach (var (path, part) in resting)
			{
				path.Opacity = on ? part.Opacity : part.RestOpacity ?? part.Opacity;
				path.Translation = on ? default : new Vector3((float)part.RestShift, 0, 0);
			}
			canvas.Opacity = on ? glyph.Opacity : glyph.RestOpacity ?? glyph.Opacity;
		};
		lit(false);
		if (glyph.Spins)
			Spin(viewbox);
		return viewbox;
	}

	// Turns the element once every 0.8 seconds while it is loaded.
	private static void Spin(FrameworkElement element)
	{
		// The centre comes from the explicitly set Width and Height, and any existing
		// RenderTransform is replaced. Unloading stops the turn and loading again restarts it from
		// 0.
		var turn = new RotateTransform { CenterX = element.Width / 2, CenterY = element.Height / 2 };
		element.RenderTransform = turn;
		var animation = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromSeconds(0.8), RepeatBehavior = RepeatBehavior.Forever };
		Storyboard.SetTarget(animation, turn);
		Storyboard.SetTargetProperty(animation, "Angle");
		var board = new Storyboard { Children = { animation } };
		element.Loaded += (_, _) => board.Begin();
		element.Unloaded += (_, _) => board.Stop();
	}

	internal static PathGeometry Geometry(string data)
	{
		// Parsed figures are cached by data string in the static Figures, but every call builds a
		// new PathGeometry from them.
		if (!Figures.TryGetValue(data, out var figures))
		{
			figures = PopBarPath.Figures(data);
			Figures[data] = figures;
		}
		var geometry = new PathGeometry();
		foreach (var part in figures)
		{
			var figure = new PathFigure { StartPoint = P(part.Start), IsClosed = part.Closed, IsFilled = true };
			// Cubic, quadratic and arc segments map to their XAML kinds, with Sweep true meaning
			// clockwise. Any other segment becomes a straight line to its end point.
			foreach (PopBarSegment segment in part.Segments)
				figure.Segments.Add(segment switch
				{
					PopBarCubic cubic => new BezierSegment { Point1 = P(cubic.C1), Point2 = P(cubic.C2), Point3 = P(cubic.To) },
					PopBarQuad quad => new QuadraticBezierSegment { Point1 = P(quad.C), Point2 = P(quad.To) },
					PopBarArc arc => new ArcSegment { Point = P(arc.To), Size = new Size(arc.Rx, arc.Ry), RotationAngle = arc.Rotation, IsLargeArc = arc.Large, SweepDirection = arc.Sweep ? SweepDirection.Clockwise : SweepDirection.Counterclockwise },
					_ => new LineSegment { Point = P(segment.To) },
				});
			geometry.Figures.Add(figure);
		}
		return geometry;
	}

	private static Point P(PopBarPoint p) => new(p.X, p.Y);
}
