/* Stand-in for the two user32.dll functions that ProcessManager calls, for Mono off Windows: there
   is no window manager to ask, so both do nothing and report success. Built as libuser32.dll.so,
   which Mono tries for "user32.dll" before its own library, which lacks them. */
int ShowWindow(void *hWnd, unsigned int windowStyle)
{
    return 1;
}

int SetWindowPos(void *hWnd, void *hWndInsertAfter, int x, int y, int cx, int cy, unsigned int uFlags)
{
    return 1;
}
