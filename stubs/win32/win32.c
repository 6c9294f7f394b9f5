/* Stand-in for the Windows DLL calls the launcher makes (dwmapi, user32, gdi32, kernel32), for
 * Mono off Windows, mapped in by DorraVio.exe.config. Each call answers as Windows does with no
 * desktop compositor and no layered windows: DWM calls fail with DWM_E_COMPOSITIONDISABLED, the
 * GDI and user32 calls fail and draw nothing, and GlobalMemoryStatusEx reads sysinfo(). */
#include <stdint.h>
#include <string.h>
#include <sys/sysinfo.h>

#define DWM_E_COMPOSITIONDISABLED ((int32_t)0x80263001)

int32_t DwmFlush(void) { return DWM_E_COMPOSITIONDISABLED; }
int32_t DwmGetWindowAttribute(void *hwnd, int32_t attr, void *value, int32_t size) { return DWM_E_COMPOSITIONDISABLED; }

/* MEMORYSTATUSEX */
typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMSTATUS;

int32_t GlobalMemoryStatusEx(MEMSTATUS *m)
{
    struct sysinfo si;
    if (m == 0 || m->dwLength < sizeof(MEMSTATUS) || sysinfo(&si) != 0) return 0;
    uint64_t unit = si.mem_unit ? si.mem_unit : 1;
    memset(&m->dwMemoryLoad, 0, sizeof(MEMSTATUS) - sizeof(uint32_t));
    m->ullTotalPhys = (uint64_t)si.totalram * unit;
    m->ullAvailPhys = (uint64_t)(si.freeram + si.bufferram) * unit;
    m->ullTotalPageFile = (uint64_t)(si.totalram + si.totalswap) * unit;
    m->ullAvailPageFile = (uint64_t)(si.freeram + si.bufferram + si.freeswap) * unit;
    m->ullTotalVirtual = m->ullTotalPhys;
    m->ullAvailVirtual = m->ullAvailPhys;
    if (m->ullTotalPhys) m->dwMemoryLoad = (uint32_t)(100 - m->ullAvailPhys * 100 / m->ullTotalPhys);
    return 1;
}

/* user32 */
void *GetDC(void *hwnd) { return 0; }
int32_t ReleaseDC(void *hwnd, void *hdc) { return 0; }
int32_t UpdateLayeredWindow(void *hwnd, void *hdcDst, void *pptDst, void *psize, void *hdcSrc, void *pptSrc,
                            int32_t crKey, void *pblend, int32_t flags) { return 0; }
int32_t SetWindowRgn(void *hwnd, void *hrgn, int32_t redraw) { return 0; }

/* gdi32 */
int32_t BitBlt(void *hdc, int32_t x, int32_t y, int32_t cx, int32_t cy, void *hdcSrc, int32_t x1, int32_t y1, int32_t rop) { return 0; }
void *CreateCompatibleDC(void *hdc) { return 0; }
int32_t DeleteDC(void *hdc) { return 0; }
void *SelectObject(void *hdc, void *obj) { return 0; }
int32_t DeleteObject(void *obj) { return 0; }
void *CreateRoundRectRgn(int32_t x1, int32_t y1, int32_t x2, int32_t y2, int32_t w, int32_t h) { return 0; }
