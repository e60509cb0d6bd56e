/*
 * Brings a process's main window to normal display and pins it above all non-topmost windows,
 * using user32 ShowWindow and SetWindowPos.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

public class ProcessManager
{
    private const uint SW_SHOWNORMAL = 1;
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, uint windowStyle);

    [DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);
    
    /// <summary>
    /// With SWP_NOSIZE and SWP_NOMOVE set, the zero position and size arguments are ignored, so
    /// only the z-order changes.
    /// </summary>
    public static void SetProcessAlwaysTop(Process process)
    {
        //Show window to top status
        ShowWindow(process.MainWindowHandle, SW_SHOWNORMAL);
        //Make this window to always stay on the top
        SetWindowPos(process.MainWindowHandle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE);
    }
}
