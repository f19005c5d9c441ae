/*
 * Flashes a window's taskbar button by calling the Win32 FlashWindowEx function on the window's
 * native handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Solredex.CC.WindowHelper
{
    /// <summary>
    /// 窗体效果
    /// </summary>
    public static class WindowEffectHelper
    {
        /// <summary>
        /// Sequential layout keeps the fields in the order the native struct expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO
        {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")]
        private static extern bool FlashWindowEx(ref FLASHWINFO pwfi);

        /// <summary>
        /// 在任务栏上闪动窗体，直到它回到前台
        /// </summary>
        public static void WindowFlicker(Window window)
        {
            // A window that has no native handle yet gives a zero handle here.
            FLASHWINFO info = new FLASHWINFO
            {
                hwnd = new WindowInteropHelper(window).Handle,
                dwFlags = 3 | 12, // FLASHW_ALL | FLASHW_TIMERNOFG
                uCount = uint.MaxValue
            };
            // cbSize must hold the struct's own size for the call to accept it.
            info.cbSize = (uint)Marshal.SizeOf(info);
            FlashWindowEx(ref info);
        }
    }
}
