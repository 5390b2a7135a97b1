/*
 * STAND-IN for Windows' display API in user32.dll: only the calls the program makes
 * (EnumDisplayDevices, GetDisplayConfigBufferSizes, QueryDisplayConfig). Built to libuser32.so,
 * which Mono loads for DllImport("user32.dll") from LD_LIBRARY_PATH.
 *
 * It reports the screens the X display really has (its Xinerama heads, the rectangles Mono's
 * Screen.AllScreens gives). Screen n (1-based) is the adapter \\.\DISPLAYn with one attached
 * monitor whose DeviceID is MONITOR\UWMnnnn\{4d36e96e-e325-11ce-bfc1-08002be10318}\nnnn (n in
 * four digits; the driver stand-in writes the last two parts as that monitor's Driver value),
 * one active path whose source id is n - 1 (Windows counts source ids from zero on an adapter, and
 * all screens are on one here) and one source mode with the screen's position and size.
 */
#include <stdio.h>
#include <string.h>
#include <stdint.h>
#include <stddef.h>
#include <X11/Xlib.h>
#include <X11/extensions/Xinerama.h>

#define MAX_HEADS 16
#define ERROR_SUCCESS 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

typedef struct { int x, y, width, height; } head;

/* The connection stays open: Xvfb resets itself each time its last client leaves. */
static Display *display;

/* The heads of the X display named by DISPLAY; none without a display. */
static int query_heads(head *heads)
{
    int count = 0;
    if (display == NULL && (display = XOpenDisplay(NULL)) == NULL)
        return 0;
    if (XineramaIsActive(display)) {
        XineramaScreenInfo *info = XineramaQueryScreens(display, &count);
        if (count > MAX_HEADS)
            count = MAX_HEADS;
        for (int i = 0; i < count; i++) {
            heads[i].x = info[i].x_org;
            heads[i].y = info[i].y_org;
            heads[i].width = info[i].width;
            heads[i].height = info[i].height;
        }
        XFree(info);
    } else {
        int screen = DefaultScreen(display);
        heads[0].x = 0;
        heads[0].y = 0;
        heads[0].width = DisplayWidth(display, screen);
        heads[0].height = DisplayHeight(display, screen);
        count = 1;
    }
    return count;
}

/* DISPLAY_DEVICEA */
typedef struct {
    uint32_t cb;
    char DeviceName[32];
    char DeviceString[128];
    uint32_t StateFlags;
    char DeviceID[128];
    char DeviceKey[128];
} DISPLAY_DEVICEA;

/* Everything after cb */
#define CLEAR(dd) memset((dd)->DeviceName, 0, sizeof *(dd) - offsetof(DISPLAY_DEVICEA, DeviceName))

#define DISPLAY_DEVICE_ATTACHED_TO_DESKTOP 0x1
#define DISPLAY_DEVICE_ACTIVE 0x1
#define DISPLAY_DEVICE_ATTACHED 0x2
#define DISPLAY_DEVICE_PRIMARY_DEVICE 0x4

int EnumDisplayDevices(const char *device, uint32_t index, DISPLAY_DEVICEA *dd, uint32_t flags)
{
    head heads[MAX_HEADS];
    int count = query_heads(heads);
    int n;
    (void)flags;

    if (device == NULL) {
        if (index >= (uint32_t)count)
            return 0;
        n = index + 1;
        CLEAR(dd);
        snprintf(dd->DeviceName, sizeof dd->DeviceName, "\\\\.\\DISPLAY%d", n);
        snprintf(dd->DeviceString, sizeof dd->DeviceString, "USB Wall Display Adapter");
        snprintf(dd->DeviceID, sizeof dd->DeviceID, "USB\\VID_0000&PID_0001\\%04d", n);
        dd->StateFlags = DISPLAY_DEVICE_ATTACHED_TO_DESKTOP | (n == 1 ? DISPLAY_DEVICE_PRIMARY_DEVICE : 0);
        return 1;
    }

    /* One monitor on each adapter */
    if (index != 0 || sscanf(device, "\\\\.\\DISPLAY%d", &n) != 1 || n < 1 || n > count)
        return 0;
    CLEAR(dd);
    snprintf(dd->DeviceName, sizeof dd->DeviceName, "\\\\.\\DISPLAY%d\\Monitor0", n);
    snprintf(dd->DeviceString, sizeof dd->DeviceString, "Generic PnP Monitor");
    snprintf(dd->DeviceID, sizeof dd->DeviceID, "MONITOR\\UWM%04d\\{4d36e96e-e325-11ce-bfc1-08002be10318}\\%04d", n, n);
    dd->StateFlags = DISPLAY_DEVICE_ACTIVE | DISPLAY_DEVICE_ATTACHED;
    return 1;
}

