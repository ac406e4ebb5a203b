/* Stand-in MM100 fibre marking controller for MarkStudio on Linux, a device of usbdevice.h's
 * table: a WinUSB interface with a request pipe (0x01 out, replies on 0x81) and a job pipe (0x02 out). Every request, reply and job record
 * is 12 bytes: a big-endian opcode and five big-endian 16-bit parameters. Job blocks wait in the
 * controller's queue and run one after another while the engine is started, each taking the
 * durations and delays of its move records. Its state at power-up comes from the settings
 * (standin.conf): mm100.firmware, mm100.authorized, mm100.healthy (the health signal),
 * mm100.door_open (input 0 low), mm100.start_pressed (input 1 low), mm100.engine_running; the core
 * reads mm100.present, mm100.serial and mm100.port. */
#include "standin.h"
#include "usbdevice.h"
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define VENDOR_ID 0x1209
#define PRODUCT_ID 0x0001
#define RECORD 12
#define CACHE_BYTES 65536L
#define MAX_BLOCKS 256

enum { READ_FIRMWARE = 0x0101, READ_AUTHORIZATION = 0x0102, READ_STATUS = 0x0103,
       READ_OUTPUTS = 0x0104, CONTROL_BASE = 0x0110 };
enum { CLEAR_QUEUE, RESET_ENGINE, START_ENGINE, RED_OUTPUT_LOW };

