/*
 * Declares the user32 imports and constants used for hotkeys, the system menu, window messages and
 * foreground control. It also adds two helpers that fill the size-prefixed structs that idle-time
 * queries and window flashing require.
 */
using System;
using System.Runtime.InteropServices;

namespace DorreVel.Kasa;

static class Native
{
    /// <summary>
    /// A message posted to this handle goes to every top-level window.
    /// </summary>
    public static readonly IntPtr HWND_BROADCAST = new(0xffff);

    public const int WM_SYSCOMMAND = 0x112, MF_STRING = 0x0, MF_SEPARATOR = 0x800;

    public const int WM_HOTKEY = 0x312, MOD_NONE = 0x0, MOD_CONTROL = 0x2, MOD_NOREPEAT = 0x4000;

    public const int VK_F1 = 0x70, VK_F11 = 0x7A, VK_OEM_COMMA = 0xBC;

    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, int modifiers, int vk);

    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    /// <summary>
    /// Every process that registers the same string gets the same message number, so cooperating
    /// instances can recognise each other's broadcasts.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int RegisterWindowMessage(string message);

    [DllImport("user32.dll")]
    public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool revert);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool AppendMenu(IntPtr menu, int flags, IntPtr id, string text);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    /// <summary>Time since the last keyboard or mouse input anywhere on the desktop.</summary>
    public static TimeSpan IdleTime()
    {
        // The call rejects the struct unless cbSize is set first.
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        // The subtraction is done in uint, so it still works after the tick count wraps. For
        // example, a tick of 5 and a dwTime of 0xFFFFFFF0 give 21 ms. If the query fails, the
        // result reads as no idle time.
        return GetLastInputInfo(ref info) ? TimeSpan.FromMilliseconds((uint)Environment.TickCount - info.dwTime) : TimeSpan.Zero;
    }

    /// <summary>Flashes the caption and the taskbar button until the window comes to the
    /// foreground. The window itself is not brought to the front.</summary>
    public static void Flash(IntPtr hwnd)
    {
        var info = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(),
            hwnd = hwnd,
            dwFlags = 0x0000000F, // FLASHW_CAPTION | FLASHW_TRAY | FLASHW_TIMERNOFG
            uCount = 5,
        };
        FlashWindowEx(ref info);
    }

    /// <summary>
    /// Sequential layout keeps the field order that the native struct expects, so the size in
    /// cbSize matches it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public IntPtr hwnd;
        /// <summary>
        /// Leaving dwTimeout at zero makes each flash use the default cursor blink rate.
        /// </summary>
        public uint dwFlags, uCount, dwTimeout;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize, dwTime;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);
}
