/* Stand-in for setupapi.dll (the device list) and DIFxAPI.dll (the driver package install),
 * over the USB bus folder described in win32.h. */
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "win32.h"

const GUID usb_device_guid = { 0xa5dcbf10, 0x6530, 0x11d2, { 0x90, 0x1f, 0x00, 0xc0, 0x4f, 0xb9, 0x51, 0xed } };

const char *usb_dir(void)
{
    const char *dir = getenv("VT_USB_DIR");
    return (dir && *dir) ? dir : "/tmp/vt-usb";
}

int usb_read_device(const char *id, int *port, char vid[8], char pid[8])
{
    char path[4096];
    snprintf(path, sizeof path, "%s/%s", usb_dir(), id);
    FILE *f = fopen(path, "r");
    if (!f)
        return -1;
    int n = fscanf(f, "%d %7s %7s", port, vid, pid);
    fclose(f);
    return n == 3 ? 0 : -1;
}

int usb_list(char names[MAX_DEVICES][256])
{
    int n = 0;
    DIR *d = opendir(usb_dir());
    struct dirent *e;
    while (d && (e = readdir(d)) != NULL && n < MAX_DEVICES)
        if (e->d_name[0] != '.')
            snprintf(names[n++], 256, "%s", e->d_name);
    if (d)
        closedir(d);
    return n;
}

/* ---- setupapi.dll ---- */

typedef struct {
    int count;
    char id[MAX_DEVICES][256];
} DeviceSet;

typedef struct {
    int cbSize;
    GUID InterfaceClassGuid;
    int Flags;
    intptr_t Reserved; /* index of the entry in the set */
} DeviceInterfaceData;

/* Snapshot of the bus folder; SetupDiDestroyDeviceInfoList frees it. */
HANDLE SetupDiGetClassDevs(const GUID *guid, void *enumerator, void *hwnd, int flags)
{
    DeviceSet *set = calloc(1, sizeof *set);
    set->count = usb_list(set->id);
    return set;
}

BOOL SetupDiDestroyDeviceInfoList(HANDLE handle)
{
    free(handle);
    return 1;
}

BOOL SetupDiEnumDeviceInterfaces(HANDLE handle, void *devinfo, const GUID *guid, int index,
                                 DeviceInterfaceData *data)
{
    DeviceSet *set = handle;
    if (index < 0 || index >= set->count)
        return 0;
    data->InterfaceClassGuid = usb_device_guid;
    data->Reserved = index;
    return 1;
}

/* Writes the device path "\\?\usb#vid_VID&pid_PID#ID#{guid}" at offset 4 of the detail buffer. */
BOOL SetupDiGetDeviceInterfaceDetail(HANDLE handle, DeviceInterfaceData *data, char *detail,
                                     int size, int *required, void *devinfo)
{
    DeviceSet *set = handle;
    const char *id = set->id[data->Reserved];
    char vid[8] = "", pid[8] = "", path[512];
    int port = 0;
    usb_read_device(id, &port, vid, pid);
    snprintf(path, sizeof path, "\\\\?\\usb#vid_%s&pid_%s#%s#{a5dcbf10-6530-11d2-901f-00c04fb951ed}",
             vid, pid, id);
    int need = 4 + (int)strlen(path) + 1;
    if (required)
        *required = need;
    if (!detail || size < need) {
        errno = 122; /* ERROR_INSUFFICIENT_BUFFER */
        return 0;
    }
    strcpy(detail + 4, path);
    return 1;
}

/* ---- DIFxAPI.dll ---- */

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NO_SUCH_DEVINST 0xE000020B

int DriverPackagePreinstall(const char *inf, int flags)
{
    return access(inf, R_OK) == 0 ? 0 : ERROR_FILE_NOT_FOUND;
}

/* 0 when a PMW-EX1 (054c/02e2) is plugged, else "no such device". */
int DriverPackageInstall(const char *inf, int flags, void *installer, BOOL *need_reboot)
{
    if (need_reboot)
        *need_reboot = 0;
    if (access(inf, R_OK) != 0)
        return ERROR_FILE_NOT_FOUND;
    int found = 0;
    DeviceSet *set = SetupDiGetClassDevs(&usb_device_guid, NULL, NULL, 0);
    for (int i = 0; i < set->count && !found; i++) {
        char vid[8], pid[8];
        int port;
        found = usb_read_device(set->id[i], &port, vid, pid) == 0 &&
                strcasecmp(vid, "054c") == 0 && strcasecmp(pid, "02e2") == 0;
    }
    free(set);
    return found ? 0 : (int)ERROR_NO_SUCH_DEVINST;
}
