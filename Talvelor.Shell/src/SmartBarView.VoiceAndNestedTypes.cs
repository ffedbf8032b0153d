/*
 * Builds the smart bar's voice-input controls. A mic button shows when voice is offered and no
 * dictation is running. While dictation runs, a glass capsule with cancel, stop and animated level
 * bars takes its place. RenderVoice picks between them from the actions row and turns a per-frame
 * handler on or off; that handler picks new bar targets every 100 ms and eases the bars toward
 * them. Small nested types hold button and bead state, reserve and draw mention chips inside text,
 * and run a reusable live-screen picker flyout whose showings are numbered by a counter that both
 * showing and closing increment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Talvelor.Shell.Core.Native;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
	/// <summary>
	/// Fully transparent brush, also passed to PanelStyle as the picker panel's fill.
	/// </summary>
	internal static readonly Microsoft.UI.Xaml.Media.SolidColorBrush ClearFill = 
		new(Windows.UI.Color.FromArgb(0, 0, 0, 0));
	private static readonly Microsoft.UI.Xaml.Media.FontFamily Fluent = new(
		"Segoe Fluent Icons,Segoe MDL2 Assets");
	private static readonly Microsoft.UI.Xaml.Media.FontFamily Mono = new(
		"Cascadia Mono,Consolas");
	/// <summary>
	/// Splits a label that ends in one parenthesised part, e.g. "Cancel (Esc)" gives group 1
	/// "Cancel" and group 2 "(Esc)"; the last part may not itself contain parentheses.
	/// </summary>
	private static readonly Regex Shortcut = new(
		"^(.+) (\\([^()]+\\))$");
	private static readonly object GlassLayer = new();
	private static readonly TimeSpan LoadingHandover = TimeSpan.FromSeconds(0.1);
	/// <summary>
	/// Reflection lookup of UIElement's non-public instance ProtectedCursor property; it is null
	/// when the property is not found, so any use must check it.
	/// </summary>
	private static readonly System.Reflection.PropertyInfo? GripCursor =
		typeof(UIElement).GetProperty("ProtectedCursor",
			System.Reflection.BindingFlags.Instance |
			System.Reflection.BindingFlags.NonPublic);
	/// <summary>
	/// One process-wide clock; OnVoiceFrame reads its milliseconds both to schedule new bar targets
	/// and to measure how far each tween has progressed.
	/// </summary>
	private static readonly Stopwatch VoiceClock = Stopwatch.StartNew();

	/// <summary>
	/// Draws the cog path on a 20x20 canvas and scales it uniformly into a 16.5 box; hit testing is
	/// off so clicks pass to the button that hosts it.
	/// </summary>
	private static Microsoft.UI.Xaml.Controls.Viewbox ToolCogGlyph(
		Microsoft.UI.Xaml.Media.Brush ink)
	{
		var canvas = new Microsoft.UI.Xaml.Controls.Canvas
		{
			Width = 20,
			Height = 20,
		};
		var path = new Microsoft.UI.Xaml.Shapes.Path
		{
			Data = PopBarView.Geometry(ToolCog),
		};
		path.Fill = ink;
		canvas.Children.Add(path);
		return new Microsoft.UI.Xaml.Controls.Viewbox
		{
			Width = 16.5,
			Height = 16.5,
			Stretch = Stretch.Uniform,
			Child = canvas,
			IsHitTestVisible = false,
		};
	}

	/// <summary>
	/// Adds two alternatives to the trailing panel, both collapsed: the mic row button and the
	/// dictation capsule. RenderVoice later makes at most one visible, so this must run before the
	/// first RenderVoice.
	/// </summary>
	private void BuildVoice(Microsoft.UI.Xaml.Controls.Panel trailing)
	{
		voiceAction = RowButton("Voice Input", () => bar.Toolbar(id, "voiceInput"),
			SmartBarView.Rest.Bead);
		SetActionGlyph(voiceAction, "mic", () => IslandView.Lucide(
			"M12 2 A3 3 0 0 0 9 5 V12 A3 3 0 0 0 15 12 V5 A3 3 0 0 0 12 2 Z M18.5 10 V12 A6.5 6.5 0 0 1 5.5 12 V10 M12 18.5 V22 M8.5 22 H15.5",
			20.7, 1.86, micInk));
		PaintAction(voiceAction);
		// Retint callbacks run on theme change, so the mic repaints with the new palette.
		retints.Add(() => PaintAction(voiceAction));
		voiceAction.Button.Visibility = Visibility.Collapsed;
		AutomationProperties.SetAutomationId(voiceAction.Button, "chat-voice-input");
		trailing.Children.Add(voiceAction.Button);
		// Three columns: cancel sized to content on the left, the bars taking the remaining width
		// in the middle, stop sized to content on the right.
		var capsuleRow = new Microsoft.UI.Xaml.Controls.Grid
		{
			Padding = new Thickness(3, 0, 3, 0),
		};
		capsuleRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto,
		});
		capsuleRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1, GridUnitType.Star),
		});
		capsuleRow.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto,
		});
		voiceCancel = CapsuleButton(XGlyph, "Cancel (Esc)", "voiceCancel");
		capsuleRow.Children.Add(voiceCancel);
		voiceBars = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Spacing = 3,
			Height = 17,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			IsHitTestVisible = false,
		};
		for (var i = 0; i < voiceShown.Length; i++)
		{
			// Every bar starts 3 px tall in the shown, start and target arrays alike, so the first
			// tween rises from a flat row.
			voiceShown[i] = voiceFrom[i] = voiceTo[i] = 3;
			voiceBars.Children.Add(new Microsoft.UI.Xaml.Shapes.Rectangle
			{
				Width = 3,
				Height = 3,
				RadiusX = 1.5,
				RadiusY = 1.5,
				Fill = Ink(0.92),
				VerticalAlignment = VerticalAlignment.Center,
			});
		}
		Microsoft.UI.Xaml.Controls.Grid.SetColumn(voiceBars, 1);
		capsuleRow.Children.Add(voiceBars);
		voiceStop = CapsuleButton(CheckGlyph, "Stop", "voiceStop");
		Microsoft.UI.Xaml.Controls.Grid.SetColumn(voiceStop, 2);
		capsuleRow.Children.Add(voiceStop);
		var content = new Microsoft.UI.Xaml.Controls.Grid();
		content.Children.Add(capsuleRow);
		// The progress view shares the grid cell with the button row; RenderVoice shows one or the
		// other.
		content.Children.Add(voiceProgress.View);
		voiceCapsule = new SmartBarView.GlassCapsule(new Thickness(0))
		{
			Width = 98,
			Height = 28,
			VerticalAlignment = VerticalAlignment.Center,
			Visibility = Visibility.Collapsed,
			Child = content,
		};
		GlassBead(voiceCapsule, 14);
		Label("Voice Input", word => AutomationProperties.SetName(voiceCapsule, word));
		var glass = new GlassBackdrop(light);
		var menu = new MenuFlyout
		{
			ShouldConstrainToRootBounds = false,
			SystemBackdrop = glass,
			MenuFlyoutPresenterStyle = MenuPresenter(light),
		};
		menu.Items.Add(MenuItem("Settings", SettingsGlyph, "voiceSettings"));
		menu.Items.Add(MenuItem("History", HistoryGlyph, "voiceHistory"));
		MenuWatch.Track(menu);
		// Both the backdrop and the presenter style depend on light, so both are rebuilt together
		// when the theme changes.
		retints.Add(() =>
		{
			glass.SetLight(light);
			menu.MenuFlyoutPresenterStyle = MenuPresenter(light);
		});
		voiceCapsule.RightTapped += (_, e) =>
		{
			// Marking the event handled keeps ancestors from acting on the same right tap; the
			// menu opens at the pointer position.
			e.Handled = true;
			menu.ShowAt(voiceCapsule, new FlyoutShowOptions
			{
				Position = e.GetPosition(voiceCapsule),
			});
		};
		trailing.Children.Add(voiceCapsule);
	}

	/// <summary>
	/// Builds a round icon button that sends its action name to bar.Toolbar. The glyph's brush is
	/// kept and its colour changed in place on hover, leave and retint, so the glyph is never
	/// rebuilt.
	/// </summary>
	private SmartBarView.ButtonBox CapsuleButton(string glyph, string tip, string action)
	{
		var button = new ButtonBox(() => bar.Toolbar(id, action))
		{
			Width = BarKeycap,
			Height = BarKeycap,
			CornerRadius = new Microsoft.UI.Xaml.CornerRadius(11),
			BorderThickness = IslandView.CrystalEdge,
			VerticalAlignment = VerticalAlignment.Center,
			Tag = "button",
		};
		var ink = new Microsoft.UI.Xaml.Media.SolidColorBrush(CapsuleInk(false));
		button.Children.Add(Centered(IslandView.Lucide(glyph, 12, 2.4, ink)));
		PaintControl(button, SmartBarView.Rest.Bare, false, false);
		button.PointerEntered += (_, _) =>
		{
			PaintControl(button, SmartBarView.Rest.Bare, true, false);
			ink.Color = CapsuleInk(true);
		};
		Leaves(button, () =>
		{
			PaintControl(button, SmartBarView.Rest.Bare, false, false);
			ink.Color = CapsuleInk(false);
		});
		retints.Add(() => ink.Color = CapsuleInk(false));
		button.Tapped += (_, e) =>
		{
			e.Handled = true;
			bar.Toolbar(id, action);
		};
		Tip(button, tip);
		return button;
	}

	/// <summary>
	/// Dark theme uses white at 0.95 when lit, otherwise the island action ink; light theme uses
	/// ink at 0.92 opacity when lit and 0.55 otherwise.
	/// </summary>
	private Windows.UI.Color CapsuleInk(bool lit)
	{
		if (!light)
		{
			return lit ? WhiteColor(0.95) : IslandView.ActionInk;
		}
		return InkColor(lit ? 0.92 : 0.55);
	}

	private static FrameworkElement Centered(FrameworkElement child)
	{
		child.HorizontalAlignment = HorizontalAlignment.Center;
		child.VerticalAlignment = VerticalAlignment.Center;
		child.IsHitTestVisible = false;
		return child;
	}

	/// <summary>
	/// Three states follow from the row. With no dictation, only the mic shows, and only if
	/// row.Voice is set. While recording, the capsule shows with cancel, bars and stop, and frames
	/// run. While processing, the capsule shows only the progress view, and frames stop.
	/// </summary>
	private void RenderVoice(Talvelor.Shell.Core.Native.SmartBarActions row)
	{
		var dictation = row.Dictation;
		voiceAction!.Button.Visibility = Shows(row.Voice && dictation is null);
		voiceCapsule!.Visibility = Shows(dictation is not null);
		var working = dictation?.Processing ?? false;
		VoiceFrames(dictation is not null && !working);
		voiceProgress.Show(working);
		voiceCancel!.Visibility = Shows(!working);
		voiceStop!.Visibility = Shows(!working);
		voiceBars!.Visibility = Shows(!working);
	}

	/// <summary>
	/// Acts only on a change, so OnVoiceFrame is never subscribed twice. Clearing voiceNext makes
	/// the first frame pick targets at once. The reduced-motion setting is read again on each
	/// start.
	/// </summary>
	private void VoiceFrames(bool on)
	{
		if (on != voiceFrames)
		{
			voiceFrames = on;
			voiceNext = null;
			if (on)
			{
				voiceStill = !new UISettings().AnimationsEnabled;
				CompositionTarget.Rendering += OnVoiceFrame;
			}
			else
			{
				CompositionTarget.Rendering -= OnVoiceFrame;
			}
		}
	}

	/// <summary>
	/// Runs once per rendered frame while frames are on. New targets are picked every 100 ms and
	/// each tween lasts 200 ms, so a tween is cut off halfway, at eased 0.5, by the next retarget,
	/// which starts from wherever the bars then are.
	/// </summary>
	private void OnVoiceFrame(object? sender, object e)
	{
		var dictation = look?.Actions?.Dictation;
		// Stops itself as soon as dictation ends or enters processing, even if RenderVoice has not
		// run yet.
		if (dictation is null || dictation.Processing)
		{
			VoiceFrames(false);
		}
		else
		{
			var elapsed = VoiceClock.ElapsedMilliseconds;
			if (voiceNext is not { } next || elapsed >= next)
			{
				// The level is clamped to 0–1 before use; 17 matches the bars panel's height.
				var targets = IslandVoiceBars.Speech(Math.Clamp(dictation.Level, 0, 1), 17, Random.Shared.NextDouble, 3);
				// Copying the current heights into the start array lets the new tween begin where
				// the bars stand, with no jump.
				Array.Copy(voiceShown, voiceFrom, voiceShown.Length);
				Array.Copy(targets, voiceTo, targets.Length);
				voiceStart = elapsed;
				voiceNext = elapsed + 100;
			}
			// With reduced motion t is 1 at once; otherwise it runs from 0 to 1 over 200 ms.
			var t = voiceStill ? 1 : Math.Clamp((elapsed - voiceStart) / 200.0, 0, 1);
			// Smoothstep easing. For a bar going from 3 to 13, 50 ms after retarget t is 0.25 and
			// eased is 0.15625, so the height is 3 + 10 × 0.15625 ≈ 4.56.
			var eased = t * t * (3 - 2 * t);
			for (var i = 0; i < voiceShown.Length; i++)
			{
				voiceShown[i] = voiceFrom[i] + (voiceTo[i] - voiceFrom[i]) * eased;
				((FrameworkElement)voiceBars!.Children[i]).Height = voiceShown[i];
			}
			// With reduced motion the bars jump to their targets once and frames stop, so the bars
			// hold still until frames restart.
			if (voiceStill)
			{
				VoiceFrames(false);
			}
		}
	}

	private void PaintCalculatorEdge(bool on)
	{
		calculatorCard.BorderBrush = CardEdge(on ? 0.14 : 0.09);
	}

	private void PaintCopyAnswer(bool on)
	{
		PaintBarButton(copyAnswer, on);
	}

	private bool InlineModeEnabled()
	{
		return look?.InlineMode ?? false;
	}

	private void HoverInlineMode()
	{
		// The flag limits repainting to the first time the cursor is found over the button.
		if (!inlineHovered && CursorOver(inlineButton))
		{
			inlineHovered = true;
			PaintInlineMode();
		}
	}

	/// <summary>
	/// Appends one column to the grid and puts part in it, so parts line up left to right in call
	/// order; fills gives that column the remaining width.
	/// </summary>
	private static void AddLeading(Microsoft.UI.Xaml.Controls.Grid leading,
		FrameworkElement part, bool fills = false)
	{
		leading.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = fills ? new GridLength(1, GridUnitType.Star) : GridLength.Auto,
		});
		Microsoft.UI.Xaml.Controls.Grid.SetColumn(part, leading.ColumnDefinitions.Count - 1);
		leading.Children.Add(part);
	}

	/// <summary>
	/// Builds a text key from both endpoints, e.g. points (1,2) and (3,4) give "1,2,3,4".
	/// </summary>
	internal static string LineKey((Windows.Foundation.Point, Windows.Foundation.Point) line)
	{
		return $"{line.Item1.X},{line.Item1.Y},{line.Item2.X},{line.Item2.Y}";
	}

	/// <summary>
	/// Pairs a row button with its rest style, plus hover, open, active and glyph state that the
	/// painting code reads and updates.
	/// </summary>
	private sealed class ActionButton
	{
		public ActionButton(SmartBarView.ButtonBox button, SmartBarView.Rest rest)
		{
			Button = button;
			Rest = rest;
		}

		public SmartBarView.ButtonBox Button { get; }

		public SmartBarView.Rest Rest { get; }

		public bool Hovered { get; set; }

		public bool Open { get; set; }

		public bool Active { get; set; }

		public string? Glyph { get; set; }
	}

	/// <summary>
	/// The fill's two stops, at offsets 0 and 1, are created without colours; the brushes are made
	/// once per look and recoloured in place.
	/// </summary>
	private sealed class ButtonLook
	{
		public bool Active;
		public bool Hover;
		public Microsoft.UI.Xaml.Media.Animation.Storyboard? Run;
		public readonly LinearGradientBrush Fill;
		public readonly Microsoft.UI.Xaml.Media.SolidColorBrush Edge;

		public ButtonLook()
		{
			var fill = new LinearGradientBrush();
			fill.GradientStops.Add(new GradientStop { Offset = 0 });
			fill.GradientStops.Add(new GradientStop { Offset = 1 });
			Fill = fill;
			Edge = new Microsoft.UI.Xaml.Media.SolidColorBrush();
		}
	}

	/// <summary>
	/// Reserves room for a mention chip inside the text as a run of figure spaces (U+2007), then
	/// draws the chip face over that run on a separate canvas.
	/// </summary>
	private sealed class SmartBarChips : MentionChips
	{
		private SmartBarView view;
		private const double Pad = 5;
		private const double IconSide = 16;
		private const double Gap = 4;
		private const double TitleSize = 12.5;
		private const double MaxWidth = 144;
		private const double FaceHeight = 21;
		private double figure;

		public SmartBarChips(SmartBarView view)
		{
			this.view = view;
		}

		public override string Span(string title, string icon, string commandType)
		{
			// Chip width is 30 plus the measured title width, capped at 144. With a 60 px title
			// and a 7 px figure space, that is 90 px, or ceil(12.86) = 13 spaces; the count is
			// never below 2.
			var width = Math.Min(MaxWidth, 30 + TitleWidth(title));
			return new string('\u2007', Math.Max(2, (int)Math.Ceiling(width / Figure())));
		}

		public override void Draw(Microsoft.UI.Xaml.Controls.Canvas layer, MentionField.Chip chip,
			double left, double top, double width, double line)
		{
			// The face is at most 21 px tall and is centred on the line; on an 18 px line it is 20
			// tall and sits 1 px above the line's top.
			var height = Math.Min(FaceHeight, line + 2);
			var stack = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Spacing = Gap,
				VerticalAlignment = VerticalAlignment.Center,
			};
			// An empty icon name falls back to "sf:app".
			var icon = view.Icon(chip.Icon == "" ? "sf:app" : chip.Icon, IconSide);
			icon.VerticalAlignment = VerticalAlignment.Center;
			stack.Children.Add(icon);
			stack.Children.Add(new TextBlock
			{
				Text = chip.Title,
				FontSize = TitleSize,
				FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
				Foreground = view.foreground,
				MaxLines = 1,
				TextWrapping = TextWrapping.NoWrap,
				TextTrimming = TextTrimming.CharacterEllipsis,
				MaxWidth = Math.Max(0, width - 2 * Pad - IconSide - Gap),
				VerticalAlignment = VerticalAlignment.Center,
			});
			var face = new Border
			{
				Width = width,
				Height = height,
				CornerRadius = new Microsoft.UI.Xaml.CornerRadius(4),
				Background = Face,
				Padding = new Thickness(Pad, 0, Pad, 0),
				Child = stack,
			};
			Microsoft.UI.Xaml.Controls.Canvas.SetLeft(face, left);
			Microsoft.UI.Xaml.Controls.Canvas.SetTop(face, top + (line - height) / 2);
			layer.Children.Add(face);
		}

		/// <summary>
		/// Measures 20 figure spaces in the input's font and size and caches the width of one. If
		/// the measurement is 0, it uses 0.55 times the font size.
		/// </summary>
		private double Figure()
		{
			if (figure <= 0)
			{
				var probe = new TextBlock
				{
					Text = new string('\u2007', 20),
					FontSize = view.input.FontSize,
					FontFamily = view.input.FontFamily,
				};
				probe.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
				figure = probe.DesiredSize.Width > 0
					? probe.DesiredSize.Width / 20
					: view.input.FontSize * 0.55;
			}
			return figure;
		}

		/// <summary>
		/// Measures the title at the same size and weight Draw uses for it.
		/// </summary>
		private static double TitleWidth(string title)
		{
			var probe = new TextBlock
			{
				Text = title,
				FontSize = TitleSize,
				FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
			};
			probe.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
			return probe.DesiredSize.Width;
		}

		private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush Face =
			SmartBarView.Solid(64, 128, 128, 128);
	}

	/// <summary>
	/// Holds the glass rectangle and the composition edge brush and shadow of one bead, with its
	/// lit and active flags.
	/// </summary>
	private sealed class Bead
	{
		public Bead(Microsoft.UI.Xaml.Shapes.Rectangle glass,
			Microsoft.UI.Composition.CompositionColorBrush edge,
			Microsoft.UI.Composition.DropShadow shadow)
		{
			Glass = glass;
			Edge = edge;
			Shadow = shadow;
		}

		public Microsoft.UI.Xaml.Shapes.Rectangle Glass { get; }

		public Microsoft.UI.Composition.CompositionColorBrush Edge { get; }

		public Microsoft.UI.Composition.DropShadow Shadow { get; }

		public bool Lit { get; set; }

		public bool Active { get; set; }
	}

	/// <summary>
	/// A grid whose first child is a padded border; Child reads and writes that border's content,
	/// leaving the grid free for further layers.
	/// </summary>
	internal sealed class GlassCapsule : Microsoft.UI.Xaml.Controls.Grid
	{
		private readonly Border room;

		public GlassCapsule(Thickness inset)
		{
			room = new Border
			{
				Padding = inset,
			};
			Children.Add(room);
		}

		public UIElement Child
		{
			get => room.Child;
			set => room.Child = value;
		}
	}

	internal sealed partial class LiveScreenPicker
	{
		private Talvelor.Shell.Core.Native.LiveScreenTargets targets;
		private Talvelor.Shell.Core.TagLog log;
		private Func<nint> hwnd;
		private readonly Func<string, string> say;
		private const string MonitorGlyph = "M4 3 H20 A2 2 0 0 1 22 5 V15 A2 2 0 0 1 20 17 H4 A2 2 0 0 1 2 15 V5 A2 2 0 0 1 4 3 Z M8 21 H16 M12 17 V21";
		private const int ThumbnailJobs = 4;
		private Flyout? panel;
		private GlassBackdrop? glass;
		private bool light;
		private Microsoft.UI.Xaml.Controls.Grid? screensGrid;
		private Microsoft.UI.Xaml.Controls.Grid? windowsGrid;
		private TextBlock? status;
		private readonly List<Tile> tiles;
		private IReadOnlyList<Talvelor.Shell.Core.Native.LiveScreenTile> screens;
		private IReadOnlyList<Talvelor.Shell.Core.Native.LiveScreenTile>? windows;
		private Talvelor.Shell.Core.Native.SmartBarLiveScreen? live;
		private Action<string>? choose;
		private string? chosen;
		/// <summary>
		/// Numbers each showing. Show and the Closed handler both increment it, so a ticket from an
		/// earlier showing no longer equals the counter.
		/// </summary>
		private int opening;

		public LiveScreenPicker(Talvelor.Shell.Core.Native.LiveScreenTargets targets,
			Talvelor.Shell.Core.TagLog log, Func<nint> hwnd,
			Func<string, string>? word = null)
		{
			this.targets = targets;
			this.log = log;
			this.hwnd = hwnd;
			// Without a translator, text is passed through unchanged.
			say = word ?? (text => text);
			tiles = new List<Tile>();
			screens = Array.Empty<Talvelor.Shell.Core.Native.LiveScreenTile>();
		}

		public event Action? Closed;

		public bool IsOpen => panel?.IsOpen ?? false;

		public void Show(FrameworkElement anchor, Talvelor.Shell.Core.Native.SmartBarLiveScreen live,
			Action<string> choose, bool light = false)
		{
			// The theme is compared before this.light is overwritten. A reused panel gets its
			// backdrop and style updated only when the theme changed.
			if (panel is not null && light != this.light)
			{
				glass!.SetLight(light);
				panel.FlyoutPresenterStyle = SmartBarView.PanelStyle(light, 560, 10, SmartBarView.ClearFill, 1);
			}
			this.light = light;
			// The flyout is built once and kept; later calls only replace its content.
			if (panel is null)
			{
				glass = new GlassBackdrop(light);
				panel = new Flyout
				{
					ShouldConstrainToRootBounds = false,
					AreOpenCloseAnimationsEnabled = false,
					SystemBackdrop = glass,
					FlyoutPresenterStyle = SmartBarView.PanelStyle(light, 560, 10, SmartBarView.ClearFill, 1),
				};
				panel.Closed += (_, _) =>
				{
					// Closing discards the tiles and invalidates the current ticket before
					// listeners hear of it.
					opening++;
					tiles.Clear();
					Closed?.Invoke();
				};
			}
			this.live = live;
			this.choose = choose;
			var ticket = ++opening;
			// The screen list is fetched fresh on every show; windows is reset to null, which
			// Render treats as an empty list.
			screens = targets.Screens();
			windows = null;
			tiles.Clear();
			// The content must be set before ShowAt because PanelAt measures panel.Content to
			// place the panel.
			panel.Content = Content();
			panel.ShowAt(anchor, new FlyoutShowOptions
			{
				Placement = FlyoutPlacementMode.BottomEdgeAlignedLeft,
				Position = PanelAt(anchor),
			});
			Load(ticket);
		}

		public void Hide()
		{
			panel?.Hide();
		}

		/// <summary>
		/// Does nothing while closed and hides the panel once the live target is gone. Tiles are
		/// repainted only when the chosen id changes.
		/// </summary>
		public void Render(Talvelor.Shell.Core.Native.SmartBarLiveScreen? live)
		{
			if (!IsOpen)
			{
				return;
			}
			if (live?.Target is null)
			{
				Hide();
				return;
			}
			this.live = live;
			var picked = Talvelor.Shell.Core.Native.LiveScreenTargets.Chosen(live, screens,
				windows ?? Array.Empty<Talvelor.Shell.Core.Native.LiveScreenTile>());
			if (picked == chosen)
			{
				return;
			}
			chosen = picked;
			foreach (var tile in tiles)
			{
				Paint(tile);
			}
		}

		private Windows.Foundation.Point PanelAt(FrameworkElement anchor)
		{
			var content = (FrameworkElement)panel!.Content;
			// Measures at width 540 and adds 2 to each side length before asking PanelOver for a
			// position against the window handle.
			content.Measure(new Windows.Foundation.Size(540, double.PositiveInfinity));
			return SmartBarView.PanelOver(anchor, hwnd(), content.DesiredSize.Width + 2,
				content.DesiredSize.Height + 2, null);
		}
	}
}
