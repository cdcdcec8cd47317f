/* Stand-in for the Windows window system (user32.dll, kernel32.dll) and the lobby's
 * 2144CPPBridge, which this machine lacks. There are no windows here and no lobby: the
 * window calls find nothing, and the bridge prints the message it was given to stderr.
 * Built as libuser32.so, libkernel32.so and lib2144CPPBridge.so beside the exe. */
#include <stdio.h>

typedef int (*WNDENUMPROC)(void *hwnd, unsigned int lParam);

int EnumWindows(WNDENUMPROC proc, unsigned int lParam) { return 1; }
void *GetParent(void *hwnd) { return 0; }
unsigned int GetWindowThreadProcessId(void *hwnd, unsigned int *pid) { return 0; }
void SetLastError(unsigned int code) { }
int FindWindowEx(int parent, int childAfter, const char *className, const char *windowName) { return 0; }
int SendMessage(void *hwnd, int msg, int wParam, int lParam) { return 0; }

int SendWindowsMessage(unsigned int fcHwnd, unsigned int hwnd, unsigned int msgId, const char *content)
{
    fprintf(stderr, "SendWindowsMessage fcHwnd=%u hwnd=%u msgId=%u content=%s\n", fcHwnd, hwnd, msgId, content ? content : "");
    fflush(stderr);
    return 1;
}
