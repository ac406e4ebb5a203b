/* Stand-in devices for MarkStudio on Linux: reads the stand-ins' settings file (see standin.h). */
#define _GNU_SOURCE
#include "standin.h"
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_ENTRIES 128

static char keys[MAX_ENTRIES][64], values[MAX_ENTRIES][192];
static int entry_count = -1;

static void load(void)
{
    char path[1024];
    const char *configured = getenv("STANDIN_CONFIG");
    entry_count = 0;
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
    FILE *file = fopen(path, "r");
    if (!file)
        return;
    char line[320];
    while (entry_count < MAX_ENTRIES && fgets(line, sizeof line, file)) {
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
    fclose(file);
}

const char *standin_get(const char *key, const char *fallback)
{
    if (entry_count < 0)
        load();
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
