/*
 * Splits an alert's height inside a chat pane into a message area and a top offset, given the
 * title and button heights.
 */
namespace Talvelor.Shell.Core.Native;

public static class IslandAlertFit
{
   public const double MaxMessage = 180, MinMessage = 38;
   const double Margin = 40, Padding = 16, Spacing = 20;

   public static (double Message, double Top) Fit(double chatHeight, double title, double buttons)
   {
      double fixedHeight = Padding + title + Spacing + buttons + Padding;
      // For example, chat 380, title 20 and buttons 30 give a fixed height of 102 and a message of
      // min(198, 180) = 180. The top is then floor(98 / 2) = 49, clamped to 40.
      double message = Math.Clamp(chatHeight - Margin * 2 - fixedHeight, MinMessage, MaxMessage);
      double top = Math.Clamp(Math.Floor((chatHeight - fixedHeight - message) / 2), 0, Margin);
      return (message, top);
   }
}
