/*
 * Builds and refreshes the pop bar's create panel, a card whose step (describe, form, hotkey or
 * icon) is chosen by which part of the card is present. BuildCreate lays the panel's grid rows out
 * again only when that step changes and crossfades the old body into the new one. It then fills
 * the step's controls from the card's look objects. Text boxes report typing through Send and
 * record it in createTyped, and SetCreateText uses that record to decide whether the core's value
 * may overwrite a box. The settingText flag mutes the TextChanging handler while code writes a
 * box. Clickable pieces register through AddSpot under ids such as createSave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.UI.ViewManagement;
using Talvelor.Shell.Core.Native;
using Talvelor.Shell.Core.Frames;
using Microsoft.UI.Composition;
using Talvelor.Shell.Native;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Size = Windows.Foundation.Size;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment;
using Windows.UI.Text;
using Microsoft.UI.Text;

namespace Talvelor.Shell;

internal sealed partial class PopBarView
{
   /// <summary>
   /// A plain field for one measured field in the composer.
   /// </summary>
   private TextBox CreateBox(string field, double size, bool multiline, Func<bool> shows)
   {
      // Zero MinHeight and horizontal-only padding leave height and vertical padding for a caller
      // such as CentreLine to set; spell check and text prediction are off.
      TextBox box = new TextBox()
      {
         FontFamily = PopBarView.Text,
         FontSize = size,
         MinHeight = 0.0,
         Padding = new Thickness(11.0, 0.0, 11.0, 0.0),
         AcceptsReturn = multiline,
         TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
         IsSpellCheckEnabled = false,
         IsTextPredictionEnabled = false
      };
      if (multiline)
         ScrollViewer.SetVerticalScrollBarVisibility(box, ScrollBarVisibility.Auto);
      Plain(box);
      box.TextChanging += (sender, _) =>
      {
         // settingText is raised only while SetCreateText writes the box, so a programmatic write
         // is not reported as typing; shows() lets the owner mute a box whose step is not on
         // screen.
         if (settingText || !shows())
            return;
         string text = Lines(sender.Text);
         // The text goes through Lines before it is stored per box and sent, so SetCreateText can
         // compare it with the core's next value.
         createTyped[sender] = text;
         Send(PopBarAction.Text(field, text));
      };
      box.Loaded += (_, __) => HideDeleteButton(box);
      // composing tracks whether an IME composition is in progress in this box.
      box.TextCompositionStarted += (_, __) => composing = true;
      box.TextCompositionEnded += (_, __) => composing = false;
      return box;
   }

   private static void CentreLine(TextBox box, double height, double size)
   {
      // Assumes one text line is ceil(size × 4/3) tall and splits the rest evenly: height 40 and
      // size 15 give a 20-high line and 10 of padding above and below.
      double pad = (height - Math.Ceiling(size * 4.0 / 3.0)) / 2.0;
      box.Height = height;
      box.Padding = new Thickness(box.Padding.Left, pad, box.Padding.Right, pad);
   }

   /// <summary>
   /// Leaves a user's typing alone and otherwise says what the core holds, so a field
   /// never fights itself or shows yesterday's text.
   /// </summary>
   private void SetCreateText(TextBox box, string text, string placeholder)
   {
      // A missing entry, or a null one left by an earlier sync, both read as "nothing pending"
      // here.
      string typedText;
      this.createTyped.TryGetValue(box, out typedText);
      // The box is synced only if nothing typed is pending or the core has caught up with the
      // typing. If the user typed "ab" and the core still holds "a", the box is left alone. Once
      // the core sends "ab", the entry is cleared and no write happens because the texts already
      // match.
      if (typedText == null || typedText == text)
      {
         this.createTyped[box] = null;
         // The box's text is compared through Lines, the same form the TextChanging handler sends,
         // so an unchanged value causes no write.
         if (Lines(box.Text) != text)
         {
            this.settingText = true;
            box.Text = text;
            // Puts the caret at the end after a programmatic write.
            box.SelectionStart = box.Text.Length;
            this.settingText = false;
         }
      }
      box.PlaceholderText = placeholder;
      // The placeholder also serves as the box's accessible name.
      AutomationProperties.SetName(box, placeholder);
   }

   private IEnumerable<TextBox> CreateBoxes()
   {
      // The five fields come in a fixed order, and the result is empty before the create parts
      // exist, so callers can loop without a null check.
      if (create != null)
         return new TextBox[] { create.Text, create.Name, create.Summary, create.Instructions, create.FollowUp };
      return Array.Empty<TextBox>();
   }

   private bool CreateFocused()
   {
      // True when any field has a focus state other than Unfocused.
      return CreateBoxes().Any(box => box.FocusState != FocusState.Unfocused);
   }

   /// <summary>
   /// Dropped before the panel is replaced, because the fields it reads are about to
   /// go and what it would otherwise write back is the controls' own unwinding, not a
   /// person editing.
   /// </summary>
   private void PlainCreateFields()
   {
      // Clearing createLaidOut makes the next BuildCreate lay the panel out from scratch.
      createLaidOut = null;
      foreach (Microsoft.UI.Xaml.Controls.TextBox textBox in CreateBoxes())
         Plain(textBox);
   }

   /// <summary>
   /// Paints a form, or leaves one showing. Which page is which is on CreateStepOf, and
   /// the panel is laid out from scratch when the step changes.
   /// </summary>
   private void BuildCreate(PopBarCreateLook card)
   {
      PopBarView.CreateParts create = this.MakeCreate();
      string step = PopBarView.CreateStepOf(card);
      // The panel is laid out again when the step differs from the last one laid out, or when the
      // panel has no children yet.
      if (this.createLaidOut != step || create.Panel.Children.Count == 0)
      {
         // The previous step is kept only if the panel had children, so a first build has nothing
         // to crossfade from.
         string laidOut = create.Panel.Children.Count > 0 ? this.createLaidOut : null;
         this.LayOutCreate(create, step);
         if (laidOut != null && laidOut != step)
            this.CrossfadeStep(create, PopBarView.CreateBodyOf(create, laidOut), PopBarView.CreateBodyOf(create, step));
      }
      this.createLaidOut = step;
      create.Header.Foreground = Primary(1.0);
      foreach (Microsoft.UI.Xaml.Controls.Border frame in create.Frames)
      {
         frame.Background = Primary(0.045);
         frame.BorderBrush = Primary(0.1);
      }
      create.Header.Text = card.Title;
      // On the icon step the back button sits at the left, so the header's left padding shrinks
      // from 20 to 10.
      create.HeaderRow.Padding = new Thickness(step == "icon" ? 10.0 : 20.0, 0.0, 20.0, 0.0);
      create.Back.Visibility = step == "icon" ? Visibility.Visible : Visibility.Collapsed;
      // Any step other than icon clears pageUrl and hides PageHost.
      if (step != "icon")
      {
         this.pageUrl = null;
         create.PageHost.Opacity = 0.0;
      }
      // A form step and the icon and recorder steps use a fixed height from CreateHeight. A
      // describe step gets NaN, which sizes the panel to its content. If the card has none of
      // these parts, only the header is painted.
      PopBarCreateFormLook form = card.Form;
      if (form != null)
      {
         create.Panel.Height = this.CreateHeight();
         this.FillCreateForm(create, card, form);
      }
      else
      {
         PopBarCreateDescribeLook describe = card.Describe;
         if (describe != null)
         {
            create.Panel.Height = double.NaN;
            this.FillCreateDescribe(create, card, describe);
         }
         else
         {
            PopBarCreateRecorderLook recorder = card.Recorder;
            if (recorder != null)
            {
               create.Panel.Height = this.CreateHeight();
               this.FillRecorder(create, recorder);
            }
            else
            {
               PopBarCreateIconLook icon = card.Icon;
               if (icon == null)
                  return;
               create.Panel.Height = this.CreateHeight();
               this.FillIconPage(create, icon);
            }
         }
      }
   }

   private static FrameworkElement CreateBodyOf(PopBarView.CreateParts parts, string step)
   {
      // "describe" and any unrecognised step both map to DescribeBody.
      switch (step)
      {
         case "form":
            return parts.Scroller;
         case "hotkey":
            return parts.RecorderBody;
         case "icon":
            return parts.PageBody;
         default:
            return parts.DescribeBody;
      }
   }

   /// <summary>
   /// Swaps one body for its neighbour on a 260ms cubic-bezier(0.25, 0.1, 0.25, 1), run
   /// on the panel's own compositor. The outgoing body sits in the incoming one's row for
   /// the length of the fade, takes no clicks, and comes out of the tree when it ends.
   /// Nothing moves when animations are turned off.
   /// </summary>
   private void CrossfadeStep(PopBarView.CreateParts parts, FrameworkElement gone, FrameworkElement coming)
   {
      // When nothing would change or animations are off, the outgoing body is not re-added, and
      // since LayOutCreate has already cleared it, it simply vanishes.
      if (gone == coming || !new UISettings().AnimationsEnabled)
         return;
      // The original alignment is saved so the timer can restore it once the fade ends.
      VerticalAlignment align = gone.VerticalAlignment;
      // The outgoing body was removed by LayOutCreate, so it goes back in temporarily. It takes
      // the incoming body's row, top-aligned so the two overlap, and hit testing is off so it
      // takes no clicks while fading.
      Grid.SetRow(gone, Grid.GetRow(coming));
      gone.VerticalAlignment = VerticalAlignment.Top;
      gone.IsHitTestVisible = false;
      parts.Panel.Children.Add(gone);
      // The compositor is fetched once for the current thread and cached.
      if (this.compositor == null)
         this.compositor = CompositionTarget.GetCompositorForCurrentThread();
      CubicBezierEasingFunction ease = this.compositor.CreateCubicBezierEasingFunction(new System.Numerics.Vector2(0.25f, 0.1f), new System.Numerics.Vector2(0.25f, 1.0f));
      void CrossFade(FrameworkElement element, float from, float to, float fromY, float toY) => new CreateMotion { owner = this, ease = ease }.Animate(element, from, to, fromY, toY);
      // The outgoing body fades from 1 to 0 while moving down 6; the incoming body fades from 0 to
      // 1 while rising 6 into place.
      CrossFade(gone, 1f, 0f, 0f, 6f);
      CrossFade(coming, 0f, 1f, 6f, 0f);
      // A one-shot timer on the panel's dispatcher matches the 260ms fade. When it fires, it
      // removes the outgoing body and restores its alignment and hit testing, so the element is
      // whole again for a later layout.
      DispatcherQueueTimer timer =  parts .Panel .DispatcherQueue.CreateTimer();
      timer.Interval = TimeSpan.FromMilliseconds(260.0);
      timer.IsRepeating = false;
      timer.Tick += (sender, _) =>
      {
         sender.Stop();
         gone.Opacity = 0.0;
         parts.Panel.Children.Remove(gone);
         gone.VerticalAlignment = align;
         gone.IsHitTestVisible = true;
      };
      timer.Start();
   }

   private static string CreateStepOf(PopBarCreateLook card)
   {
      // The parts are checked in order form, recorder, icon; a card with none of them is on the
      // describe step.
      return card.Form != null ? "form" : (card.Recorder != null ? "hotkey" : (card.Icon != null ? "icon" : "describe"));
   }

   private void LayOutCreate(PopBarView.CreateParts parts, string step)
   {
      Grid panel = parts.Panel;
      // Each call appends a row and puts the element in it, so the order of calls is the panel's
      // top-to-bottom order.
      Action<FrameworkElement, GridLength> row = delegate(FrameworkElement element, GridLength height)
      {
         panel.RowDefinitions.Add(new RowDefinition() { Height = height });
         Grid.SetRow(element, panel.RowDefinitions.Count - 1);
         panel.Children.Add(element);
      };
      // Clearing both collections detaches the previous body; CrossfadeStep puts it back only for
      // the length of the fade.
      panel.Children.Clear();
      panel.RowDefinitions.Clear();
      row(parts.HeaderRow, GridLength.Auto);
      row(this.Hairline(), GridLength.Auto);
      if (step == "form")
      {
         row(parts.Scroller, new GridLength(1.0, GridUnitType.Star));
         row(parts.FormError, GridLength.Auto);
      }
      else if (step == "hotkey")
         row(parts.RecorderBody, new GridLength(1.0, GridUnitType.Star));
      else if (step == "icon")
      {
         row(parts.PageBody, new GridLength(1.0, GridUnitType.Star));
         // The icon step ends here, with no bottom hairline and no footer.
         return;
      }
      else
         row(parts.DescribeBody, GridLength.Auto);
      row(this.Hairline(), GridLength.Auto);
      row(parts.Footer, GridLength.Auto);
   }

   /// <summary>
   /// The panel's height, computed rather than given: 720 points on a screen tall enough
   /// to hold them with room to spare, and never under 440 on a short one.
   /// </summary>
   private double CreateHeight()
   {
      // The value 800 is used when there is no window handle or no work area is found.
      double workHeight = 800.0 * 96.0 / 96.0;
      nint hwnd;

      NativeMethods.Rect rect;
      ValueTuple<FrameRect, int>? workArea;
      if ((hwnd = this.hwnd()) != 0 && NativeMethods.GetWindowRect(hwnd, out rect))
      {
         // The work area is looked up at the horizontal centre of the window's top edge, and its
         // height is scaled by 96 over the tuple's second item. For example, 1080 with 144 gives
         // 720, and 720 less 48 leaves 672. That 672 is then capped by CreateFormHeight and
         // floored by CreateMinFormHeight.
         workArea = Screens.WorkAreaAt((rect.Left + rect.Right) / 2, rect.Top);
         if (workArea.HasValue)
         {
            ValueTuple<FrameRect, int> area = workArea.GetValueOrDefault();
            workHeight = area.Item1.Height * 96.0 / area.Item2;
         }
      }
      return Math.Max(Math.Min(CreateFormHeight, workHeight - 48.0), CreateMinFormHeight);
   }

   /// <summary>
   /// The describe step: a box for the idea and, under it, as many example chips as fit
   /// on one row.
   /// </summary>
   private void FillCreateDescribe(
  PopBarView.CreateParts parts,
  PopBarCreateLook create,
  PopBarCreateDescribeLook describe)
   {
      parts.Hint.Text = describe.Hint;
      parts.Hint.Foreground = Secondary();
      parts.Label.Text = describe.Label;
      parts.Label.Foreground = Primary(0.85);
      this.SetCreateText(parts.Text, describe.Text, describe.Placeholder);
      parts.Text.IsReadOnly = describe.Drafting;
      parts.Frames[0].Opacity = describe.Drafting ? 0.6 : 1.0;
      StackPanel chips = new StackPanel()
      {
         Orientation = Orientation.Horizontal,
         Spacing = 6.0,
         Opacity = describe.Drafting ? 0.5 : 1.0
      };
      // Chips share a fixed 540 budget, and each chip after the first adds its 6 of spacing.
      // Widths 200, 180 and 170 use 200, then 386, then would reach 562, so only two chips show.
      // The loop stops at the first chip that does not fit, so later shorter ones are not tried.
      double availableWidth = 540.0;
      double used = 0.0;
      for (int index = 0; index < describe.Examples.Count; ++index)
      {
         FrameworkElement chip = this.ExampleChip($"createExample:{index}", describe.Examples[index], !describe.Drafting);
         // Measuring against infinite space gives the chip's natural width before it is counted.
         chip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
         double width = chip.DesiredSize.Width + (index > 0 ? 6.0 : 0.0);
         if (used + width > availableWidth)
            break;
         used += width;
         chips.Children.Add(chip);
      }
      parts.Examples.Child = chips;
      // An empty Error string means no error row.
      parts.DescribeError.Child = create.Error != "" ? ErrorLine(create.Error, new Thickness(0.0, 12.0, 0.0, 0.0)) : null;
      // While drafting, the draft button shows a spinner; otherwise it shows sparkles and the ↵
      // hint and follows CanDraft.
      FrameworkElement draft = describe.Drafting ? CardButton("createDraft", describe.Draft, "spinner", true, null, true, true) : CardButton("createDraft", describe.Draft, "sparkles", true, "↵", describe.CanDraft);
      parts.Footer.Child = CardFooter(CardLink("createWriteMyself", describe.WriteMyself, "pencil", true), CardButton("createCancel", describe.Cancel), draft);
   }

   /// <summary>
   /// A named example, held back while drafting, so an idea begins in a word someone
   /// already understands rather than in front of an empty box.
   /// </summary>
   private FrameworkElement ExampleChip(string id, string title, bool enabled)
   {
      TextBlock textBlock = PopBarView.Label(title, 12.5, Microsoft.UI.Text.FontWeights.Normal, Primary(0.7));
      Microsoft.UI.Xaml.Controls.Border body = new Border()
      {
         Height = 28.0,
         Padding = new Thickness(11.0, 0.0, 11.0, 0.0),
         Child = textBlock
      };
      if (!enabled)
      {
         // A disabled chip is built from Pressable with Enabled off and none of Button's id or
         // hover wiring.
         InvokeBorder disabledChip = this.Pressable(title, null, InvokeBorder.Role.Button);
         disabledChip.Enabled = false;
         disabledChip.Children.Add(ControlRest(14.0));
         disabledChip.Children.Add(body);
         return disabledChip;
      }
      // The hover callback brightens the chip's text from 0.7 to 0.9.
      Grid grid = this.Button(new PopBarItemLook() { Id = id }, body, ControlRest(14.0), ControlLit(14.0), false, false, on =>
     {
        textBlock.Foreground = Primary(on ? 0.9 : 0.7);
     });
      AutomationProperties.SetName(  grid, title);
      return grid;
   }

   /// <summary>
   /// The form step: the icon tile, the name, summary, instructions and follow-up fields,
   /// the redraft row and the placement, then save.
   /// </summary>
   private void FillCreateForm(
  PopBarView.CreateParts parts,
  PopBarCreateLook create,
  PopBarCreateFormLook form)
   {
      // Icons prefixed "glyph:" are drawn at 37 in SuggestedBlue; others are drawn at 74 in ink.
      bool isGlyph = form.Icon.StartsWith("glyph:", StringComparison.Ordinal);
      parts.Tile.Background = Primary(0.06);
      parts.Tile.BorderThickness = new Thickness(1.0);
      parts.Tile.BorderBrush = Primary(0.1);
      Microsoft.UI.Xaml.Controls.Grid grid = new Microsoft.UI.Xaml.Controls.Grid();
      grid.Children.Add(PopBarView.Centered<FrameworkElement>(this.Icon(form.Icon, isGlyph ? 37 : 74, isGlyph ? SuggestedBlue() : Ink(0.85), false), true));
      // The pencil badge starts invisible and appears only through the tile's hover paint.
      Microsoft.UI.Xaml.Controls.Border pencil = new Border()
      {
         Width = 18.0,
         Height = 18.0,
         CornerRadius = new CornerRadius(9.0),
         Background = SuggestedBlue(),
         HorizontalAlignment = HorizontalAlignment.Right,
         VerticalAlignment = VerticalAlignment.Bottom,
         Margin = new Thickness(0.0, 0.0, 3.0, 3.0),
         Opacity = 0.0,
         Child = PopBarView.Centered<FrameworkElement>(Glyph("pencil", 9.0, Brush(PopBarGlyphs.Argb(1.0, byte.MaxValue, byte.MaxValue, byte.MaxValue)), out Action<bool> _), true)
      };
      grid.Children.Add(pencil);
      parts.Tile.Child = grid;
      PopBarView.Tip(parts.Tile, form.ChangeIcon);
      AutomationProperties.SetName(parts.Tile, form.ChangeIcon);
      parts.Tile.Enabled = !form.Saving;
      // While saving, no spot is registered, so the tile gets neither the click nor the hover
      // paint.
      if (!form.Saving)
      {
         this.AddSpot(new PopBarView.Spot(parts.Tile, "createChangeIcon")
         {
            Click = "createChangeIcon",
            Paint = on =>
           {
              parts.Tile.BorderBrush = Primary(on ? 0.3 : 0.1);
              pencil.Opacity = on ? 1.0 : 0.0;
           }
         });
      }
      this.SetCreateText(parts.Name, form.Name, form.NamePlaceholder);
      parts.Name.MaxLength = form.NameLimit;
      parts.Name.IsReadOnly = form.Saving;
      this.SetCreateText(parts.Summary, form.Summary, form.SummaryPlaceholder);
      parts.Summary.IsReadOnly = form.Saving;
      parts.InstructionsLabel.Text = form.InstructionsLabel;
      parts.InstructionsLabel.Foreground = Primary(0.85);
      this.SetCreateText(parts.Instructions, form.Instructions, form.InstructionsPlaceholder);
      // Instructions are locked while saving or while a revision runs, and Frames[3], the frame
      // CreateChanges swaps for the change view, is dimmed during the revision.
      parts.Instructions.IsReadOnly = form.Saving || form.Revising;
      parts.Frames[3].Opacity = form.Revising ? 0.6 : 1.0;
      this.CreateChanges(parts, form);
      parts.Try.Child = this.CreateTry(form);
      this.SetCreateText(parts.FollowUp, form.FollowUp, form.FollowUpPlaceholder);
      parts.FollowUp.IsReadOnly = form.Saving;
      // While revising, the redraft button shows a spinner; otherwise it is enabled only when
      // CanRevise holds and no save is running.
      parts.Redraft.Child = form.Revising ? CardButton("createRedraft", form.Redraft, "spinner", false, null, true, true) : CardButton("createRedraft", form.Redraft, "wand", false, null, form.CanRevise && !form.Saving);
      parts.Placement.Child = this.CreatePlacement(form);
      parts.FormError.Child = create.Error != "" ? ErrorLine(create.Error, new Thickness(20.0, 10.0, 20.0, 10.0)) : null;
      // While saving, the save button shows a spinner; otherwise it shows the Ctrl ↵ hint and
      // follows CanSave.
      FrameworkElement save = form.Saving ? CardButton("createSave", form.Save, "spinner", true, null, true, true) : CardButton("createSave", form.Save, null, true, "Ctrl ↵", form.CanSave);
      parts.Footer.Child = CardFooter(CardLink("createDescribe", form.DescribeInstead, "sparkles", !form.Saving), CardButton("createCancel", form.Cancel, enabled: !form.Saving), save);
   }

   /// <summary>
   /// Shows the revision in place of the instructions box, with its undo and edit links
   /// and a note, or the instructions box again when there is none.
   /// </summary>
   private void CreateChanges(PopBarView.CreateParts parts, PopBarCreateFormLook form)
   {
      PopBarCreateChangesLook changes = form.Changes;
      // Exactly one of the instructions frame and the change view is visible at a time.
      parts.Frames[3].Visibility = changes == null ? Visibility.Visible : Visibility.Collapsed;
      parts.Changes.Visibility = changes == null ? Visibility.Collapsed : Visibility.Visible;
      if (changes == null)
      {
         // With no changes, the links, note and view contents are all dropped.
         parts.ChangeLinks.Child = null;
         parts.ChangeNote.Child = null;
         parts.Changes.Child = null;
      }
      else
      {
         StackPanel links = new StackPanel()
         {
            Orientation = Orientation.Horizontal,
            Spacing = 12.0
         };
         // Undo is disabled while a revision runs; the edit link stays live.
         links.Children.Add(this.TextLink("createUndoChange", changes.Undo, enabled: !form.Revising));
         links.Children.Add(this.TextLink("createEditInstructions", changes.Edit));
         parts.ChangeLinks.Child = links;
         StackPanel note = new StackPanel()
         {
            Orientation = Orientation.Horizontal,
            Spacing = 6.0
         };
         note.Children.Add(PopBarView.Centered<FrameworkElement>(Glyph("check_circle", 12.0, Green(1.0), out Action<bool> _), false));
         note.Children.Add(PopBarView.Label(changes.Note, 12.0, Microsoft.UI.Text.FontWeights.Normal, Secondary()));
         parts.ChangeNote.Child = note;
         StackPanel content = new StackPanel() { Padding = new Thickness(12.0, 10.0, 12.0, 10.0) };
         foreach (PopBarPromptLine line in changes.Lines)
         {
            // Lines of kind "removed" are drawn struck through in red and "added" lines in green,
            // each on a tinted band; any other kind is plain.
            bool removed = line.Kind == "removed";
            bool added = line.Kind == "added";
            TextBlock text =  new TextBlock()
            {
               Text = line.Text == "" ? " " : line.Text,
               FontFamily = new FontFamily("Cascadia Mono, Consolas"),
               FontSize = 12.0,
               LineHeight = 17.3,
               LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
               TextWrapping = TextWrapping.Wrap,
               TextDecorations = removed ? TextDecorations.Strikethrough : TextDecorations.None,
               Foreground = removed ? Red(1.0) : (added ? Green(1.0) : Primary(0.8))
            };
            content.Children.Add(new Border()
            {
               CornerRadius = new CornerRadius(3.0),
               Background = removed ? Red(0.1) : (added ? Green(0.14) : Clear()),
               Child = text
            });
         }
         ScrollViewer changesScroller =  PopBarView.Scroller(true);
         changesScroller.Content = content;
         parts.Changes.Background = Primary(0.045);
         parts.Changes.BorderBrush = Primary(0.1);
         parts.Changes.Child = changesScroller;
         AutomationProperties.SetName(parts.Changes, form.InstructionsLabel);
         // Clicking anywhere in the change view uses the same id as the edit link.
         this.AddSpot(new PopBarView.Spot(parts.Changes, "createEditInstructions")
         {
            Click = "createEditInstructions"
         });
      }
   }

   /// <summary>
   /// Plain text with no chrome, for the two actions paired beside the body.
   /// </summary>
   private FrameworkElement TextLink(string id, string title, bool enabled = true)
   {
      TextBlock label = new TextBlock()
      {
         Text = title,
         FontFamily = PopBarView.Text,
         FontSize = 12.0,
         FontWeight = Microsoft.UI.Text.FontWeights.Medium,
         Foreground = Link(),
         VerticalAlignment = VerticalAlignment.Center
      };
      InvokeBorder border = this.Pressable(title);
      // A disabled link is drawn at 0.4 opacity and gets no spot; an enabled one dims its label to
      // 0.8 on hover.
      border.Background = Clear();
      border.Child = label;
      border.Opacity = enabled ? 1.0 : 0.4;
      border.Enabled = enabled;
      if (enabled)
      {
         this.AddSpot(new PopBarView.Spot(border, id)
         {
            Click = id,
            Paint = on =>
           {
              label.Opacity = on ? 0.8 : 1.0;
           }
         });
      }
      return border;
   }
}
