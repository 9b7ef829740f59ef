/*
 * Stand-in for the Windows calls that Form1 makes (user32, dwmapi, kernel32): under Mono on Linux these DLLs do not
 * exist. Built with gcc into libwinapi.so beside Launcher.exe and mapped for Mono alone by the dllmap entries of
 * Launcher/App.config. Each call does nothing and answers success.
 */
int ReleaseCapture(void) { return 1; }
long SendMessage(void *hWnd, int msg, int wParam, int lParam) { return 0; }
int DwmSetWindowAttribute(void *hwnd, int attr, int *value, int size) { return 0; }
int AnimateWindow(void *hWnd, int time, unsigned int flags) { return 1; }
int SetDllDirectory(const void *pathName) { return 1; }
