namespace Braretro.Client.Controls
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Win32 calls this part's helpers make (placing a dialog over its owner).
    /// </summary>
    internal static class Imports
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);
    }
}
