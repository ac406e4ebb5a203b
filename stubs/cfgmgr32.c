/* Stand-in for Windows' cfgmgr32.dll (MarkStudio on Linux): the device and interface lists of
 * the stand-in USB devices in usbdevice.h's table, and each device's status and problem code.
 * Only the functions MarkStudio imports. */
#include "usbdevice.h"
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define CR_SUCCESS 0x00
#define CR_INVALID_POINTER 0x03
#define CR_INVALID_FLAG 0x04
#define CR_INVALID_DEVNODE 0x05
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A
#define CM_GETIDLIST_FILTER_ENUMERATOR 0x1
#define CM_GETIDLIST_FILTER_PRESENT 0x100
#define DN_DRIVER_LOADED 0x2
#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400

typedef struct {
    uint32_t data1;
    uint16_t data2, data3;
    uint8_t data4[8];
} GUID;

#define LIST_CHARS 8192

/* Appends text and its NUL to a multi-string list of count characters so far. */
static void append(char *list, size_t *count, const char *text)
{
    size_t length = strlen(text) + 1;
    if (*count + length + 1 < LIST_CHARS) {
        memcpy(list + *count, text, length);
        *count += length;
    }
}

static void format_class(const GUID *class, char *out, size_t size)
{
    snprintf(out, size, "{%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X}", class->data1,
             class->data2, class->data3, class->data4[0], class->data4[1], class->data4[2],
             class->data4[3], class->data4[4], class->data4[5], class->data4[6], class->data4[7]);
}

/* The present interfaces of a class, of every device or of the one named; *count counts the
 * characters with the final NUL. */
static unsigned interface_list(const GUID *class_guid, const uint16_t *device_id, char *list, size_t *count)
{
    char class[64], wanted[256] = "", id[256], path[256];
    int matched = 0;
    format_class(class_guid, class, sizeof class);
    if (device_id)
        usb_narrow(device_id, wanted, sizeof wanted);
    *count = 0;
    if (!device_id || usb_same_text(wanted, USB_HUB_INSTANCE_ID)) {
        matched = device_id != NULL;
        if (usb_same_text(class, USB_HUB_CLASS))
            append(list, count, USB_HUB_PATH);
    }
    for (int index = 0; index < usb_device_count(); index++) {
        if (!usb_device_present(index))
            continue;
        usb_device_instance_id(index, id, sizeof id);
        if (device_id && !usb_same_text(wanted, id))
            continue;
        matched = 1;
        /* A device with a problem code has no driver, so no interface is enabled. */
        if (usb_device_problem(index) != 0)
            continue;
        int has = usb_same_text(class, USB_DEVICE_CLASS);
        for (const char *const *own = usb_device_at(index)->interface_classes; *own; own++)
            has |= usb_same_text(class, *own);
        if (has) {
            usb_device_interface_path(index, class, path, sizeof path);
            append(list, count, path);
        }
    }
    list[(*count)++] = 0;
    return device_id && !matched ? CR_NO_SUCH_DEVNODE : CR_SUCCESS;
}

/* Copies a multi-string list out as UTF-16, or says the buffer is small. */
static unsigned copy_list(const char *list, size_t count, uint16_t *buffer, uint32_t length)
{
    if (!buffer)
        return CR_INVALID_POINTER;
    if (length < count)
        return CR_BUFFER_SMALL;
    for (size_t i = 0; i < count; i++)
        buffer[i] = (uint8_t)list[i];
    return CR_SUCCESS;
}

unsigned CM_Get_Device_Interface_List_SizeW(uint32_t *length, const GUID *class, const uint16_t *device_id, uint32_t flags)
{
    char list[LIST_CHARS];
    size_t count;
    (void)flags;
    if (!length || !class)
        return CR_INVALID_POINTER;
    unsigned result = interface_list(class, device_id, list, &count);
    *length = result == CR_SUCCESS ? (uint32_t)count : 0;
    return result;
}

