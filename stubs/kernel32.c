/* Stand-in for Windows' kernel32.dll (MarkStudio on Linux): CreateFileW and DeviceIoControl on
 * the stand-in USB devices' interface paths and their hub (usbdevice.h), and
 * MultiByteToWideChar. Only the functions MarkStudio imports. Errors go out through errno,
 * which Mono reads as the last Win32 error. */
#include "usbdevice.h"
#include "standin.h"
#include <errno.h>
#include <string.h>

#define CP_ACP 0
#define CP_THREAD_ACP 3
#define CP_UTF8 65001
#define MB_ERR_INVALID_CHARS 0x8

intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *attributes,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    char narrow[512];
    unsigned error = 0;
    (void)access; (void)share; (void)attributes; (void)disposition; (void)flags; (void)template_file;
    usb_narrow(path, narrow, sizeof narrow);
    intptr_t handle = usb_open(narrow, &error);
    if (handle == -1)
        errno = (int)error;
    return handle;
}

int DeviceIoControl(intptr_t handle, uint32_t code, const void *input, int input_length,
                    void *output, int output_length, uint32_t *returned, void *overlapped)
{
    unsigned error = ERROR_INVALID_FUNCTION, count = 0;
    uint8_t request[4096];
    (void)overlapped;
    int target = usb_handle_target(handle);
    if (target == -1 || input_length < 0 || output_length < 0 || (size_t)input_length > sizeof request) {
        errno = target == -1 ? ERROR_INVALID_HANDLE : ERROR_INVALID_PARAMETER;
        return 0;
    }
    /* The caller may hand one buffer as both input and output. */
    if (input_length > 0)
        memcpy(request, input, (size_t)input_length);
    int ok = target == USB_HANDLE_HUB &&
             usb_hub_ioctl(code, request, (unsigned)input_length, output, (unsigned)output_length, &count, &error);
    if (returned)
        *returned = ok ? count : 0;
    if (!ok)
        errno = (int)error;
    return ok;
}

/* Code page 1252 differs from Latin-1 only in 0x80-0x9F. */
static const uint16_t cp1252_high[32] = {
    0x20AC, 0x0081, 0x201A, 0x0192, 0x201E, 0x2026, 0x2020, 0x2021,
    0x02C6, 0x2030, 0x0160, 0x2039, 0x0152, 0x008D, 0x017D, 0x008F,
    0x0090, 0x2018, 0x2019, 0x201C, 0x201D, 0x2022, 0x2013, 0x2014,
    0x02DC, 0x2122, 0x0161, 0x203A, 0x0153, 0x009D, 0x017E, 0x0178};

/* Decodes one character at input[*at] into out (one or two UTF-16 units); returns the units,
 * or 0 for an invalid sequence. */
static int decode(unsigned page, const uint8_t *input, int length, int *at, uint16_t out[2])
{
    uint8_t first = input[(*at)++];
    if (page == 1252 || page == 28591) {
        out[0] = page == 1252 && first >= 0x80 && first < 0xA0 ? cp1252_high[first - 0x80] : first;
        return 1;
    }
    if (page == 20127) {
        out[0] = first;
        return first < 0x80;
    }
    /* UTF-8: shortest forms only, no surrogates, nothing past U+10FFFF. */
    int extra = first < 0x80 ? 0 : first >= 0xC2 && first < 0xE0 ? 1 : first >= 0xE0 && first < 0xF0 ? 2
              : first >= 0xF0 && first < 0xF5 ? 3 : -1;
    if (extra < 0)
        return 0;
    uint32_t code = extra == 0 ? first : first & (0x3F >> extra);
    for (int i = 0; i < extra; i++) {
        if (*at >= length || (input[*at] & 0xC0) != 0x80)
            return 0;
        code = code << 6 | (input[(*at)++] & 0x3F);
    }
    if ((extra == 2 && (code < 0x800 || (code >= 0xD800 && code < 0xE000))) ||
        (extra == 3 && (code < 0x10000 || code > 0x10FFFF)))
        return 0;
    if (code < 0x10000) {
        out[0] = (uint16_t)code;
        return 1;
    }
    code -= 0x10000;
    out[0] = (uint16_t)(0xD800 | code >> 10);
    out[1] = (uint16_t)(0xDC00 | (code & 0x3FF));
    return 2;
}

int MultiByteToWideChar(uint32_t code_page, uint32_t flags, const uint8_t *input, int input_length,
                        uint16_t *output, int output_length)
{
    unsigned page = code_page == CP_ACP || code_page == CP_THREAD_ACP
        ? (unsigned)standin_get_long("kernel32.acp", 1252) : code_page;
    if (!input || input_length == 0 || input_length < -1 || output_length < 0 ||
        (output_length > 0 && !output) ||
        (page != 1252 && page != 28591 && page != 20127 && page != CP_UTF8)) {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }
    /* -1: the input ends at its NUL, which is converted too. */
    int length = input_length == -1 ? (int)strlen((const char *)input) + 1 : input_length;
    int at = 0, written = 0;
    while (at < length) {
        uint16_t units[2];
        int count = decode(page, input, length, &at, units);
        if (count == 0) {
            if (flags & MB_ERR_INVALID_CHARS) {
                errno = ERROR_NO_UNICODE_TRANSLATION;
                return 0;
            }
            units[0] = page == 20127 ? (uint16_t)(input[at - 1] & 0x7F) : 0xFFFD;
            count = 1;
        }
        if (output_length > 0) {
            if (written + count > output_length) {
                errno = ERROR_INSUFFICIENT_BUFFER;
                return 0;
            }
            memcpy(output + written, units, (size_t)count * sizeof units[0]);
        }
        written += count;
    }
    return written;
}
