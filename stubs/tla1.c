/* Stand-in TL-A1 laser controller (MarkStudio's Rendalin) for the stand-in USB libraries: its
 * descriptors, and a controller behind bulk pipes 0x02 (host requests) and 0x82 (replies) that
 * answers register reads from the settings (tla1.* keys, see README), keeps the stored-job list,
 * stores an uploaded .OUT file under the name its header carries, and runs a stored job for
 * tla1.run_ms milliseconds after Start, or until Stop. */
#define _GNU_SOURCE
#include "usbdevice.h"
#include "standin.h"
#include <dirent.h>
#include <sys/stat.h>
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define MASK 99
#define PACKET 64
#define MAX_JOBS 600
#define MAX_NAME 128
#define MAX_FILE (8 * 1024 * 1024)
#define FIRMWARE_REGISTER 767

static const char tla1_serial[] = "TLA1000417";

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint8_t replies[16384];
static unsigned reply_length;
static char jobs[MAX_JOBS][MAX_NAME + 1];
static int job_count = -1;
static char jobs_setting[1024];
static uint8_t *upload;
static unsigned upload_expected, upload_received;
static double running_until;

static const char *setting(const char *name, const char *fallback)
{
    char key[64];
    snprintf(key, sizeof key, "tla1.%s", name);
    return standin_get(key, fallback);
}

static uint32_t number(const char *name, long fallback)
{
    const char *value = setting(name, NULL);
    return value ? (uint32_t)strtol(value, NULL, 0) : (uint32_t)fallback;
}

/* A millimetre setting in the controller's signed thousandths. */
static uint32_t micrometres(const char *name, double fallback)
{
    const char *value = setting(name, NULL);
    return (uint32_t)(int32_t)lround((value ? strtod(value, NULL) : fallback) * 1000);
}

static double now(void)
{
    struct timespec time;
    clock_gettime(CLOCK_MONOTONIC, &time);
    return time.tv_sec + time.tv_nsec / 1e9;
}

static uint32_t register_value(unsigned address)
{
    char name[32];
    switch (address) {
    case 1: return number("focus_equipment", 0x70);
    case 4: return number("protection", 0x5);
    case 23: return micrometres("focal_length_mm", 50.8);
    case 32: return number("x_axis_flags", 0);
    case 38: return micrometres("travel_x_mm", 500);
    case 48: return number("y_axis_flags", 0x400);
    case 54: return micrometres("travel_y_mm", 300);
    case 64: return number("z_axis_flags", 0);
    case 80: return number("u_axis_flags", 0x2000);
    case 545: return micrometres("x_mm", 0);
    case 546: return micrometres("origin_x_mm", 0);
    case 561: return micrometres("y_mm", 0);
    case 562: return micrometres("origin_y_mm", 0);
    case 903: return number("focus_mode", 0);
    case 904: return micrometres("thickness_mm", 3);
    }
    snprintf(name, sizeof name, "reg.%u", address);
    return number(name, 0);
}

static void reply(const uint8_t *bytes, unsigned length)
{
    if (reply_length + length <= sizeof replies) {
        memcpy(replies + reply_length, bytes, length);
        reply_length += length;
    }
}

/* Values travel as five 7-bit digits, most significant first. */
static void reply_digits(uint8_t *record, unsigned at, uint32_t value)
{
    for (int digit = 0; digit < 5; digit++)
        record[at + digit] = (uint8_t)((value >> (7 * (4 - digit))) & 0x7F);
}

static void reply_register(unsigned address)
{
    uint8_t record[4 + MAX_NAME + 1] = {0xD4, 1, (uint8_t)(address >> 7), (uint8_t)(address & 0x7F)};
    if (address == FIRMWARE_REGISTER) {
        const char *firmware = setting("firmware", "V.L020.037");
        size_t length = strnlen(firmware, MAX_NAME);
        memcpy(record + 4, firmware, length);
        record[4 + length] = 0;
        reply(record, 4 + (unsigned)length + 1);
        return;
    }
    reply_digits(record, 4, register_value(address));
    reply(record, 9);
}

/* Stored jobs live in tla1.memory (a folder, one file per job, oldest first) when it is set, so
 * they outlast the process; otherwise in this process, starting from the tla1.jobs list. */
static int by_age(const struct dirent **a, const struct dirent **b)
{
    char path[2][1024];
    struct stat info[2];
    snprintf(path[0], sizeof path[0], "%s/%s", setting("memory", ""), (*a)->d_name);
    snprintf(path[1], sizeof path[1], "%s/%s", setting("memory", ""), (*b)->d_name);
    if (stat(path[0], &info[0]) == 0 && stat(path[1], &info[1]) == 0 && info[0].st_mtime != info[1].st_mtime)
        return info[0].st_mtime < info[1].st_mtime ? -1 : 1;
    return strcmp((*a)->d_name, (*b)->d_name);
}

