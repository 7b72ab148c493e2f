/* Stand-in for user32.dll's ShowWindow (an OS part, not on Linux): libuser32.so beside the exe.
 * The window state is left to WinForms (the caller activates the form itself); reports success. */
int ShowWindow(void *hWnd, int nCmdShow) { (void)hWnd; (void)nCmdShow; return 1; }
