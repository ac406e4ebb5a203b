/* Stand-in devices for MarkStudio on Linux: shared settings reader.
 * The stand-ins (TL-A1 and MM100 controllers over WinUSB, a DirectShow camera) take their
 * state from a key=value settings file: $STANDIN_CONFIG, else standin.conf beside the library. */
#ifndef STANDIN_H
#define STANDIN_H

/* The value of key in the settings file, or fallback when the key is absent. */
const char *standin_get(const char *key, const char *fallback);
long standin_get_long(const char *key, long fallback);

#endif
