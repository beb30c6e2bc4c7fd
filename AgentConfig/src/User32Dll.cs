/*
 * Changes the native styles of WPF windows through user32 calls. Each helper reads the current
 * style word with GetWindowLong, changes some bits and writes it back with SetWindowLong, so all
 * other bits are kept. The window handle must already exist, because WindowInteropHelper.Handle is
 * zero before the window is created. RemoveIcon also clears the big and small window icons and
 * forces the frame to be redrawn.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace AgentConfig
{
    /// <summary>
    /// Вызовы user32.dll для оформления окон
    /// </summary>
    public static class User32Dll
    {
        private const int GWL_STYLE = -16;
        private const int GWL_EXSTYLE = -20;
        private const int WS_MAXIMIZEBOX = 0x00010000;
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_EX_DLGMODALFRAME = 0x0001;
        private const uint SWP_NOSIZE = 0x0001, SWP_NOMOVE = 0x0002, SWP_NOZORDER = 0x0004, SWP_FRAMECHANGED = 0x0020;
        private const uint WM_SETICON = 0x0080;

        [DllImport("user32.dll")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int width, int height, uint flags);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        public static void HideMinimizeAndMaximizeButtons(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Clearing both bits removes the minimize and maximize buttons. Every other style bit
            // stays as it was.
            SetWindowLong(hwnd, GWL_STYLE, GetWindowLong(hwnd, GWL_STYLE) & ~WS_MAXIMIZEBOX & ~WS_MINIMIZEBOX);
        }

        /// <summary>
        /// Окно без значка в заголовке
        /// </summary>
        public static void RemoveIcon(Window window)
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // Adding the dialog-modal frame extended style is what drops the icon from the
            // caption.
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_DLGMODALFRAME);
            // A wParam of 1 selects the big icon and 0 the small one. Sending a null icon handle
            // for each clears both.
            SendMessage(hwnd, WM_SETICON, new IntPtr(1), IntPtr.Zero);
            SendMessage(hwnd, WM_SETICON, IntPtr.Zero, IntPtr.Zero);
            // Frame changes made through SetWindowLong take effect only after SetWindowPos with
            // SWP_FRAMECHANGED. The other flags keep the position, size and Z order unchanged, so
            // the zero coordinates are ignored.
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_FRAMECHANGED);
        }
    }
}
