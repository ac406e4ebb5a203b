/* Stand-in for Windows' winusb.dll (MarkStudio on Linux): WinUSB sessions on the stand-in USB
 * devices of usbdevice.h, whose own files answer descriptors and pipe traffic. Only the
 * functions MarkStudio imports, plus the control transfer that the device table carries.
 * Errors go out through errno, which Mono reads as the last Win32 error. */
#include "usbdevice.h"
#include <errno.h>
#include <string.h>

#define PIPE_TRANSFER_TIMEOUT 0x03

typedef struct {
    int type; /* USBD_PIPE_TYPE: control, isochronous, bulk, interrupt */
    uint8_t id;
    uint16_t maximum_packet_size;
    uint8_t interval;
} WINUSB_PIPE_INFORMATION;

typedef struct {
    uint8_t request_type, request;
    uint16_t value, index, length;
} WINUSB_SETUP_PACKET;

static int fail(unsigned error)
{
    errno = (int)error;
    return 0;
}

/* The device behind a session, or -1 with errno set when the session or device is gone. */
static int session_device(intptr_t session)
{
    int device = usb_session_device(session);
    if (device < 0)
        return fail(ERROR_INVALID_HANDLE) - 1;
    if (!usb_device_present(device))
        return fail(ERROR_DEVICE_NOT_CONNECTED) - 1;
    return device;
}

/* Finds alternate setting `alternate` of the first interface in the configuration; returns
 * its offset, or -1. */
static int find_interface(const uint8_t *configuration, int total, uint8_t alternate)
{
    for (int offset = 0; offset + 9 <= total && configuration[offset] >= 2; offset += configuration[offset])
        if (configuration[offset + 1] == 4 && configuration[offset + 3] == alternate)
            return offset;
    return -1;
}

/* The endpoint descriptor of the interface at `at`: the index-th one, or the one whose address
 * is `address` when index is negative. Returns its offset, or -1. */
static int find_endpoint(const uint8_t *configuration, int total, int at, int index, uint8_t address)
{
    int seen = 0;
    for (int offset = at + configuration[at]; offset + 7 <= total && configuration[offset] >= 2;
         offset += configuration[offset]) {
        if (configuration[offset + 1] == 4)
            break;
        if (configuration[offset + 1] == 5 && (index < 0 ? configuration[offset + 2] == address : seen++ == index))
            return offset;
    }
    return -1;
}

/* Whether the device's interface has an endpoint at this address. */
static int has_pipe(int device, uint8_t pipe)
{
    uint8_t configuration[1024];
    int total = usb_device_at(device)->descriptor(2, 0, 0, configuration, sizeof configuration);
    int at = find_interface(configuration, total, 0);
    return at >= 0 && find_endpoint(configuration, total, at, -1, pipe) >= 0;
}

int WinUsb_Initialize(intptr_t file, intptr_t *session)
{
    unsigned error = 0;
    *session = usb_session_open(file, &error);
    return *session ? 1 : fail(error);
}

int WinUsb_Free(intptr_t session)
{
    if (usb_session_device(session) < 0)
        return fail(ERROR_INVALID_HANDLE);
    usb_session_close(session);
    return 1;
}

int WinUsb_GetDescriptor(intptr_t session, uint8_t type, uint8_t index, uint16_t language,
                         uint8_t *buffer, uint32_t length, uint32_t *transferred)
{
    int device = session_device(session);
    if (device < 0)
        return 0;
    int got = usb_device_at(device)->descriptor(type, index, language, buffer, length);
    if (got < 0)
        return fail(ERROR_GEN_FAILURE);
    *transferred = (uint32_t)got;
    return 1;
}

int WinUsb_QueryInterfaceSettings(intptr_t session, uint8_t alternate, uint8_t *descriptor)
{
    uint8_t configuration[1024];
    int device = session_device(session);
    if (device < 0)
        return 0;
    int total = usb_device_at(device)->descriptor(2, 0, 0, configuration, sizeof configuration);
    int at = find_interface(configuration, total, alternate);
    if (at < 0)
        return fail(ERROR_NO_MORE_ITEMS);
    memcpy(descriptor, configuration + at, 9);
    return 1;
}