static int not_hidden(const struct dirent *entry) { return entry->d_name[0] != '.'; }

static void load_jobs(void)
{
    const char *memory = setting("memory", "");
    if (*memory) {
        struct dirent **entries;
        int count = scandir(memory, &entries, not_hidden, by_age);
        job_count = 0;
        for (int i = 0; i < count; i++) {
            if (job_count < MAX_JOBS)
                snprintf(jobs[job_count++], sizeof jobs[0], "%.128s", entries[i]->d_name);
            free(entries[i]);
        }
        if (count >= 0)
            free(entries);
    } else if (job_count < 0 || strcmp(jobs_setting, setting("jobs", "")) != 0) {
        /* A changed tla1.jobs list replaces the memory, uploads included. */
        char list[1024];
        snprintf(jobs_setting, sizeof jobs_setting, "%s", setting("jobs", ""));
        snprintf(list, sizeof list, "%s", jobs_setting);
        job_count = 0;
        for (char *name = strtok(list, ","); name && job_count < MAX_JOBS; name = strtok(NULL, ","))
            snprintf(jobs[job_count++], sizeof jobs[0], "%s", name);
    }
}

static void store_job(const char *name, const uint8_t *file, unsigned length)
{
    const char *memory = setting("memory", "");
    if (*memory) {
        char path[1024];
        snprintf(path, sizeof path, "%s/%s", memory, name);
        FILE *out = fopen(path, "wb");
        if (out) {
            fwrite(file, 1, length, out);
            fclose(out);
        }
        return;
    }
    load_jobs();
    for (int i = 0; i < job_count; i++)
        if (strcmp(jobs[i], name) == 0)
            return;
    if (job_count < MAX_JOBS)
        snprintf(jobs[job_count++], sizeof jobs[0], "%s", name);
}

static void reply_job_name(unsigned index)
{
    uint8_t record[4 + MAX_NAME + 1] = {0xE1, 1, (uint8_t)(index >> 7), (uint8_t)(index & 0x7F)};
    load_jobs();
    /* Past the last job comes an empty name, which ends the list. */
    const char *name = (int)index < job_count ? jobs[index] : "";
    size_t length = strnlen(name, MAX_NAME);
    memcpy(record + 4, name, length);
    record[4 + length] = 0;
    reply(record, 4 + (unsigned)length + 1);
}

/* A whole .OUT file has arrived: unmasked, it must start with its header records and carry its
 * checksum (seed 239, XOR of the bytes from 32 to the last four, split into two 7-bit bytes). A
 * file that fails either is dropped. It is stored as its name with the file's OUT type joined
 * to it without a dot. */
static void finish_upload(void)
{
    uint8_t *plain = malloc(upload_expected);
    uint8_t checksum = 239;
    for (unsigned i = 0; i < upload_expected; i++)
        plain[i] = upload[i] ^ MASK;
    for (unsigned i = 32; i < upload_expected - 4; i++)
        checksum ^= plain[i];
    char name[MAX_NAME + 4] = "";
    for (unsigned i = 8; i < 29 && plain[i]; i++)
        name[i - 8] = (char)plain[i];
    if (plain[0] == 0xE2 && plain[6] == 0xE2 && plain[7] == 1 && name[0] &&
        plain[upload_expected - 2] == ((checksum >> 7) & 0x7F) && plain[upload_expected - 1] == (checksum & 0x7F)) {
        strcat(name, "OUT");
        store_job(name, upload, upload_expected);
    }
    free(plain);
    free(upload);
    upload = NULL;
}

