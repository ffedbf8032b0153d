/*
 * Position of the smart bar as X and Y, plus separate List and Chat sizes that are null until set.
 */
namespace Talvelor.Shell.Core.Native
{
    public sealed class SmartBarPosition
    {
        public int X { get; set; }
        public int Y { get; set; }
        public SmartBarSize? List { get; set; }
        public SmartBarSize? Chat { get; set; }
    }

    public sealed class SmartBarSize
    {
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