int WinUsb_QueryPipe(intptr_t session, uint8_t alternate, uint8_t index, WINUSB_PIPE_INFORMATION *pipe)
{
    uint8_t configuration[1024];
    int device = session_device(session);
    if (device < 0)
        return 0;
    int total = usb_device_at(device)->descriptor(2, 0, 0, configuration, sizeof configuration);
    int at = find_interface(configuration, total, alternate);
    int endpoint = at < 0 ? -1 : find_endpoint(configuration, total, at, index, 0);
    if (endpoint < 0)
        return fail(ERROR_NO_MORE_ITEMS);
    pipe->type = configuration[endpoint + 3] & 3;
    pipe->id = configuration[endpoint + 2];
    pipe->maximum_packet_size = (uint16_t)((configuration[endpoint + 4] | configuration[endpoint + 5] << 8) & 0x7FF);
    pipe->interval = configuration[endpoint + 6];
    return 1;
}

int WinUsb_GetPipePolicy(intptr_t session, uint8_t pipe, uint32_t policy, uint32_t *length, void *value)
{
    int device = session_device(session);
    if (device < 0)
        return 0;
    if (policy != PIPE_TRANSFER_TIMEOUT || !has_pipe(device, pipe) || !length || !value)
        return fail(ERROR_INVALID_PARAMETER);
    if (*length < sizeof(uint32_t))
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(value, usb_session_timeout(session, pipe), sizeof(uint32_t));
    *length = sizeof(uint32_t);
    return 1;
}

int WinUsb_SetPipePolicy(intptr_t session, uint8_t pipe, uint32_t policy, uint32_t length, const void *value)
{
    int device = session_device(session);
    if (device < 0)
        return 0;
    if (policy != PIPE_TRANSFER_TIMEOUT || !has_pipe(device, pipe) || length != sizeof(uint32_t) || !value)
        return fail(ERROR_INVALID_PARAMETER);
    memcpy(usb_session_timeout(session, pipe), value, sizeof(uint32_t));
    return 1;
}

int WinUsb_WritePipe(intptr_t session, uint8_t pipe, const uint8_t *buffer, uint32_t length,
                     uint32_t *transferred, void *overlapped)
{
    unsigned error = 0;
    (void)overlapped;
    int device = session_device(session);
    if (device < 0)
        return 0;
    if ((pipe & 0x80) || !has_pipe(device, pipe))
        return fail(ERROR_INVALID_PARAMETER);
    int sent = usb_device_at(device)->write(pipe, buffer, length, &error);
    if (sent < 0)
        return fail(error);
    if (transferred)
        *transferred = (uint32_t)sent;
    return 1;
}

int WinUsb_ReadPipe(intptr_t session, uint8_t pipe, uint8_t *buffer, uint32_t length,
                    uint32_t *transferred, void *overlapped)
{
    unsigned error = 0;
    (void)overlapped;
    int device = session_device(session);
    if (device < 0)
        return 0;
    if (!(pipe & 0x80) || !has_pipe(device, pipe))
        return fail(ERROR_INVALID_PARAMETER);
    if (transferred)
        *transferred = 0;
    int got = usb_device_at(device)->read(pipe, buffer, length, *usb_session_timeout(session, pipe), &error);
    if (got < 0)
        return fail(error);
    if (transferred)
        *transferred = (uint32_t)got;
    return 1;
}

int WinUsb_ControlTransfer(intptr_t session, WINUSB_SETUP_PACKET setup, uint8_t *buffer, uint32_t length,
                           uint32_t *transferred, void *overlapped)
{
    unsigned error = ERROR_GEN_FAILURE;
    uint8_t packet[8] = {setup.request_type, setup.request, (uint8_t)setup.value, (uint8_t)(setup.value >> 8),
                         (uint8_t)setup.index, (uint8_t)(setup.index >> 8), (uint8_t)setup.length,
                         (uint8_t)(setup.length >> 8)};
    (void)overlapped;
    int device = session_device(session);
    if (device < 0)
        return 0;
    if (length > setup.length)
        length = setup.length;
    const struct usb_device *entry = usb_device_at(device);
    int moved = entry->control ? entry->control(packet, buffer, length, &error) : -1;
    if (moved < 0)
        return fail(error);
    if (transferred)
        *transferred = (uint32_t)moved;
    return 1;
}
