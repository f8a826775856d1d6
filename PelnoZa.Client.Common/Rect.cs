using System.Runtime.InteropServices;

namespace PelnoZa.Client.Common
{
    /// <summary>
    /// Sequential layout fixes memory order as Left, Top, Right, Bottom, so reordering fields
    /// changes the native layout.
    /// </summary>
    [System.Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left;        // x position of upper-left corner
        public int Top;         // y position of upper-left corner
        public int Right;       // x position of lower-right corner
        public int Bottom;      // y position of lower-right corner

        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        /// <summary>
        /// Left 10, Right 25 gives 15; negative when Right is less than Left.
        /// </summary>
        public int GetWidth()
        {
            return (Right - Left);
        }

        public int GetHeight()
        {
            return (Bottom - Top);
        }
    }
}
