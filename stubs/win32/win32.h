/* Stand-in for the Windows DLLs that VersionupTool P/Invokes (kernel32, user32, setupapi,
 * DIFxAPI and the maker's extract.dll), for running it under Mono on Linux.
 * The USB bus is a folder: $VT_USB_DIR (default /tmp/vt-usb); each file in it is one plugged
 * device, named by its id, holding one line "PORT VID PID"; its serial console listens on
 * 127.0.0.1:PORT. */
#ifndef VT_WIN32_H
#define VT_WIN32_H

#include <stdint.h>

typedef int BOOL;
typedef void *HANDLE;

/* {a5dcbf10-6530-11d2-901f-00c04fb951ed}: GUID_DEVINTERFACE_USB_DEVICE */
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
extern const GUID usb_device_guid;

/* The bus folder ($VT_USB_DIR, read at each call). */
const char *usb_dir(void);
#define MAX_DEVICES 64
/* Lists the ids of the plugged devices into names; returns their count. */
int usb_list(char names[MAX_DEVICES][256]);
/* Reads the file of device ID: its port, vendor and product id. 0 on success. */
int usb_read_device(const char *id, int *port, char vid[8], char pid[8]);

#endif
