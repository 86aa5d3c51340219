/*
 * A plain stand-in for the Win32 calls that Allelin PDF makes through
 * [DllImport] to user32.dll, kernel32.dll, shell32.dll, dwmapi.dll,
 * ntdll.dll and mpr.dll, for running it under Mono on Linux. There those
 * libraries do not exist, and every such call throws. Mono is pointed here
 * instead by the dllmap entries in Allelin.dllmap.config, which the build
 * puts beside the assembly as Allelin.dll.config or Allelin.exe.config.
 *
 * Only the functions the code in src/ calls are exported, each with the
 * parameters of its C# declaration. Each answers as a Windows system with
 * nothing to report would, as seen from its callers:
 *   - no key is held, no window has the focus, nothing flashes;
 *   - this library knows no windows, so a rectangle it is asked for is
 *     empty, a point keeps the value it came with, and no device context,
 *     process handle or combo box part is ever handed out;
 *   - what can only be done by a real window system (moving, redrawing,
 *     message handling) is accepted and does nothing, and SendMessage
 *     answers 0, the result of a message nobody handled;
 *   - the system DPI is 96, the base unit of the callers' scaling;
 *   - lookups that need Windows (mapped network drives, process
 *     information, pipe servers) fail with the error Windows gives when
 *     there is nothing to find.
 * No answer is made-up data standing for a real window or process.
 *
 * Where a declaration has SetLastError = true, Mono on Linux takes the
 * last error from errno after the call, so errno is set to the Win32
 * error code.
 *
 * Build: gcc -shared -fPIC -O2 -o libwin32stub.so win32.c
 */

#include <errno.h>
#include <stdint.h>
#include <string.h>

typedef int32_t BOOL;

/* RECT, POINT and PAINTSTRUCT as in winuser.h (FieldSkin.Rect, Point,
   FieldSkin.PaintStruct). */
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct {
    intptr_t hdc;
    BOOL erase;
    RECT paint;
    BOOL restore;
    BOOL inc_update;
    uint8_t reserved[32];
} PAINTSTRUCT;

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_NOT_CONNECTED 2250
#define STATUS_NOT_IMPLEMENTED ((int32_t)0xC0000002)
#define DWM_E_COMPOSITIONDISABLED ((int32_t)0x80263001)

/* ---- user32.dll ---- */

/* Program.Main, before forwarding files to a running instance: nothing to allow. */
BOOL AllowSetForegroundWindow(int32_t process_id) { (void)process_id; return 1; }

/* Local/MainForm.FocusedControl: no window has the focus, so 0 (FromChildHandle gives null). */
intptr_t GetFocus(void) { return 0; }

/* MainForm AltGrDown, RecentGrid.WasTabbedBack: no key is down. */
int16_t GetKeyState(int32_t key) { (void)key; return 0; }

/* MainForm AltGrDown and AsyncDown, the WebView2 PoC's OnWheelWithAlt: no key is down. */
int16_t GetAsyncKeyState(int32_t key) { (void)key; return 0; }

/* FieldSkin, InAppForms MarkupListBox, BookmarkTreeView.ScrollLines and (string lParam)
   AllelinPDF/MainForm AddSpaceRow: no window here handles messages, so 0. */
intptr_t SendMessage(intptr_t hwnd, int32_t message, intptr_t wparam, intptr_t lparam)
{
    (void)hwnd; (void)message; (void)wparam; (void)lparam;
    return 0;
}

/* Units.X: the system DPI is 96, so one unit is one pixel. */
uint32_t GetDpiForSystem(void) { return 96; }

/* McpApprovalForm.FlashWindow: nothing flashes; 0 = the window was not drawn active before. */
BOOL FlashWindowEx(void *info) { (void)info; return 0; }

/* EditSkin.Frame and SpinSkin.Pin: accepted, nothing moves (the caller ignores the result). */
BOOL SetWindowPos(intptr_t hwnd, intptr_t after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}

/* EditSkin.Repaint: accepted, nothing is redrawn (the caller ignores the result). */
BOOL RedrawWindow(intptr_t hwnd, intptr_t update, intptr_t region, uint32_t flags)
{
    (void)hwnd; (void)update; (void)region; (void)flags;
    return 1;
}

/* EditSkin.PaintFrame: no device context to give, so 0 (the caller then returns). */
intptr_t GetWindowDC(intptr_t hwnd) { (void)hwnd; return 0; }

