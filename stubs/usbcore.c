/* Stand-in USB devices for MarkStudio on Linux: the core shared by libcfgmgr32.so,
 * libkernel32.so and libwinusb.so, built into libkernel32.so. It keeps Windows' side of the USB devices in usbdevice.h's
 * table: which are plugged in (from the settings), their instance ids and interface paths, the
 * root hub they sit on, open handles and WinUSB sessions. */
#define _GNU_SOURCE
#include "usbdevice.h"
#include "standin.h"
#include <pthread.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

extern const struct usb_device tla1_device;
extern const struct usb_device mm100_device;

/* One line per device; see usbdevice.h for how to add one. */
static const struct usb_device *const usb_devices[] = {
    &tla1_device,
    &mm100_device,
};

#define DEVICE_COUNT ((int)(sizeof usb_devices / sizeof usb_devices[0]))

static pthread_mutex_t core_lock = PTHREAD_MUTEX_INITIALIZER;

int usb_device_count(void) { return DEVICE_COUNT; }

const struct usb_device *usb_device_at(int index)
{
    return index >= 0 && index < DEVICE_COUNT ? usb_devices[index] : NULL;
}

static long device_setting(int index, const char *name, long fallback)
{
    char key[96];
    snprintf(key, sizeof key, "%s.%s", usb_devices[index]->key, name);
    return standin_get_long(key, fallback);
}

int usb_device_present(int index)
{
    return usb_device_at(index) && device_setting(index, "present", 1) != 0;
}

unsigned usb_device_problem(int index) { return (unsigned)device_setting(index, "problem", 0); }

int usb_device_port(int index) { return (int)device_setting(index, "port", usb_devices[index]->port); }

static const char *device_serial(int index)
{
    char key[96];
    snprintf(key, sizeof key, "%s.serial", usb_devices[index]->key);
    return standin_get(key, usb_devices[index]->serial);
}

void usb_device_instance_id(int index, char *out, size_t size)
{
    const struct usb_device *device = usb_devices[index];
    snprintf(out, size, "USB\\VID_%04X&PID_%04X\\%s", device->vendor_id, device->product_id,
             device_serial(index));
}

void usb_device_interface_path(int index, const char *interface_class, char *out, size_t size)
{
    const struct usb_device *device = usb_devices[index];
    snprintf(out, size, "\\\\?\\USB#VID_%04X&PID_%04X#%s#%s", device->vendor_id, device->product_id,
             device_serial(index), interface_class);
}

/* The device plugged into a hub port, or -1. */
static int device_on_port(int port)
{
    for (int index = 0; index < DEVICE_COUNT; index++)
        if (usb_device_present(index) && usb_device_port(index) == port)
            return index;
    return -1;
}

/* Handles: CreateFileW's close goes to Mono's own handle table, never here, so handles are
 * slots in a ring reused after HANDLE_SLOTS opens. Their values lie far from file descriptors. */
#define HANDLE_SLOTS 1024
#define FILE_HANDLE_BASE 0x5A500000
#define SESSION_HANDLE_BASE 0x5B500000

static int file_targets[HANDLE_SLOTS];
static int next_file_slot;

intptr_t usb_open(const char *path, unsigned *error)
{
    int target = -1;
    if (usb_same_text(path, USB_HUB_PATH))
        target = USB_HANDLE_HUB;
    for (int index = 0; target == -1 && index < DEVICE_COUNT; index++) {
        if (!usb_device_present(index) || usb_device_problem(index) != 0)
            continue;
        char candidate[256];
        usb_device_interface_path(index, USB_DEVICE_CLASS, candidate, sizeof candidate);
        if (usb_same_text(path, candidate))
            target = index;
        for (const char *const *class = usb_devices[index]->interface_classes; target == -1 && *class; class++) {
            usb_device_interface_path(index, *class, candidate, sizeof candidate);
            if (usb_same_text(path, candidate))
                target = index;
        }
    }
    if (target == -1) {
        *error = ERROR_FILE_NOT_FOUND;
        return -1;
    }
    pthread_mutex_lock(&core_lock);
    int slot = next_file_slot;
    next_file_slot = (next_file_slot + 1) % HANDLE_SLOTS;
    file_targets[slot] = target;
    pthread_mutex_unlock(&core_lock);
    return FILE_HANDLE_BASE + slot;
}

int usb_handle_target(intptr_t handle)
{
    if (handle < FILE_HANDLE_BASE || handle >= FILE_HANDLE_BASE + HANDLE_SLOTS)
        return -1;
    return file_targets[handle - FILE_HANDLE_BASE];
}

struct session {
    int used, device;
    unsigned timeouts[256];
};
static struct session sessions[HANDLE_SLOTS];

intptr_t usb_session_open(intptr_t file, unsigned *error)
{
    int device = usb_handle_target(file);
    if (device < 0) {
        *error = ERROR_INVALID_HANDLE;
        return 0;
    }
    if (!usb_device_present(device)) {
        *error = ERROR_DEVICE_NOT_CONNECTED;
        return 0;
    }
    pthread_mutex_lock(&core_lock);
    for (int slot = 0; slot < HANDLE_SLOTS; slot++) {
        if (!sessions[slot].used) {
            memset(&sessions[slot], 0, sizeof sessions[slot]);
            sessions[slot].used = 1;
            sessions[slot].device = device;
            pthread_mutex_unlock(&core_lock);
            return SESSION_HANDLE_BASE + slot;
        }
    }
    pthread_mutex_unlock(&core_lock);
    *error = ERROR_GEN_FAILURE;
    return 0;
}

