/* Stand-in USB devices for MarkStudio on Linux: the device table that libcfgmgr32.so,
 * libkernel32.so and libwinusb.so share. libkernel32.so holds it with the core (usbcore.c);
 * the other two link it.
 *
 * The core plays Windows' side: one root hub, the device list with problem codes, interface
 * paths, open handles, pipe policies. Each device plays its own side in its own file: its
 * descriptors and what it does with the bytes the host writes and reads.
 *
 * Adding a device (for example stubs/mm100.c):
 *   1. Write the file with the device's state kept static in it, and define
 *        const struct usb_device mm100_device = { "mm100", 0xVVVV, 0xPPPP, "SERIAL", 2,
 *                                                 mm100_classes, descriptor, write, read, control };
 *      The core calls them from any thread without a lock: guard the device's own state.
 *   2. Add one line to usb_devices[] in usbcore.c:  &mm100_device,
 *      (and an extern line above it), and the file to USB_DEVICES in the Makefile.
 *   Settings read by the core for every device (key is the device's settings prefix):
 *     <key>.present=0   unplugs it          <key>.problem=28   Windows problem code, no interface
 *     <key>.serial=...  its serial number   <key>.port=N       its port on the root hub
 *   A WinUSB call the device needs and the core lacks goes into winusb.c; usb_session_device()
 *   turns the interface handle into the device.
 */
#ifndef USBDEVICE_H
#define USBDEVICE_H

#include <stddef.h>
#include <stdint.h>

/* Win32 error codes the stand-ins report through errno (SetLastError). */
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_SEM_TIMEOUT 121
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_UNICODE_TRANSLATION 1113
#define ERROR_DEVICE_NOT_CONNECTED 1167

struct usb_device {
    const char *key;                      /* settings prefix, e.g. "tla1" */
    uint16_t vendor_id, product_id;
    const char *serial;                   /* default serial number (the instance id's last part) */
    int port;                             /* default port on the root hub, 1 to USB_HUB_PORTS */
    const char *const *interface_classes; /* its WinUSB interface classes "{...}", NULL-ended;
                                             every working device also has the USB device class */
    /* Descriptor of this type and index in the language asked (type 1 device, 2 configuration,
     * 3 string). Writes up to length bytes; returns the bytes written, or -1 (a stall). */
    int (*descriptor)(uint8_t type, uint8_t index, uint16_t language, uint8_t *buffer, unsigned length);
    /* Bytes the host sends on OUT pipe `pipe`. Returns the bytes taken, or -1 with *error set. */
    int (*write)(uint8_t pipe, const uint8_t *data, unsigned length, unsigned *error);
    /* Bytes for the host from IN pipe `pipe`, waiting up to timeout_ms (0: no limit) for them.
     * Returns the bytes read, or -1 with *error set (ERROR_SEM_TIMEOUT when nothing came). */
    int (*read)(uint8_t pipe, uint8_t *buffer, unsigned length, unsigned timeout_ms, unsigned *error);
    /* Control transfer: setup packet, then its data stage (in or out by setup[0] bit 7).
     * Returns the data bytes moved, or -1 with *error set. NULL: every request stalls. */
    int (*control)(const uint8_t setup[8], uint8_t *data, unsigned length, unsigned *error);
};

/* The table (usbcore.c) and what the core tells of each entry. */
int usb_device_count(void);
const struct usb_device *usb_device_at(int index);
int usb_device_present(int index);
unsigned usb_device_problem(int index);
/* "USB\VID_1FC9&PID_201E\SERIAL" */
void usb_device_instance_id(int index, char *out, size_t size);
/* Its interface path for a class "{...}": "\\?\USB#VID_1FC9&PID_201E#SERIAL#{...}" */
void usb_device_interface_path(int index, const char *interface_class, char *out, size_t size);
/* Its port on the root hub. */
int usb_device_port(int index);

/* The root hub. */
#define USB_HUB_PORTS 4
#define USB_HUB_INSTANCE_ID "USB\\ROOT_HUB20\\4&2A1C0F3B&0"
#define USB_HUB_CLASS "{F18A0E88-C30C-11D0-8815-00A0C906BED8}"
#define USB_HUB_PATH "\\\\?\\USB#ROOT_HUB20#4&2A1C0F3B&0#" USB_HUB_CLASS
#define USB_DEVICE_CLASS "{A5DCBF10-6530-11D2-901F-00C04FB951ED}"

/* Handles from CreateFileW: a device interface or the hub. */
#define USB_HANDLE_HUB (-2)
intptr_t usb_open(const char *path, unsigned *error);  /* -1 with *error when there is none */
int usb_handle_target(intptr_t handle);                 /* device index, USB_HANDLE_HUB, or -1 */
/* DeviceIoControl on the hub: the IOCTLs a hub walk asks. */
int usb_hub_ioctl(unsigned code, const uint8_t *input, unsigned input_length,
                  uint8_t *output, unsigned output_length, unsigned *returned, unsigned *error);

/* WinUSB interface handles (WinUsb_Initialize) for winusb.c. */
intptr_t usb_session_open(intptr_t file, unsigned *error);
int usb_session_device(intptr_t session);             /* device index, or -1 */
void usb_session_close(intptr_t session);
/* PIPE_TRANSFER_TIMEOUT of a pipe in this session (milliseconds, 0: no limit). */
unsigned *usb_session_timeout(intptr_t session, uint8_t pipe);

/* Text helpers: Windows strings reach the stand-ins as UTF-16. */
void usb_narrow(const uint16_t *wide, char *out, size_t size);
int usb_same_text(const char *a, const char *b);                 /* ASCII, case ignored */

#endif