/* EditSkin.PaintFrame: no DC was ever given out, so none is released (0). */
int32_t ReleaseDC(intptr_t hwnd, intptr_t dc) { (void)hwnd; (void)dc; return 0; }

/* EditSkin.PaintFrame: the window is unknown here, so its rectangle is empty. */
BOOL GetWindowRect(intptr_t hwnd, RECT *rect)
{
    (void)hwnd;
    memset(rect, 0, sizeof *rect);
    return 1;
}

/* EditSkin.PaintFrame: the window is unknown here, so its client rectangle is empty. */
BOOL GetClientRect(intptr_t hwnd, RECT *rect)
{
    (void)hwnd;
    memset(rect, 0, sizeof *rect);
    return 1;
}

/* EditSkin.PaintFrame: no window offset is known, so the point keeps its value. */
BOOL ClientToScreen(intptr_t hwnd, POINT *point) { (void)hwnd; (void)point; return 1; }

/* ComboSkin.WndProc: no display device context to give, so 0 with an empty PAINTSTRUCT. */
intptr_t BeginPaint(intptr_t hwnd, PAINTSTRUCT *paint)
{
    (void)hwnd;
    memset(paint, 0, sizeof *paint);
    return 0;
}

/* ComboSkin.WndProc: always nonzero, as in Windows. */
BOOL EndPaint(intptr_t hwnd, const PAINTSTRUCT *paint) { (void)hwnd; (void)paint; return 1; }

/* ComboSkin.Draw: no combo box parts are known, so 0 and the struct is left as it came. */
BOOL GetComboBoxInfo(intptr_t hwnd, void *info) { (void)hwnd; (void)info; return 0; }

/* ---- kernel32.dll ---- */

/* Program.Main for --version, --tour, --shortcuts-md, --axdump, --qa-grid: the process
   already writes to the terminal it was started from, so attaching succeeds. */
BOOL AttachConsole(int32_t process_id) { (void)process_id; return 1; }

/* UnseenPeer.ServerIsCurrentUserWindows: no Windows pipe server is known. */
BOOL GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *server_process_id)
{
    (void)pipe;
    *server_process_id = 0;
    errno = ERROR_NOT_SUPPORTED;
    return 0;
}

/* UnseenPeer.ServerIsCurrentUserWindows: no process handle is handed out. */
intptr_t OpenProcess(uint32_t access, BOOL inherit, uint32_t process_id)
{
    (void)access; (void)inherit; (void)process_id;
    errno = ERROR_INVALID_PARAMETER;
    return 0;
}

/* UnseenPeer.ServerIsCurrentUserWindows: no handle was handed out, so none can be closed. */
BOOL CloseHandle(intptr_t handle)
{
    (void)handle;
    errno = ERROR_INVALID_HANDLE;
    return 0;
}

/* ---- shell32.dll ---- */

/* Program.RegisterOpenWithCurrentUser: there is no Explorer icon cache to refresh. */
void SHChangeNotify(uint32_t event_id, uint32_t flags, intptr_t item1, intptr_t item2)
{
    (void)event_id; (void)flags; (void)item1; (void)item2;
}

/* ---- dwmapi.dll ---- */

/* MainFormTabs.DisableTransitions: there is no desktop compositor (the caller ignores the result). */
int32_t DwmSetWindowAttribute(intptr_t hwnd, int32_t attribute, int32_t *value, int32_t size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return DWM_E_COMPOSITIONDISABLED;
}

/* ---- ntdll.dll ---- */

/* McpBridge ParentProcess.Id: a failure status, so the caller answers 0; nothing is written. */
int32_t NtQueryInformationProcess(intptr_t process, int32_t info_class, void *info, int32_t length, int32_t *returned)
{
    (void)process; (void)info_class; (void)info; (void)length;
    *returned = 0;
    return STATUS_NOT_IMPLEMENTED;
}

/* ---- mpr.dll ---- */

/* McpScope.MappedDriveToUnc: no drive is mapped to a network share (the caller keeps the path). */
int32_t WNetGetUniversalName(const uint16_t *local_path, int32_t info_level, void *buffer, int32_t *buffer_size)
{
    (void)local_path; (void)info_level; (void)buffer; (void)buffer_size;
    return ERROR_NOT_CONNECTED;
}