unsigned CM_Get_Device_Interface_ListW(const GUID *class, const uint16_t *device_id, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    char list[LIST_CHARS];
    size_t count;
    (void)flags;
    if (!class)
        return CR_INVALID_POINTER;
    unsigned result = interface_list(class, device_id, list, &count);
    return result == CR_SUCCESS ? copy_list(list, count, buffer, length) : result;
}

/* The instance ids of the present devices, all of them or those of one enumerator ("USB"). */
static unsigned id_list(const uint16_t *filter, uint32_t flags, char *list, size_t *count)
{
    char enumerator[64] = "", id[256];
    if (flags & ~(uint32_t)(CM_GETIDLIST_FILTER_ENUMERATOR | CM_GETIDLIST_FILTER_PRESENT))
        return CR_INVALID_FLAG;
    if (flags & CM_GETIDLIST_FILTER_ENUMERATOR) {
        if (!filter)
            return CR_INVALID_POINTER;
        usb_narrow(filter, enumerator, sizeof enumerator - 1);
        strcat(enumerator, "\\");
    }
    *count = 0;
    if (strncasecmp(USB_HUB_INSTANCE_ID, enumerator, strlen(enumerator)) == 0)
        append(list, count, USB_HUB_INSTANCE_ID);
    for (int index = 0; index < usb_device_count(); index++) {
        usb_device_instance_id(index, id, sizeof id);
        if (usb_device_present(index) && strncasecmp(id, enumerator, strlen(enumerator)) == 0)
            append(list, count, id);
    }
    list[(*count)++] = 0;
    return CR_SUCCESS;
}

unsigned CM_Get_Device_ID_List_SizeW(uint32_t *length, const uint16_t *filter, uint32_t flags)
{
    char list[LIST_CHARS];
    size_t count;
    if (!length)
        return CR_INVALID_POINTER;
    unsigned result = id_list(filter, flags, list, &count);
    *length = result == CR_SUCCESS ? (uint32_t)count : 0;
    return result;
}

unsigned CM_Get_Device_ID_ListW(const uint16_t *filter, uint16_t *buffer, uint32_t length, uint32_t flags)
{
    char list[LIST_CHARS];
    size_t count;
    unsigned result = id_list(filter, flags, list, &count);
    return result == CR_SUCCESS ? copy_list(list, count, buffer, length) : result;
}

/* Device nodes are numbered: the hub is 1, table entry i is i + 2. */
unsigned CM_Locate_DevNodeW(uint32_t *node, const uint16_t *device_id, uint32_t flags)
{
    char wanted[256], id[256];
    (void)flags;
    if (!node)
        return CR_INVALID_POINTER;
    *node = 0;
    usb_narrow(device_id, wanted, sizeof wanted);
    if (usb_same_text(wanted, USB_HUB_INSTANCE_ID)) {
        *node = 1;
        return CR_SUCCESS;
    }
    for (int index = 0; index < usb_device_count(); index++) {
        usb_device_instance_id(index, id, sizeof id);
        if (usb_device_present(index) && usb_same_text(wanted, id)) {
            *node = (uint32_t)index + 2;
            return CR_SUCCESS;
        }
    }
    return CR_NO_SUCH_DEVNODE;
}

unsigned CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t node, uint32_t flags)
{
    (void)flags;
    if (!status || !problem)
        return CR_INVALID_POINTER;
    if (node < 1 || node > (uint32_t)usb_device_count() + 1)
        return CR_INVALID_DEVNODE;
    if (node > 1 && !usb_device_present((int)node - 2))
        return CR_NO_SUCH_DEVNODE;
    *problem = node == 1 ? 0 : usb_device_problem((int)node - 2);
    *status = *problem ? DN_HAS_PROBLEM : DN_DRIVER_LOADED | DN_STARTED;
    return CR_SUCCESS;
}
