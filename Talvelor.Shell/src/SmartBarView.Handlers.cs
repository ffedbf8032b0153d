/*
 * Nested handler objects that tie SmartBarView's rows, tabs, chips, buttons and composition layers
 * to their event handlers, each holding the owning view plus the index, mode, context or element
 * it serves. Most pointer handlers follow one pattern: Entered and Moved both run a Hover check
 * gated by view.CursorOver. That check records hover either in a shared field on the view or in a
 * per-handler flag, then repaints. Leave or Exited clears that state. Tapped marks the event
 * handled, then either calls the element's own Invoke or sends a request to view.bar tagged with
 * view.id. The composition-side handlers copy XAML layout sizes onto sprite, shape and geometry
 * visuals so the two layers stay the same size.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Hosting;
using Talvelor.Shell.Core;
using Talvelor.Shell.Core.Native;

namespace Talvelor.Shell;

internal sealed partial class SmartBarView
{
    private sealed partial class RowGearHandlers
    {
        /// <summary>
        /// Lights the gear with a faint ink fill and switches the glyph stroke to the full
        /// foreground brush; GearExited puts back the clear fill and muted stroke.
        /// </summary>
        internal void GearEntered(object a, PointerRoutedEventArgs b)
        {
            gear.Background = this.view.Ink(.08);
            glyph.Stroke = this.view.foreground;
        }

        internal void GearExited()
        {
            gear.Background = this.view.clear;
            glyph.Stroke = this.view.muted;
        }

        /// <summary>
        /// Marking the tap handled stops it from bubbling to ancestor Tapped handlers, so only the
        /// row-settings request runs for this tap.
        /// </summary>
        internal void GearTapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.view.bar.RowSettings(this.view.id, this.index);
        }

        /// <summary>
        /// Sends the same row-settings request as GearTapped, for callers that have no tap
        /// arguments to mark handled.
        /// </summary>
        internal void OpenRowSettings()
        {
            this.view.bar.RowSettings(this.view.id, this.index);
        }
    }

    /// <summary>
    /// Hover and selection for one prompt-group tab; index is the tab's position and is also the
    /// value kept in view.tabHovered while this tab is lit.
    /// </summary>
    private sealed class PromptTabHandlers
    {
        public SmartBarView view;

        public int index;

        public InvokeBorder tab;

        /// <summary>
        /// Reports the chosen group and then returns keyboard focus to the input box, so picking a
        /// tab does not leave focus on the tab.
        /// </summary>
        internal void Select()
        {
            this.view.bar.PromptGroup(this.view.id, this.index);
            this.view.FocusInput();
        }

        /// <summary>
        /// Acts only when hover is moving to this tab and the cursor really lies over it. It swaps
        /// the shared index and repaints the old tab and then this one. For example, with
        /// tabHovered at 2 and the pointer reaching tab 0: a is 2, tabHovered becomes 0,
        /// PaintTab(2) unlights the old tab and PaintTab(0) lights this one.
        /// </summary>
        internal void Hover()
        {
            if (this.view.tabHovered != this.index && this.view.CursorOver(this.tab))
            {
                int a = this.view.tabHovered;
                this.view.tabHovered = this.index;
                this.view.PaintTab(a);
                this.view.PaintTab(this.index);
            }
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        /// <summary>
        /// Re-running the check on every move picks up hover later if CursorOver was false when the
        /// pointer entered.
        /// </summary>
        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        /// <summary>
        /// Clears hover only while this tab still owns it, so a late leave from an old tab cannot
        /// wipe hover that has already moved to another tab.
        /// </summary>
        internal void Leave()
        {
            if (this.view.tabHovered == this.index)
            {
                this.view.tabHovered = -1;
                this.view.PaintTab(this.index);
            }
        }

        /// <summary>
        /// Goes through the border's Invoke rather than calling Select directly, so a tap runs the
        /// same invoke path as any other activation of the tab.
        /// </summary>
        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.tab.Invoke();
        }
    }

    /// <summary>
    /// Same hover bookkeeping as the prompt tabs, but keyed on view.promptHovered for prompt rows.
    /// </summary>
    private sealed class PromptRowHandlers
    {
        public SmartBarView view;

        public int index;

        public InvokeBorder row;

        internal void Select()
        {
            this.view.bar.PromptClick(this.view.id, this.index);
            this.view.FocusInput();
        }

        internal void Hover()
        {
            // Adds a third gate, view.HoverAllowed, so pointer movement can be kept from changing
            // the highlighted prompt even when the cursor is over the row.
            if (this.view.promptHovered != this.index && this.view.CursorOver(this.row) && this.view.HoverAllowed())
            {
                int a = this.view.promptHovered;
                this.view.promptHovered = this.index;
                this.view.PaintPrompt(a);
                this.view.PaintPrompt(this.index);
            }
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Leave()
        {
            if (this.view.promptHovered == this.index)
            {
                this.view.promptHovered = -1;
                this.view.PaintPrompt(this.index);
            }
        }

        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.row.Invoke();
        }
    }

    /// <summary>
    /// Drives one of the two empty-view switch tabs; mode is the string sent to the bar and also
    /// the value kept in view.switchHovered.
    /// </summary>
    private sealed class EmptyViewSwitchHandlers
    {
        public SmartBarView view;

        public string mode;

        public TextBlock text;

        public InvokeBorder tab;

        internal void Select()
        {
            this.view.bar.SwitchEmptyView(this.view.id, this.mode);
            this.view.FocusInput();
        }

        /// <summary>
        /// Keeps the visible label and the accessible name the same.
        /// </summary>
        internal void SetWord(string word)
        {
            this.text.Text = word;
            AutomationProperties.SetName(this.tab, word);
        }

        /// <summary>
        /// Repaints both the recommended and commands tabs, not just this one, so the tab that was
        /// lit before is redrawn as well.
        /// </summary>
        internal void Hover()
        {
            if (this.view.switchHovered != this.mode && this.view.CursorOver(this.tab))
            {
                this.view.switchHovered = this.mode;
                this.view.PaintSwitch(this.view.switchRecommended, "recommended");
                this.view.PaintSwitch(this.view.switchCommands, "commands");
            }
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        /// <summary>
        /// Clears the shared mode only if this tab owns it; only this tab needs a repaint, since it
        /// was the one lit.
        /// </summary>
        internal void Leave()
        {
            if (this.view.switchHovered == this.mode)
            {
                this.view.switchHovered = "";
                this.view.PaintSwitch(this.tab, this.mode);
            }
        }

        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.tab.Invoke();
        }
    }

    /// <summary>
    /// Hover for one context chip is kept in the per-chip over flag, not in a shared field. Changes
    /// are reported through the hover callback.
    /// </summary>
    private sealed class ContextChipHandlers
    {
        public SmartBarView view;

        public SmartBarContext context;

        public ButtonBox chipBox;

        public bool over;

        public Action<bool> hover;

        /// <summary>
        /// The remove affordance marks its tap handled, so ancestor Tapped handlers do not also act
        /// on it. It then asks the bar to drop the context by its Id.
        /// </summary>
        internal void RemoveTapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.view.bar.RemoveContext(this.view.id, this.context.Id);
        }

        internal void Preview()
        {
            this.view.bar.PreviewContext(this.view.id, this.context.Id);
        }

        internal void ChipTapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.chipBox.Invoke();
        }

        /// <summary>
        /// over makes hover(true) fire once per entry rather than on every pointer move.
        /// </summary>
        internal void Hover()
        {
            if (!this.over && this.view.CursorOver(this.chipBox))
            {
                this.over = true;
                this.hover(true);
            }
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        /// <summary>
        /// Resets unconditionally and calls hover(false) even if the chip never became hovered.
        /// </summary>
        internal void Leave()
        {
            this.over = false;
            this.hover(false);
        }
    }

    /// <summary>
    /// over is per-button state that limits the hover repaint to once per entry.
    /// </summary>
    private sealed class ToolbarButtonHandlers
    {
        public bool over;

        public SmartBarView view;

        public InvokeBorder button;

        public Action press;

        internal void Hover()
        {
            if (!this.over && this.view.CursorOver(this.button))
            {
                this.over = true;
                // The second Paint argument carries the pinned state only for the two pin buttons;
                // a missing look counts as unpinned through the == true test. Every other button
                // paints as unpinned.
                this.view.Paint(this.button, this.button == this.view.pinButton || this.button == this.view.footerPin ? this.view.look?.Pinned == true : false, true);
            }
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Leave()
        {
            this.over = false;
            // Repaints with the same pinned rule as Hover but with hover off.
            this.view.Paint(this.button, this.button == this.view.pinButton || this.button == this.view.footerPin ? this.view.look?.Pinned == true : false, false);
        }

        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.press();
        }
    }

    private sealed class DismissButtonHandlers
    {
        public SmartBarView view;

        public InvokeBorder button;

        /// <summary>
        /// Asks the bar to dismiss the trigger, then returns focus to the input.
        /// </summary>
        internal void Dismiss()
        {
            this.view.bar.DismissTrigger(this.view.id);
            this.view.FocusInput();
        }

        /// <summary>
        /// Swaps both fill and stroke between the hover pair and the resting pair of control
        /// brushes.
        /// </summary>
        internal void SetHover(bool on)
        {
            this.button.Background = on ? this.view.controlHoverFill : this.view.controlFill;
            this.button.BorderBrush = on ? this.view.controlHoverStroke : this.view.controlStroke;
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            // Passes the CursorOver result straight through, so an entry that is not really over
            // the button also paints it at rest.
            this.SetHover(this.view.CursorOver(this.button));
        }

        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.SetHover(this.view.CursorOver(this.button));
        }

        internal void Leave()
        {
            this.SetHover(false);
        }

        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            // Clears hover before dismissing, so the button does not stay lit after it is used.
            this.SetHover(false);
            this.Dismiss();
        }

        internal void SetWord(string word)
        {
            AutomationProperties.SetName(this.button, word);
        }
    }

    /// <summary>
    /// Keeps a bead's composition shadow, glass, shade and outline layers in step with the bead
    /// Grid's size, padding and border. It also handles the bead's retint and unload bookkeeping.
    /// </summary>
    private sealed class BeadHandlers
    {
        public SpriteVisual cast;

        public Grid bead;

        public Microsoft.UI.Xaml.Controls.Canvas shade;

        public Rectangle glass;

        public CompositionRoundedRectangleGeometry outline;

        public ShapeVisual shapes;

        public Bead known;

        public SmartBarView view;

        /// <summary>
        /// Copies the new XAML size onto the shadow sprite, which does not follow layout on its
        /// own.
        /// </summary>
        internal void CastSizeChanged(object a, SizeChangedEventArgs e)
        {
            this.cast.Size = new Vector2((float)e.NewSize.Width, (float)e.NewSize.Height);
        }

        /// <summary>
        /// Gives glass and shade a negative margin equal to padding plus border on each side, so
        /// they reach the bead's outer edge. For example, a left padding of 4 and a left border of
        /// 1 give a left margin of -5.
        /// </summary>
        internal void FitLayers()
        {
            Thickness a = this.bead.Padding;
            Thickness b = this.bead.BorderThickness;
            Thickness c = new(-a.Left - b.Left, -a.Top - b.Top, -a.Right - b.Right, -a.Bottom - b.Bottom);
            this.glass.Margin = c;
            this.shade.Margin = c;
        }

        /// <summary>
        /// Matches the property-changed callback shape, so padding and border changes re-run
        /// FitLayers.
        /// </summary>
        internal void PaddingChanged(DependencyObject a, DependencyProperty b)
        {
            this.FitLayers();
        }

        internal void BorderChanged(DependencyObject a, DependencyProperty b)
        {
            this.FitLayers();
        }

        /// <summary>
        /// The shape visual is made 2 larger than the outline geometry on each axis. For example, a
        /// 100 by 40 bead gives a 100 by 40 outline inside a 102 by 42 shape visual.
        /// </summary>
        internal void SizeOutline(double width, double height)
        {
            this.outline.Size = new Vector2((float)width, (float)height);

            this.shapes.Size = new Vector2((float)width + 2, (float)height + 2);
        }

        internal void BeadSizeChanged(object a, SizeChangedEventArgs e)
        {
            this.SizeOutline(e.NewSize.Width, e.NewSize.Height);
        }

        /// <summary>
        /// Recomputes the edge colour from the bead's Active state and reapplies the view's
        /// shading, so the bead follows a theme change.
        /// </summary>
        internal void Retint()
        {
            this.known.Edge.Color = this.view.EdgeColor(this.known.Active);
            this.view.Shade(this.known);
        }

        /// <summary>
        /// Removes the bead and its retint callback from the view's lists. this.Retint builds a new
        /// delegate, but delegates compare equal by target and method, so it matches the one added
        /// from this same instance.
        /// </summary>
        internal void Unload()
        {
            this.view.beads.Remove(this.bead);
            this.view.retints.Remove(this.Retint);
        }
    }

    private sealed class EscapeButtonHandlers
    {
        public SmartBarView view;

        public ButtonBox button;

        public SolidColorBrush lit;

        public SolidColorBrush face;

        internal void Escape()
        {
            // 27 is the Escape virtual-key code, so the button sends an Escape key press to the
            // bar as if typed.
            this.view.bar.Key(this.view.id, 27, false, false, false, false, null);
        }

        /// <summary>
        /// Swaps between the lit and resting face brushes held by this handler; Exited restores the
        /// face brush.
        /// </summary>
        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.button.Background = this.lit;
        }

        internal void Exited()
        {
            this.button.Background = this.face;
        }

        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.Escape();
        }
    }

    /// <summary>
    /// Gives an element a press-down shrink that is undone on every way a press can end.
    /// </summary>
    private sealed class PressScaleHandlers
    {
        public FrameworkElement element;

        /// <summary>
        /// Keeps the scale centre at the element's middle so the shrink stays centred. For example,
        /// an 80 by 32 element gets a centre of (40, 16, 0).
        /// </summary>
        internal void SizeChanged(object a, SizeChangedEventArgs e)
        {
            this.element.CenterPoint = new Vector3((float)(e.NewSize.Width / 2), (float)(e.NewSize.Height / 2), 0);
        }

        internal void Reset()
        {
            this.element.Scale = Vector3.One;
        }

        /// <summary>
        /// Shrinks to 94 percent in x and y, leaving z at 1.
        /// </summary>
        internal void Pressed(object a, PointerRoutedEventArgs b)
        {
            this.element.Scale = new Vector3(.94f, .94f, 1f);
        }

        internal void Released(object a, PointerRoutedEventArgs b)
        {
            this.Reset();
        }

        /// <summary>
        /// Exit, cancel and capture loss also reset the scale, so the element does not stay shrunk
        /// when the pointer leaves or is taken away without a release.
        /// </summary>
        internal void Exited(object a, PointerRoutedEventArgs b)
        {
            this.Reset();
        }

        internal void Canceled(object a, PointerRoutedEventArgs b)
        {
            this.Reset();
        }

        internal void CaptureLost(object a, PointerRoutedEventArgs b)
        {
            this.Reset();
        }
    }

    /// <summary>
    /// Hover and tap for a bar button, painted through view.PaintBarButton.
    /// </summary>
    private sealed class BarButtonHandlers
    {
        public SmartBarView view;

        public Border face;

        public Action run;

        internal void SetHover(bool on)
        {
            this.view.PaintBarButton(this.face, on);
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.SetHover(this.view.CursorOver(this.face));
        }

        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.SetHover(this.view.CursorOver(this.face));
        }

        internal void Leave()
        {
            this.SetHover(false);
        }

        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.SetHover(false);
            // Unlights the face before running the action.
            this.run();
        }
    }

    private sealed class PermissionMatch
    {
        public SmartBarPermissions shield;

        internal bool Matches(SmartBarPermissionOption o)
        {
            // Predicate that matches an option to the current shield by comparing Value.
            return o.Value == this.shield.Value;
        }
    }

    private sealed class LoadingGlowHandlers
    {
        public Microsoft.UI.Composition.Compositor compositor;

        public SmartBarView view;

        /// <summary>
        /// Builds a horizontal fade mask in relative coordinates. Alpha goes from 0 at the left
        /// edge to full at 12 percent, stays full to 88 percent, then falls back to 0. A mask brush
        /// uses only the mask's alpha, so black serves for every stop. On a 200 pixel wide visual,
        /// content is fully visible from 24 to 176.
        /// </summary>
        internal CompositionLinearGradientBrush FadeMask()
        {
            CompositionLinearGradientBrush a = compositor.CreateLinearGradientBrush();
            a.StartPoint = new Vector2(0, 0);
            a.EndPoint = new Vector2(1, 0);

            foreach ((float b, byte c) in new[]
            {
                (0f, (byte)0),
                (.12f, (byte)255),
                (.88f, (byte)255),
                (1f, (byte)0)
            })
                a.ColorStops.Add(compositor.CreateColorGradientStop(b, Windows.UI.Color.FromArgb(c, 0, 0, 0)));

            return a;
        }

        /// <summary>
        /// A width change restarts the loading animation for the new width.
        /// </summary>
        internal void SizeChanged(object a, SizeChangedEventArgs e)
        {
            this.view.AnimateLoading(e.NewSize.Width);
        }

        /// <summary>
        /// Absolute mapping puts start and end points in pixels, and Wrap repeats the gradient
        /// beyond them. No stops or points are set here, so the caller must supply them.
        /// </summary>
        internal CompositionLinearGradientBrush WrapBrush()
        {
            CompositionLinearGradientBrush a = compositor.CreateLinearGradientBrush();
            a.MappingMode = CompositionMappingMode.Absolute;
            a.ExtendMode = CompositionGradientExtendMode.Wrap;

            return a;
        }

        /// <summary>
        /// Wraps source in a mask brush and hosts it on a new sprite visual. The sprite has no size
        /// yet, so the caller must set one before it shows.
        /// </summary>
        internal SpriteVisual Masked(CompositionBrush source, CompositionBrush mask)
        {
            CompositionMaskBrush a = compositor.CreateMaskBrush();
            a.Source = source;
            a.Mask = mask;

            SpriteVisual b = compositor.CreateSpriteVisual();
            b.Brush = a;

            return b;
        }
    }

    private sealed class PermissionsPanelHandlers
    {
        public TextBlock learnText;

        public SmartBarView view;

        /// <summary>
        /// Each row pairs its border with a flag; PaintRows lights flagged rows whenever no row is
        /// hovered.
        /// </summary>
        public List<(Border, bool)> rows;

        public Border hovered;

        public SolidColorBrush lit;

        internal void LearnEntered(object a, PointerRoutedEventArgs b)
        {
            this.learnText.Foreground = this.view.foreground;
            this.learnText.TextDecorations = Windows.UI.Text.TextDecorations.Underline;
        }

        internal void LearnExited()
        {
            this.learnText.Foreground = this.view.muted;
            this.learnText.TextDecorations = Windows.UI.Text.TextDecorations.None;
        }

        internal void LearnTapped(object a, TappedRoutedEventArgs e)
        {
            // Hides the permissions panel before sending the learn-more toolbar request.
            e.Handled = true;
            this.view.permissionsPanel.Hide();
            this.view.bar.Toolbar(this.view.id, "permissionsLearnMore");
        }

        /// <summary>
        /// A hovered row takes the highlight alone. With nothing hovered, every row whose flag is
        /// true is lit, and the rest are cleared.
        /// </summary>
        internal void PaintRows()
        {
            foreach ((Border b, bool c) in this.rows)
                b.Background = b == this.hovered || (this.hovered == null && c) ? this.lit : this.view.clear;
        }
    }

    private sealed class PermissionRowHandlers
    {
        public Border row;

        public PermissionsPanelHandlers panel;

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.panel.hovered = this.row;
            this.panel.PaintRows();
        }

        /// <summary>
        /// Clears the panel's hover only if it still points at this row, so leaving an old row
        /// after entering a new one keeps the new highlight.
        /// </summary>
        internal void Exited()
        {
            if (this.panel.hovered == this.row)
            {
                this.panel.hovered = null;
                this.panel.PaintRows();
            }
        }
    }

    private sealed class OptionHandlers
    {
        public SmartBarView view;

        public string name;

        internal void GotFocus(object a, RoutedEventArgs b)
        {
            this.view.bar.OptionFocused(this.view.id, this.name);
        }

        /// <summary>
        /// IME composition start and end are reported so the bar knows when typed text is still
        /// being composed.
        /// </summary>
        internal void CompositionStarted(TextBox a, TextCompositionStartedEventArgs b)
        {
            this.view.bar.Composing(this.view.id, true);
        }

        internal void CompositionEnded(TextBox a, TextCompositionEndedEventArgs b)
        {
            this.view.bar.Composing(this.view.id, false);
        }
    }

    private sealed class OptionToggleHandlers
    {
        public OptionSwitch toggle;

        public InvokeBorder button;

        public OptionHandlers option;

        /// <summary>
        /// Reads the backing switch state.
        /// </summary>
        internal bool IsOn()
        {
            return this.toggle.IsOn;
        }

        internal void PaintSwitch()
        {
            // Replaces the button's child with a freshly built small switch for the current state.
            // The track colour is chosen through the view's theme.
            this.button.Child = IslandView.SmallSwitch(this.toggle.IsOn, this.option.view.Themed(Rgb(.15, 255, 255, 255), Rgb(.09, 0, 0, 0)));
        }

        /// <summary>
        /// Order matters here. The old value is kept for button.Toggled, then the state flips and
        /// the switch is repainted. Only after that does the bar hear of it, so OptionChanged
        /// receives the new value and a null text.
        /// </summary>
        internal void Flip()
        {
            bool a = this.toggle.IsOn;
            this.toggle.IsOn = !a;
            this.PaintSwitch();
            this.button.Toggled(a);
            this.option.view.bar.OptionChanged(this.option.view.id, this.option.name, null, this.toggle.IsOn);
        }

        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.Flip();
        }
    }

    private sealed class OptionTextHandlers
    {
        public TextBox box;

        public OptionHandlers option;

        internal void TextChanged(object a, TextChangedEventArgs b)
        {
            // Sends the whole current text on every change, with a null toggle value.
            this.option.view.bar.OptionChanged(this.option.view.id, this.option.name, this.box.Text, null);
        }
    }

    private sealed class PreviewCloseHandlers
    {
        public SmartBarView view;

        public Flyout flyout;

        public string context;

        /// <summary>
        /// Clears the view's preview only if this flyout is still the current card, so a newer
        /// preview opened before this one closed is left alone. The bar is told either way.
        /// </summary>
        internal void Closed(object a, object b)
        {
            if (this.view.previewCard == this.flyout)
            {
                this.view.previewCard = null;
                this.view.shownPreview = null;
            }

            this.view.bar.ClosePreview(this.view.id, this.context);

            // Refocuses the input unless the view is parking or its look has no input; a missing
            // look counts as no input.
            if (!this.view.parking && (this.view.look?.Input ?? false))
                this.view.FocusInput();
        }
    }

    private sealed class PreviewCardHandlers
    {
        public SmartBarView view;

        public SmartBarPreview card;

        internal void Warn(string message, string error)
        {
            // Logs the warning with the error text under the "error" key.
            this.view.log.Warn(message, new Dictionary<string, object> { ["error"] = error });
        }

        /// <summary>
        /// Predicate that picks the context whose Id equals the preview card's Context.
        /// </summary>
        internal bool IsCardContext(SmartBarContext c)
        {
            return c.Id == this.card.Context;
        }
    }

    private sealed class ControlButtonHandlers
    {
        public SmartBarView view;

        public Grid face;

        public bool first;

        public Action run;

        internal void SetHover(bool on)
        {
            // Control faces are always painted in the bead rest style; first is passed through to
            // PaintControl.
            this.view.PaintControl(this.face, SmartBarView.Rest.Bead, on, this.first);
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.SetHover(this.view.CursorOver(this.face));
        }

        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.SetHover(this.view.CursorOver(this.face));
        }

        internal void Leave()
        {
            this.SetHover(false);
        }

        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.SetHover(false);
            this.run();
        }
    }

    /// <summary>
    /// Hover for a status action lives on the ActionButton itself, in Hovered, which PaintAction
    /// reads.
    /// </summary>
    private sealed class StatusActionHandlers
    {
        public ActionButton action;

        public SmartBarView view;

        public ButtonBox button;

        public Action press;

        internal void Hover()
        {
            if (!this.action.Hovered && this.view.CursorOver(this.button))
            {
                this.action.Hovered = true;
                this.view.PaintAction(this.action);
            }
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Leave()
        {
            this.action.Hovered = false;
            this.view.PaintAction(this.action);
        }

        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.press();
        }

        /// <summary>
        /// A tooltip is attached only for a non-empty word, while the accessible name is always
        /// set.
        /// </summary>
        internal void SetWord(string word)
        {
            if (word != "")
                ToolTipService.SetToolTip(this.button, word);

            AutomationProperties.SetName(this.button, word);
        }
    }

    private sealed class FooterHandlers
    {
        public SmartBarView view;

        public Grid settings;

        internal void OpenSettings()
        {
            this.view.bar.Toolbar(this.view.id, "settings");
        }

        internal void SetSettingsWord(string word)
        {
            AutomationProperties.SetName(this.settings, word);
        }

        internal void TogglePin()
        {
            this.view.bar.Toolbar(this.view.id, "pin");
        }

        /// <summary>
        /// The gear is never painted as pinned. The pin uses look?.Pinned, with a missing look
        /// counting as unpinned. Hover for each comes from view.Hovered.
        /// </summary>
        internal void PaintFooter()
        {
            this.view.Paint(this.view.footerGear, false, this.view.Hovered(this.view.footerGear));
            this.view.Paint(this.view.footerPin, this.view.look?.Pinned ?? false, this.view.Hovered(this.view.footerPin));
        }

        internal void SetPinWord(string word)
        {
            AutomationProperties.SetName(this.view.footerPin, word);
        }

        internal void ToggleActions()
        {
            this.view.bar.ActionsButton(this.view.id);
        }

        internal void PaintActions(bool on)
        {
            this.view.PaintBarButton(this.view.actionsButton, on);
        }

        internal void ActionsEntered(object a, PointerRoutedEventArgs b)
        {
            this.PaintActions(this.view.CursorOver(this.view.actionsButton));
        }

        internal void ActionsMoved(object a, PointerRoutedEventArgs b)
        {
            this.PaintActions(this.view.CursorOver(this.view.actionsButton));
        }

        internal void ActionsLeave()
        {
            this.PaintActions(false);
        }

        /// <summary>
        /// Unlights the actions button, then asks the bar to toggle the actions menu.
        /// </summary>
        internal void ActionsTapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.PaintActions(false);
            this.view.bar.ActionsButton(this.view.id);
        }

        /// <summary>
        /// The accessible name goes on actionsButtonBox, not on the actionsButton face that is
        /// painted.
        /// </summary>
        internal void SetActionsWord(string word)
        {
            AutomationProperties.SetName(this.view.actionsButtonBox, word);
        }
    }

    private sealed class UpdatePillHandlers
    {
        public Rectangle capsule;

        public SpriteVisual sprite;

        public SmartBarView view;

        public SolidColorBrush fill;

        public Windows.UI.Color lit;

        public Windows.UI.Color rest;

        public DropShadow shadow;

        public Border pill;

        public ButtonBox box;

        /// <summary>
        /// Keeps the capsule shape and the sprite the same size as the pill.
        /// </summary>
        internal void SizeChanged(object a, SizeChangedEventArgs e)
        {
            this.capsule.Width = e.NewSize.Width;
            this.capsule.Height = e.NewSize.Height;
            this.sprite.Size = new Vector2((float)e.NewSize.Width, (float)e.NewSize.Height);
        }

        internal void Update()
        {
            this.view.bar.Toolbar(this.view.id, "update");
        }

        /// <summary>
        /// Changes the shared fill brush's colour in place rather than swapping brushes, and raises
        /// shadow opacity from .16 to .24 while hovered.
        /// </summary>
        internal void SetHover(bool on)
        {
            this.fill.Color = on ? this.lit : this.rest;
            this.shadow.Opacity = on ? .24f : .16f;
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.SetHover(true);
        }

        internal void Exited()
        {
            this.SetHover(false);
        }

        /// <summary>
        /// Clears the hover look before sending the update request.
        /// </summary>
        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.SetHover(false);
            this.view.bar.Toolbar(this.view.id, "update");
        }

        internal void SetTip(string word)
        {
            ToolTipService.SetToolTip(this.pill, word);
        }

        internal void SetWord(string word)
        {
            AutomationProperties.SetName(this.box, word);
        }
    }

    /// <summary>
    /// Row-action hover is not kept locally. Each hover is sent to the bar, and
    /// view.shownRowActions.Selected reflects the choice.
    /// </summary>
    private sealed class RowActionHandlers
    {
        public SmartBarView view;

        public int index;

        public Border row;

        internal void Click()
        {
            this.view.bar.RowActionClick(this.view.id, this.index);
        }

        /// <summary>
        /// Skips the request when this row is already selected. When shownRowActions is null, the
        /// nullable comparison is true and hover is still reported. For example, index 1 with
        /// Selected 1 sends nothing, and index 2 with Selected 1 sends RowActionHover for 2.
        /// </summary>
        internal void Hover()
        {
            if (this.index != this.view.shownRowActions?.Selected && this.view.CursorOver(this.row) && this.view.HoverAllowed())
                this.view.bar.RowActionHover(this.view.id, this.index);
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Tapped(object a, TappedRoutedEventArgs e)
        {
            e.Handled = true;
            this.view.bar.RowActionClick(this.view.id, this.index);
        }
    }

    /// <summary>Hosts one suggestion's add affordance.</summary>
    private sealed partial class SuggestionRowHandlers
    {
        public SmartBarView view;

        public SmartBarSuggestion suggestion;

        public int index;

        public InvokeBorder row;

        /// <summary>
        /// Asks the bar to add this suggestion, identified by its Id rather than its row index.
        /// </summary>
        internal void Add()
        {
            this.view.bar.AddSuggestion(this.view.id, this.suggestion.Id);
        }

        /// <summary>
        /// Same swap-and-repaint bookkeeping as the prompt tabs, keyed on view.suggestionHovered,
        /// with no HoverAllowed gate.
        /// </summary>
        internal void Hover()
        {
            if (this.view.suggestionHovered != this.index && this.view.CursorOver(this.row))
            {
                int a = this.view.suggestionHovered;
                this.view.suggestionHovered = this.index;
                this.view.PaintSuggestion(a);
                this.view.PaintSuggestion(this.index);
            }
        }

        internal void Entered(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        internal void Moved(object a, PointerRoutedEventArgs b)
        {
            this.Hover();
        }

        /// <summary>
        /// Clears hover only while this row owns it, then repaints this row.
        /// </summary>
        internal void Leave()
        {
            if (this.view.suggestionHovered == this.index)
            {
                this.view.suggestionHovered = -1;
                this.view.PaintSuggestion(this.index);
            }
        }
    }
}
