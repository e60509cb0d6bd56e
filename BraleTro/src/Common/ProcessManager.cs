/*
 * Brings a process's main window to the front and keeps it above other windows through two user32
 * calls. The window is first shown in its normal state, then marked topmost without changing its
 * position or size.
 */
using System;
using System.Diagnostics;

namespace BraleTro.Common
{
    public class ProcessManager
    {
        [System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(System.IntPtr hWnd, uint windowStyle);

        [System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(System.IntPtr hWnd, System.IntPtr hWndInsertAfter,
           int x, int y, int cx, int cy, uint uFlags);

        public static void SetProcessAlwaysTop(Process process)
        {
            const uint SWP_NOMOVE = 0x0002;
            const uint SWP_NOSIZE = 0x0001;
            const uint SW_SHOWNORMAL = 1;
            // The special handle value -1 tells SetWindowPos to place the window in the topmost
            // band.
            IntPtr HWND_TOPMOST = new IntPtr(-1);
            // With the no-move and no-size flags set, SetWindowPos ignores the zero x, y, cx and
            // cy arguments passed below.
            const uint TOPMOST_FLAGS = SWP_NOMOVE | SWP_NOSIZE;

            ShowWindow(process.MainWindowHandle, SW_SHOWNORMAL);
            SetWindowPos(process.MainWindowHandle, HWND_TOPMOST, 0, 0, 0, 0, TOPMOST_FLAGS);
        }
    }
}