typedef struct { uint32_t LowPart; int32_t HighPart; } LUID;

typedef struct {
    LUID adapterId;
    uint32_t id;
    uint32_t modeInfoIdx;
    uint32_t statusFlags;
} DISPLAYCONFIG_PATH_SOURCE_INFO;

typedef struct {
    LUID adapterId;
    uint32_t id;
    uint32_t modeInfoIdx;
    uint32_t outputTechnology;
    uint32_t rotation;
    uint32_t scaling;
    uint32_t refreshRate[2];
    uint32_t scanLineOrdering;
    int32_t targetAvailable;
    uint32_t statusFlags;
} DISPLAYCONFIG_PATH_TARGET_INFO;

typedef struct {
    DISPLAYCONFIG_PATH_SOURCE_INFO sourceInfo;
    DISPLAYCONFIG_PATH_TARGET_INFO targetInfo;
    uint32_t flags;
} DISPLAYCONFIG_PATH_INFO;

typedef struct {
    uint32_t width;
    uint32_t height;
    uint32_t pixelFormat;
    int32_t x, y;
} DISPLAYCONFIG_SOURCE_MODE;

typedef struct {
    uint32_t infoType;
    uint32_t id;
    LUID adapterId;
    union {
        uint64_t targetMode[6];
        DISPLAYCONFIG_SOURCE_MODE sourceMode;
    } modeInfo;
} DISPLAYCONFIG_MODE_INFO;

#define DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE 1
#define DISPLAYCONFIG_PIXELFORMAT_32BPP 4
#define DISPLAYCONFIG_ROTATION_IDENTITY 1
#define DISPLAYCONFIG_PATH_ACTIVE 1
#define DISPLAYCONFIG_SOURCE_IN_USE 1

int GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *numPaths, uint32_t *numModes)
{
    head heads[MAX_HEADS];
    (void)flags;
    if (numPaths == NULL || numModes == NULL)
        return ERROR_INVALID_PARAMETER;
    *numPaths = *numModes = query_heads(heads);
    return ERROR_SUCCESS;
}

int QueryDisplayConfig(uint32_t flags, uint32_t *numPaths, DISPLAYCONFIG_PATH_INFO *paths,
                       uint32_t *numModes, DISPLAYCONFIG_MODE_INFO *modes, void *topology)
{
    head heads[MAX_HEADS];
    int count = query_heads(heads);
    (void)flags;
    (void)topology;
    if (numPaths == NULL || numModes == NULL || paths == NULL || modes == NULL)
        return ERROR_INVALID_PARAMETER;
    if (*numPaths < (uint32_t)count || *numModes < (uint32_t)count)
        return ERROR_INSUFFICIENT_BUFFER;

    for (int i = 0; i < count; i++) {
        memset(&paths[i], 0, sizeof paths[i]);
        paths[i].sourceInfo.id = i;
        paths[i].sourceInfo.modeInfoIdx = i;
        paths[i].sourceInfo.statusFlags = DISPLAYCONFIG_SOURCE_IN_USE;
        paths[i].targetInfo.id = i + 1;
        paths[i].targetInfo.modeInfoIdx = 0xffffffff;
        paths[i].targetInfo.rotation = DISPLAYCONFIG_ROTATION_IDENTITY;
        paths[i].targetInfo.targetAvailable = 1;
        paths[i].flags = DISPLAYCONFIG_PATH_ACTIVE;

        memset(&modes[i], 0, sizeof modes[i]);
        modes[i].infoType = DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE;
        modes[i].id = i;
        modes[i].modeInfo.sourceMode.width = heads[i].width;
        modes[i].modeInfo.sourceMode.height = heads[i].height;
        modes[i].modeInfo.sourceMode.pixelFormat = DISPLAYCONFIG_PIXELFORMAT_32BPP;
        modes[i].modeInfo.sourceMode.x = heads[i].x;
        modes[i].modeInfo.sourceMode.y = heads[i].y;
    }
    *numPaths = *numModes = count;
    return ERROR_SUCCESS;
}
