/* Stand-in devices for MarkStudio on Linux: reads the stand-ins' settings file (see standin.h). */
#define _GNU_SOURCE
#include "standin.h"
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <sys/stat.h>

#define MAX_ENTRIES 128

static char keys[MAX_ENTRIES][64], values[MAX_ENTRIES][192];
static int entry_count = -1;
static char loaded_path[1024];
static struct timespec loaded_time;
static off_t loaded_size = -1;
static pthread_mutex_t load_lock = PTHREAD_MUTEX_INITIALIZER;

/* Reads the file again whenever it, or the path $STANDIN_CONFIG names, has changed since the
 * last read, so a running program sees a controller unplugged or a value changed. */
static void load(void)
{
    char path[1024];
    struct stat file;
    const char *configured = getenv("STANDIN_CONFIG");
    if (configured && *configured)
        snprintf(path, sizeof path, "%s", configured);
    else {
        Dl_info info;
        if (!dladdr((void *)load, &info) || !info.dli_fname)
            return;
        snprintf(path, sizeof path, "%s", info.dli_fname);
        char *slash = strrchr(path, '/');
        snprintf(slash ? slash + 1 : path, sizeof path - (slash ? (size_t)(slash + 1 - path) : 0), "standin.conf");
    }
    int found = stat(path, &file) == 0;
    if (entry_count >= 0 && strcmp(path, loaded_path) == 0 &&
        (found ? file.st_size == loaded_size && file.st_mtim.tv_sec == loaded_time.tv_sec &&
                 file.st_mtim.tv_nsec == loaded_time.tv_nsec : loaded_size == -1))
        return;
    snprintf(loaded_path, sizeof loaded_path, "%s", path);
    loaded_size = found ? file.st_size : -1;
    if (found)
        loaded_time = file.st_mtim;
    entry_count = 0;
    FILE *stream = fopen(path, "r");
    if (!stream)
        return;
    char line[320];
    while (entry_count < MAX_ENTRIES && fgets(line, sizeof line, stream)) {
        char *equals = strchr(line, '=');
        if (line[0] == '#' || !equals)
            continue;
        *equals = 0;
        char *value = equals + 1;
        value[strcspn(value, "\r\n")] = 0;
        snprintf(keys[entry_count], sizeof keys[0], "%.63s", line);
        snprintf(values[entry_count], sizeof values[0], "%.191s", value);
        entry_count++;
    }
    fclose(stream);
}

const char *standin_get(const char *key, const char *fallback)
{
    pthread_mutex_lock(&load_lock);
    load();
    pthread_mutex_unlock(&load_lock);
    for (int i = 0; i < entry_count; i++)
        if (strcmp(keys[i], key) == 0)
            return values[i];
    return fallback;
}

long standin_get_long(const char *key, long fallback)
{
    const char *value = standin_get(key, NULL);
    return value ? strtol(value, NULL, 0) : fallback;
}
