using System.Runtime.InteropServices;

namespace PelnoZa.Client.Common
{
    // The Win32 WINDOWPLACEMENT record: a window's show state and its minimized, maximized and normal positions.
    [System.Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct WindowPlacement
    {
        /// <summary>
        /// Fields keep the Win32 order and types for sequential marshalling; Length must hold the
        /// structure's size in bytes.
        /// </summary>
        public int Length;
        public int Flags;
        public int ShowCmd;
        public Point MinPosition;
        public Point MaxPosition;
        public Rect NormalPosition;
    }
}