static struct session *session_at(intptr_t session)
{
    if (session < SESSION_HANDLE_BASE || session >= SESSION_HANDLE_BASE + HANDLE_SLOTS)
        return NULL;
    struct session *found = &sessions[session - SESSION_HANDLE_BASE];
    return found->used ? found : NULL;
}

int usb_session_device(intptr_t session)
{
    struct session *found = session_at(session);
    return found ? found->device : -1;
}

void usb_session_close(intptr_t session)
{
    struct session *found = session_at(session);
    if (found)
        found->used = 0;
}

unsigned *usb_session_timeout(intptr_t session, uint8_t pipe)
{
    struct session *found = session_at(session);
    return found ? &found->timeouts[pipe] : NULL;
}

/* The hub's IOCTLs (IOCTL_USB_GET_NODE_INFORMATION, ..._NODE_CONNECTION_INFORMATION,
 * ..._DESCRIPTOR_FROM_NODE_CONNECTION). Their structures are packed to the byte. */
#define IOCTL_NODE_INFORMATION 0x220408
#define IOCTL_CONNECTION_INFORMATION 0x220448
#define IOCTL_CONNECTION_DESCRIPTOR 0x220410

static void put32(uint8_t *at, uint32_t value)
{
    for (int i = 0; i < 4; i++)
        at[i] = (uint8_t)(value >> (8 * i));
}

int usb_hub_ioctl(unsigned code, const uint8_t *input, unsigned input_length,
                  uint8_t *output, unsigned output_length, unsigned *returned, unsigned *error)
{
    uint8_t reply[4096];
    unsigned length;
    memset(reply, 0, sizeof reply);
    if (code == IOCTL_NODE_INFORMATION) {
        /* NodeType UsbHub, then the hub descriptor: length, type 0x29, port count. */
        reply[4] = 9;
        reply[5] = 0x29;
        reply[6] = USB_HUB_PORTS;
        length = 76;
    } else if (code == IOCTL_CONNECTION_INFORMATION || code == IOCTL_CONNECTION_DESCRIPTOR) {
        if (input_length < (code == IOCTL_CONNECTION_INFORMATION ? 4u : 12u)) {
            *error = ERROR_INVALID_PARAMETER;
            return 0;
        }
        uint32_t port = input[0] | input[1] << 8 | (uint32_t)input[2] << 16 | (uint32_t)input[3] << 24;
        if (port < 1 || port > USB_HUB_PORTS) {
            *error = ERROR_INVALID_PARAMETER;
            return 0;
        }
        int device = device_on_port((int)port);
        const struct usb_device *entry = usb_device_at(device);
        if (code == IOCTL_CONNECTION_INFORMATION) {
            put32(reply, port);
            int pipes = 0;
            if (entry) {
                entry->descriptor(1, 0, 0, reply + 4, 18);
                /* A device without its driver (a problem code) stays unconfigured. */
                reply[22] = usb_device_problem(device) == 0;
                reply[25] = (uint8_t)(port + 1);
                put32(reply + 31, 1); /* DeviceConnected */
                uint8_t configuration[1024];
                int total = entry->descriptor(2, 0, 0, configuration, sizeof configuration);
                for (int offset = 0; reply[22] && offset + 2 <= total && configuration[offset] >= 2;
                     offset += configuration[offset]) {
                    if (configuration[offset + 1] == 5 && configuration[offset] >= 7 && pipes < 32) {
                        memcpy(reply + 35 + pipes * 11, configuration + offset, 7);
                        pipes++;
                    }
                }
            }
            put32(reply + 27, (uint32_t)pipes);
            length = 35 + (unsigned)pipes * 11;
        } else {
            if (!entry) {
                *error = ERROR_GEN_FAILURE;
                return 0;
            }
            memcpy(reply, input, 12);
            unsigned asked = input[10] | input[11] << 8;
            if (asked > sizeof reply - 12)
                asked = sizeof reply - 12;
            int got = entry->descriptor(input[7], input[6], (uint16_t)(input[8] | input[9] << 8), reply + 12, asked);
            if (got < 0) {
                *error = ERROR_GEN_FAILURE;
                return 0;
            }
            length = 12 + (unsigned)got;
        }
    } else {
        *error = ERROR_INVALID_FUNCTION;
        return 0;
    }
    if (output_length < length) {
        *error = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memcpy(output, reply, length);
    *returned = length;
    return 1;
}

void usb_narrow(const uint16_t *wide, char *out, size_t size)
{
    size_t count = 0;
    while (wide && wide[count] && count + 1 < size) {
        out[count] = wide[count] < 128 ? (char)wide[count] : '?';
        count++;
    }
    out[count] = 0;
}

int usb_same_text(const char *a, const char *b) { return strcasecmp(a, b) == 0; }
