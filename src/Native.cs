/*
 * Declares the Win32 constants and P/Invoke signatures the program uses to restyle and position
 * windows, start a window drag, read and set the desktop wallpaper, turn off corner rounding, and
 * register global hotkeys. It also resolves the Downloads folder by trying three sources in order
 * and returning the first that exists. All members are static, so callers use the functions
 * directly with window handles they already hold.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Zenvetor {
    static class Native {
        /// <summary>
        /// Extended-style bits read and written at the GWL_EXSTYLE index through GetWindowLongPtr
        /// and SetWindowLongPtr. They are typed long so combining them with a pointer-sized style
        /// value does not truncate on 64-bit.
        /// </summary>
        public const int GWL_EXSTYLE   = -20;
        public const long WS_EX_TOOLWINDOW  = 0x00000080L;
        public const long WS_EX_TRANSPARENT = 0x00000020L;
        public const long WS_EX_LAYERED     = 0x00080000L;
        public const long WS_EX_NOACTIVATE  = 0x08000000L;

        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION after ReleaseCapture makes the system treat the
        /// press as a click on the title bar, which lets the user drag the window.
        /// </summary>
        public const uint WM_NCLBUTTONDOWN = 0x00A1;
        public const int  HTCAPTION = 0x0002;

        /// <summary>
        /// SPIF_UPDATEINIFILE saves a new wallpaper to the user profile, and SPIF_SENDCHANGE
        /// broadcasts the change to other windows.
        /// </summary>
        public const uint SPI_GETDESKWALLPAPER = 0x73;
        public const uint SPI_SETDESKWALLPAPER = 0x14;
        public const uint SPIF_UPDATEINIFILE = 0x01, SPIF_SENDCHANGE = 0x02;

        /// <summary>
        /// Passed by ref as a 4-byte int to DwmSetWindowAttribute to ask for square corners.
        /// </summary>
        public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        public const int DWMWCP_DONOTROUND = 1;

        /// <summary>
        /// With these flags, SetWindowPos changes only the z-order and leaves the size, position
        /// and focus as they are.
        /// </summary>
        public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010,
                          SWP_NOOWNERZORDER = 0x0200;

        /// <summary>
        /// The modifier flags are OR'd together for RegisterHotKey, and the window then receives
        /// WM_HOTKEY carrying the registered id.
        /// </summary>
        public const uint WM_HOTKEY = 0x0312;
        public const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002;

        /// <summary>
        /// Sequential layout keeps the field order identical to the native RECT so GetWindowRect
        /// can fill it directly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        /// <summary>
        /// The StringBuilder's capacity must be at least maxCount, because the call writes up to
        /// that many characters into it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern int GetClassName(IntPtr hWnd, StringBuilder name, int maxCount);
        /// <summary>
        /// 32-bit user32 has no ...LongPtr exports; there the pointer-sized value is the LONG of
        /// GetWindowLong and SetWindowLong.
        /// </summary>
        public static IntPtr GetWindowLongPtr(IntPtr hWnd, int index)
        { return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : GetWindowLong32(hWnd, index); }
        public static IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr newLong)
        { return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, newLong) : SetWindowLong32(hWnd, index, newLong); }
        [DllImport("user32.dll", EntryPoint="GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);
        [DllImport("user32.dll", EntryPoint="GetWindowLong")]
        private static extern IntPtr GetWindowLong32(IntPtr hWnd, int index);
        [DllImport("user32.dll", EntryPoint="SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr newLong);
        [DllImport("user32.dll", EntryPoint="SetWindowLong")]
        private static extern IntPtr SetWindowLong32(IntPtr hWnd, int index, IntPtr newLong);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);

        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The string overload passes a path in for setting; the StringBuilder overload gives the
        /// call a buffer to fill when reading the current wallpaper.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern bool SystemParametersInfo(uint action, uint param, string vparam, uint winIni);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern bool SystemParametersInfo(uint action, uint param, StringBuilder vparam, uint winIni);

        [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// Used as SetWindowPos's insert-after handle to place a window above all non-topmost
        /// windows.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        // Ask the shell where Downloads lives rather than assuming <profile>\Downloads:
        // it can be redirected. The path can fail to resolve — use the plain
        // user profile folder, and finally Documents if that's missing too.
        public static string DownloadsFolder() {
            // Starts at zero so the finally block frees memory only when the shell actually
            // returned a pointer.
            IntPtr path = IntPtr.Zero;
            try {
                var id = FOLDERID_Downloads;
                // A return of 0 (S_OK) means the path was resolved; flags 0 and a null token ask
                // for the current user's folder.
                if (SHGetKnownFolderPath(ref id, 0u, IntPtr.Zero, out path) == 0) {
                    string s = Marshal.PtrToStringUni(path);
                    if (!string.IsNullOrEmpty(s) && System.IO.Directory.Exists(s)) return s;
                }
            } catch (Exception) { } finally {
                if (path != IntPtr.Zero) CoTaskMemFree(path);
            }
            try {
                string p = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (System.IO.Directory.Exists(p)) return p;
            } catch (Exception) { }
            // Last resort, with no existence check; it yields an empty string only if the lookup
            // itself throws.
            try { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
            catch (Exception) { return ""; }
        }
        static readonly Guid FOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
        [DllImport("ole32.dll")] static extern void CoTaskMemFree(IntPtr ptr);
    }
}