static int tla1_write(uint8_t pipe, const uint8_t *data, unsigned length, unsigned *error)
{
    (void)pipe; (void)error;
    pthread_mutex_lock(&lock);
    for (unsigned at = 0; at < length;) {
        if (upload) {
            unsigned take = length - at < upload_expected - upload_received ? length - at : upload_expected - upload_received;
            memcpy(upload + upload_received, data + at, take);
            upload_received += take;
            at += take;
            if (upload_received == upload_expected)
                finish_upload();
            continue;
        }
        uint8_t lead = data[at];
        unsigned first = at + 3 < length ? (data[at + 2] ^ MASK) & 0x7F : 0;
        unsigned value = at + 3 < length ? first << 7 | ((data[at + 3] ^ MASK) & 0x7F) : 0;
        if (lead == (0xE2 ^ MASK) && at + 6 <= length) {
            /* A masked .OUT file: bytes 2 to 5 give its length less 20 in 7-bit digits. */
            unsigned dynamic = 0;
            for (int i = 2; i < 6; i++)
                dynamic = dynamic << 7 | ((data[at + i] ^ MASK) & 0x7F);
            if (dynamic + 20 < 24 || dynamic + 20 > MAX_FILE)
                break;
            upload_expected = dynamic + 20;
            upload_received = 0;
            upload = malloc(upload_expected);
        } else if (lead == 0xB7 && at + 4 <= length) {
            reply_register(value);
            at += 4;
        } else if (lead == 0x82 && at + 4 <= length) {
            load_jobs();
            if (data[at + 1] == 0x62)
                reply_job_name(value);
            else if (data[at + 1] == 0x60 && (int)value < job_count && now() >= running_until)
                running_until = now() + number("run_ms", 4000) / 1000.0;
            at += 4;
        } else if (lead == 0xB2 && at + 2 <= length && data[at + 1] == 0x62) {
            running_until = 0;
            at += 2;
        } else if (lead == 0xAD) {
            /* Run state: bit 0 set while a job runs. */
            uint8_t record[7] = {206, 0};
            reply_digits(record, 2, now() < running_until);
            reply(record, 7);
            at++;
        } else
            at++;
    }
    pthread_mutex_unlock(&lock);
    return (int)length;
}

/* Replies go out a packet at a time; with none waiting the read times out as WinUSB's does. */
static int tla1_read(uint8_t pipe, uint8_t *buffer, unsigned length, unsigned timeout_ms, unsigned *error)
{
    (void)pipe;
    for (unsigned waited = 0;; waited += 10) {
        pthread_mutex_lock(&lock);
        if (reply_length > 0) {
            unsigned count = length < PACKET ? length : PACKET;
            if (count > reply_length)
                count = reply_length;
            memcpy(buffer, replies, count);
            memmove(replies, replies + count, reply_length - count);
            reply_length -= count;
            pthread_mutex_unlock(&lock);
            return (int)count;
        }
        pthread_mutex_unlock(&lock);
        if (timeout_ms && waited >= timeout_ms) {
            *error = ERROR_SEM_TIMEOUT;
            return -1;
        }
        usleep(10000);
    }
}

static int copy_out(const uint8_t *descriptor, unsigned size, uint8_t *buffer, unsigned length)
{
    unsigned count = size < length ? size : length;
    memcpy(buffer, descriptor, count);
    return (int)count;
}

static int tla1_descriptor(uint8_t type, uint8_t index, uint16_t language, uint8_t *buffer, unsigned length)
{
    static const uint8_t device[18] = {18, 1, 0x00, 0x02, 0, 0, 0, PACKET, 0xC9, 0x1F, 0x1E, 0x20,
                                       0x00, 0x01, 1, 2, 3, 1};
    /* One configuration: a vendor interface with bulk OUT 0x02 and bulk IN 0x82. */
    static const uint8_t configuration[32] = {9, 2, 32, 0, 1, 1, 0, 0x80, 50,
                                              9, 4, 0, 0, 2, 0xFF, 0, 0, 0,
                                              7, 5, 0x02, 2, PACKET, 0, 0,
                                              7, 5, 0x82, 2, PACKET, 0, 0};
    if (type == 1 && index == 0)
        return copy_out(device, sizeof device, buffer, length);
    if (type == 2 && index == 0)
        return copy_out(configuration, sizeof configuration, buffer, length);
    if (type != 3 || index > 3 || (index > 0 && language != 0x0409))
        return -1;
    uint8_t text[2 + 2 * 64] = {4, 3, 0x09, 0x04};
    if (index > 0) {
        const char *value = index == 1 ? setting("manufacturer", "TopWisdom")
                          : index == 2 ? setting("product", "TL-A1") : setting("serial", tla1_serial);
        unsigned count = (unsigned)strnlen(value, 63);
        for (unsigned i = 0; i < count; i++) {
            text[2 + 2 * i] = (uint8_t)value[i];
            text[3 + 2 * i] = 0;
        }
        text[0] = (uint8_t)(2 + 2 * count);
    }
    return copy_out(text, text[0], buffer, length);
}

static const char *const tla1_classes[] = {"{4C18CCB1-8494-5E0C-DC77-14E1BADE1382}", NULL};

const struct usb_device tla1_device = {
    "tla1", 0x1FC9, 0x201E, tla1_serial, 1, tla1_classes,
    tla1_descriptor, tla1_write, tla1_read, NULL};
