/*
 * Two custom panels measure and arrange their children by hand. TitleBadge measures the badge
 * first at unlimited width and gives the title what remains after a fixed gap, centring both
 * vertically. With fewer than two children it has zero size. EditColumn takes its width from the
 * first child, raised to Least or pinned to Least when Fixed. It then measures the other children
 * at that width and stacks them top to bottom.
 */
using System.Runtime.CompilerServices;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Microsoft.UI.Xaml.Media.Animation;

using Talvelor.Shell.Native;
using Talvelor.Shell.Core.Native;
using Microsoft.UI.Xaml.Shapes;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using WinRT.Interop;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using Microsoft.UI.Windowing;

namespace Talvelor.Shell;

/// Lays a title and a badge side by side: the badge keeps its width, the title gets what is left.
internal sealed class TitleBadge : Panel {
    const double Gap = 8;

    protected override Size MeasureOverride(Size availableSize) {
        if (this.Children.Count < 2) {
            return new Size(0, 0);
        }

        var badge = this.Children[1];
        badge.Measure(new Size(double.PositiveInfinity, availableSize.Height));
        // For an available width of 200 and a 50-wide badge, the title is measured in
        // 200−50−8=142.
        double title_room = Math.Max(0, availableSize.Width - badge.DesiredSize.Width - TitleBadge.Gap);
        this.Children[0].Measure(new Size(title_room, availableSize.Height));
        var title = this.Children[0].DesiredSize;
        // The reported width never exceeds what was offered, even when title, gap and badge add up
        // to more.
        return new Size(Math.Min(availableSize.Width, title.Width + TitleBadge.Gap + badge.DesiredSize.Width), Math.Max(title.Height, badge.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize) {
        if (this.Children.Count < 2) {
            return finalSize;
        }

        var title = this.Children[0].DesiredSize;
        var badge = this.Children[1].DesiredSize;
        // The title gets the smaller of its desired width and the room left at arrange time, since
        // the final size can differ from the measured one.
        double title_width = Math.Min(title.Width, Math.Max(0, finalSize.Width - badge.Width - TitleBadge.Gap));
        this.Children[0].Arrange(new Rect(0, (finalSize.Height - title.Height) / 2, title_width, title.Height));
        // The badge is placed just after the title rather than at the right edge, so a short title
        // keeps its badge beside it.
        this.Children[1].Arrange(new Rect(title_width + TitleBadge.Gap, (finalSize.Height - badge.Height) / 2, badge.Width, badge.Height));
        return finalSize;
    }
}

/// Stacks its children in one column as wide as the first child: at least `Least`, exactly that when `Fixed`.
internal sealed class EditColumn : Panel {
    public double Least { get; set; }
    public bool Fixed { get; set; }

    protected override Size MeasureOverride(Size availableSize) {
        if (this.Children.Count == 0) {
            return new Size(this.Least, 0);
        }

        // When Fixed, the first child is measured at exactly Least. Otherwise an unlimited width
        // lets it report its natural width.
        this.Children[0].Measure(new Size(this.Fixed ? this.Least : double.PositiveInfinity, double.PositiveInfinity));
        double width = this.Fixed ? this.Least : Math.Max(this.Least, this.Children[0].DesiredSize.Width);
        double height = this.Children[0].DesiredSize.Height;
        for (int index = 1; index < this.Children.Count; index++) {
            // The other children are held to the column width, so wide content wraps or clips to
            // it instead of widening the column.
            this.Children[index].Measure(new Size(width, double.PositiveInfinity));
            height += this.Children[index].DesiredSize.Height;
        }

        return new Size(width, height);
    }

    protected override Size ArrangeOverride(Size finalSize) {
        double y = 0;
        foreach (var child in this.Children) {
            // Every child spans the full final width at its own desired height, whatever width was
            // computed in measure.
            child.Arrange(new Rect(0, y, finalSize.Width, child.DesiredSize.Height));
            y += child.DesiredSize.Height;
        }

        return finalSize;
    }
}