struct block { uint8_t *records; long bytes; double seconds; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int powered;
static int engine_started, output0, authorized, healthy, input0_high, input1_high;
static unsigned mark_count, last_command;
static char firmware[11];
static struct block queue[MAX_BLOCKS];
static int queued;
/* When the block at the head of the queue began to run. */
static double head_start;
static uint8_t reply[RECORD];
static int reply_ready;

static double now(void)
{
    struct timespec time;
    clock_gettime(CLOCK_MONOTONIC, &time);
    return time.tv_sec + time.tv_nsec / 1e9;
}

static unsigned word(const uint8_t *bytes) { return bytes[0] << 8 | bytes[1]; }

static void put_word(uint8_t *bytes, unsigned value)
{
    bytes[0] = value >> 8 & 0xff;
    bytes[1] = value & 0xff;
}

static void power_up(void)
{
    if (powered)
        return;
    powered = 1;
    snprintf(firmware, sizeof firmware, "%s", standin_get("mm100.firmware", "2.3.1"));
    authorized = standin_get_long("mm100.authorized", 1) != 0;
    healthy = standin_get_long("mm100.healthy", 1) != 0;
    input0_high = standin_get_long("mm100.door_open", 0) == 0;
    input1_high = standin_get_long("mm100.start_pressed", 0) == 0;
    engine_started = standin_get_long("mm100.engine_running", 0) != 0;
}

/* The last record sets the last command; 0x2f82 with bit 8 of its second parameter turns the red
 * pilot (output 0) on; a block ending in 0x0205 completes one mark. */
static void finish_block(const struct block *block)
{
    for (long offset = 0; offset < block->bytes; offset += RECORD) {
        const uint8_t *record = block->records + offset;
        if (word(record) == 0x2f82)
            output0 = (word(record + 4) & 0x100) != 0;
        last_command = word(record) & 0xff;
    }
    if (word(block->records + block->bytes - RECORD) == 0x0205)
        mark_count = (mark_count + 1) & 0xffff;
}

static void drop_head(void)
{
    free(queue[0].records);
    memmove(queue, queue + 1, (size_t)(queued - 1) * sizeof queue[0]);
    queued--;
}

/* Runs the queue up to the present moment. */
static void advance(void)
{
    double time = now();
    while (engine_started && queued > 0 && time >= head_start + queue[0].seconds) {
        head_start += queue[0].seconds;
        finish_block(&queue[0]);
        drop_head();
    }
}

static long free_cache(void)
{
    long used = 0;
    for (int index = 0; index < queued; index++)
        used += queue[index].bytes;
    return CACHE_BYTES - used;
}

static void enqueue(const uint8_t *data, unsigned length)
{
    struct block block = { malloc(length), (long)length, 0 };
    memcpy(block.records, data, length);
    /* Moves (0x0241 jump, 0x0242, 0x0243 mark) take their first parameter plus their last in µs. */
    for (unsigned long offset = 0; offset < length; offset += RECORD) {
        unsigned opcode = word(data + offset);
        if (opcode == 0x0241 || opcode == 0x0242 || opcode == 0x0243)
            block.seconds += (word(data + offset + 2) + word(data + offset + 10)) / 1e6;
    }
    if (queued == 0)
        head_start = now();
    queue[queued++] = block;
}

static void answer(unsigned opcode)
{
    memset(reply, 0, sizeof reply);
    put_word(reply, opcode);
    reply_ready = 1;
    switch (opcode) {
    case READ_FIRMWARE:
        memcpy(reply + 2, firmware, strlen(firmware));
        break;
    case READ_AUTHORIZATION:
        put_word(reply + 2, authorized);
        break;
    case READ_STATUS: {
        long cache = free_cache();
        put_word(reply + 2, (queued == 0) | engine_started << 1 | healthy << 2 |
                 input0_high << 8 | input1_high << 9);
        put_word(reply + 4, (unsigned)(cache >> 16));
        put_word(reply + 6, (unsigned)(cache & 0xffff));
        put_word(reply + 8, mark_count);
        put_word(reply + 10, last_command);
        break;
    }
    case READ_OUTPUTS:
        put_word(reply + 2, output0);
        break;
    case CONTROL_BASE + CLEAR_QUEUE:
        while (queued > 0)
            drop_head();
        break;
    case CONTROL_BASE + RESET_ENGINE:
        /* The block that was running starts over on the next start. */
        engine_started = 0;
        output0 = 0;
        break;
    case CONTROL_BASE + START_ENGINE:
        if (!engine_started)
            head_start = now();
        engine_started = 1;
        break;
    case CONTROL_BASE + RED_OUTPUT_LOW:
        output0 = 0;
        break;
    default:
        put_word(reply + 2, 0xffff);
        break;
    }
}

static int descriptor(uint8_t type, uint8_t index, uint16_t language, uint8_t *buffer, unsigned length)
{
    static const uint8_t device[18] = { 18, 1, 0x00, 0x02, 0, 0, 0, 64, VENDOR_ID & 0xff, VENDOR_ID >> 8,
                                        PRODUCT_ID & 0xff, PRODUCT_ID >> 8, 0x00, 0x01, 0, 0, 0, 1 };
    static const uint8_t configuration[39] = {
        9, 2, 39, 0, 1, 1, 0, 0x80, 250,
        9, 4, 0, 0, 3, 0xff, 0, 0, 0,
        7, 5, 0x01, 2, 0x00, 0x02, 0,
        7, 5, 0x81, 2, 0x00, 0x02, 0,
        7, 5, 0x02, 2, 0x00, 0x02, 0 };
    const uint8_t *source = type == 1 && index == 0 ? device : type == 2 && index == 0 ? configuration : NULL;
    unsigned size = type == 1 ? sizeof device : sizeof configuration;
    (void)language;
    if (!source)
        return -1;
    if (size > length)
        size = length;
    memcpy(buffer, source, size);
    return (int)size;
}

/* A transfer out of the host: a request on 0x01, a job block on 0x02. */
static int write_pipe(uint8_t pipe, const uint8_t *data, unsigned length, unsigned *error)
{
    int taken = (int)length;
    pthread_mutex_lock(&lock);
    power_up();
    advance();
    if (pipe == 0x01 && length == RECORD)
        answer(word(data));
    else if (pipe == 0x02 && length > 0 && length % RECORD == 0 && queued < MAX_BLOCKS &&
             (long)length <= free_cache())
        enqueue(data, length);
    else {
        *error = ERROR_GEN_FAILURE;
        taken = -1;
    }
    pthread_mutex_unlock(&lock);
    return taken;
}

/* A transfer into the host: the reply to the last request, once. */
static int read_pipe(uint8_t pipe, uint8_t *buffer, unsigned length, unsigned timeout_ms, unsigned *error)
{
    int read = RECORD;
    (void)timeout_ms;
    pthread_mutex_lock(&lock);
    if (pipe != 0x81 || !reply_ready || length < RECORD) {
        *error = ERROR_SEM_TIMEOUT;
        read = -1;
    } else {
        memcpy(buffer, reply, RECORD);
        reply_ready = 0;
    }
    pthread_mutex_unlock(&lock);
    return read;
}

static const char *const interface_classes[] = { NULL };

const struct usb_device mm100_device = { "mm100", VENDOR_ID, PRODUCT_ID, "MM1000001", 2,
                                         interface_classes, descriptor, write_pipe, read_pipe, NULL };
