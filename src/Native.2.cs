/*
 * Collects Win32 P/Invoke bindings and message, style and flag constants for window styling,
 * placement, title-bar dragging, wallpaper settings, DWM corner preference and global hotkeys,
 * plus one helper that finds the Downloads directory. Nearly everything binds straight to exports
 * of user32, dwmapi, shell32 or ole32. The only logic is the pointer-width dispatch for
 * window-long access and the staged fallback in DownloadsFolder.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Zenvetor
{
    internal static class Native
    {
        /// <summary>
        /// The WS_EX values are bit masks to be OR-ed into, or masked out of, the extended style
        /// that is read and written at index GWL_EXSTYLE through the window-long wrappers.
        /// </summary>
        public const int GWL_EXSTYLE = -20;
        public const long WS_EX_TOOLWINDOW = 0x00000080L;
        public const long WS_EX_TRANSPARENT = 0x00000020L;
        public const long WS_EX_LAYERED = 0x00080000L;
        public const long WS_EX_NOACTIVATE = 0x08000000L;
        /// <summary>
        /// Sending WM_NCLBUTTONDOWN with HTCAPTION right after ReleaseCapture makes the system drag
        /// the window as if its title bar were pressed.
        /// </summary>
        public const uint WM_NCLBUTTONDOWN = 0x00A1;
        public const int HTCAPTION = 0x2;
        /// <summary>
        /// The GET action pairs with the StringBuilder overload of SystemParametersInfo and the SET
        /// action with the string overload; the SPIF flags persist the change and broadcast it.
        /// </summary>
        public const uint SPI_GETDESKWALLPAPER = 0x0073;
        public const uint SPI_SETDESKWALLPAPER = 0x0014;
        public const uint SPIF_UPDATEINIFILE = 0x01;
        public const uint SPIF_SENDCHANGE = 0x02;
        public const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        public const int DWMWCP_DONOTROUND = 1;
        /// <summary>
        /// Used as the insert-after handle for SetWindowPos; combined with SWP_NOMOVE and
        /// SWP_NOSIZE it changes only z-order, and SWP_NOACTIVATE keeps focus where it was.
        /// </summary>
        public static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        public const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOACTIVATE = 0x0010, SWP_NOOWNERZORDER = 0x0200;
        public const uint WM_HOTKEY = 0x0312;
        public const uint MOD_ALT = 0x0001, MOD_CONTROL = 0x0002;

        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);
        /// <summary>
        /// Writes at most maxCount characters, terminator included, into the builder, so its
        /// capacity must be at least maxCount; returns the copied length, or 0 on failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern int GetClassName(IntPtr hWnd, System.Text.StringBuilder name, int maxCount);
        // 32-bit user32 has no ...LongPtr exports: there the value is the LONG of GetWindowLong / SetWindowLong.
        public static IntPtr GetWindowLongPtr(IntPtr hWnd, int index) { return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : GetWindowLong32(hWnd, index); }
        public static IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr newLong) { return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, newLong) : SetWindowLong32(hWnd, index, newLong); }
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")] static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")] static extern IntPtr GetWindowLong32(IntPtr hWnd, int index);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")] static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr newLong);
        [DllImport("user32.dll", EntryPoint = "SetWindowLong")] static extern IntPtr SetWindowLong32(IntPtr hWnd, int index, IntPtr newLong);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern bool SystemParametersInfo(uint action, uint param, string vparam, uint winIni);
        /// <summary>
        /// The builder is an output buffer the call writes into, so its capacity must be set before
        /// the call.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern bool SystemParametersInfo(uint action, uint param, System.Text.StringBuilder vparam, uint winIni);
        [DllImport("user32.dll")] public static extern int GetSystemMetrics(int index);
        /// <summary>
        /// value is passed by ref with size 4, the byte size of an int, as in
        /// DWMWA_WINDOW_CORNER_PREFERENCE with DWMWCP_DONOTROUND.
        /// </summary>
        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        /// <summary>
        /// WM_HOTKEY for this id is delivered to hWnd's window procedure, and UnregisterHotKey must
        /// be given the same hWnd and id.
        /// </summary>
        [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
        [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// The per-user Downloads directory, resolved through the shell rather than the
        /// profile path — Windows lets the folder move (OneDrive redirection, or the
        /// user's own choice of location), which turns a hardcoded
        /// %USERPROFILE%\Downloads into a write that silently lands somewhere the user
        /// will never find.
        /// </summary>
        static readonly Guid FOLDERID_Downloads = new Guid("374DE290-123F-4565-9164-39C4925E467B");
        /// <summary>
        /// The returned path is allocated with the COM task allocator, which is why CoTaskMemFree
        /// is declared alongside.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);
        [DllImport("ole32.dll")] static extern void CoTaskMemFree(IntPtr ptr);

        /// <summary>
        /// Tries the shell's known folder, then %USERPROFILE%\Downloads, then
        /// SpecialFolder.Personal, then ""; only the first two are checked to exist, and every
        /// stage swallows its own exceptions.
        /// </summary>
        public static string DownloadsFolder()
        {
            // Starts at zero so the finally block frees only a buffer the shell actually returned.
            IntPtr p = IntPtr.Zero;
            try
            {
                // A static readonly field cannot be passed by ref outside a constructor, hence the
                // local copy.
                Guid id = FOLDERID_Downloads;
                // A result of 0 is S_OK; flags 0 and a null token ask for the current user's
                // default path.
                if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out p) == 0)
                {
                    string s = Marshal.PtrToStringUni(p);
                    if (!string.IsNullOrEmpty(s) && System.IO.Directory.Exists(s)) return s;
                }
            }
            catch (Exception) { }
            finally { if (p != IntPtr.Zero) CoTaskMemFree(p); }
            try
            {
                string d = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                if (System.IO.Directory.Exists(d)) return d;
            }
            catch (Exception) { }
            // This last fallback is returned without an existence check.
            try { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); }
            catch (Exception) { return ""; }
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }
    }
}
