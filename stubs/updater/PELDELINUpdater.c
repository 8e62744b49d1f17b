/* Stand-in for libPELDELINUpdater.dylib, the packaged Mac app's native updater (a Sparkle wrapper), with the
   five functions AutomaticUpdates calls. There is no update engine here: start reports the updater available,
   the automatic setting is kept in a small file and read back, check says it has nothing to check with, and
   no update is ever pending. build.sh builds it and places it beside the program. */
#include <stdio.h>
#include <stdlib.h>

typedef int (*prepare_callback)(void);

static void setting_path(char *path, size_t size)
{
    const char *home = getenv("HOME");
    snprintf(path, size, "%s/.peldelin-updater-automatic", home ? home : ".");
}

int peldelin_update_start(prepare_callback callback)
{
    (void)callback; /* only an update engine installing at quit would ask the app to prepare */
    return 1;
}

void peldelin_update_check(void)
{
    fprintf(stderr, "PELDELINUpdater stand-in: update check requested; no update engine here, nothing downloaded.\n");
}

int peldelin_update_automatic(void)
{
    char path[4096];
    int value = 0;
    setting_path(path, sizeof path);
    FILE *file = fopen(path, "r");
    if (file) {
        if (fscanf(file, "%d", &value) != 1) value = 0;
        fclose(file);
    }
    return value != 0;
}

void peldelin_update_set_automatic(int enabled)
{
    char path[4096];
    setting_path(path, sizeof path);
    FILE *file = fopen(path, "w");
    if (file) {
        fprintf(file, "%d\n", enabled != 0);
        fclose(file);
    }
}

int peldelin_update_pending(void)
{
    return 0;
}
