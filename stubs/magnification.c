/*
 * Stand-in for Magnification.dll's full-screen colour effect. It keeps the matrix last set
 * (identity at first) in place of the screen, and writes it as five rows of five numbers to the
 * file named by WAVELY_MAGNIFICATION_FILE when that is set. Calls before MagInitialize fail with
 * error 1 (errno, which Marshal.GetLastWin32Error reads).
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static int initialised;
static float effect[25] = { 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 1 };

static int fail(void) { errno = 1; return 0; }

int MagInitialize(void) { initialised = 1; return 1; }

int MagUninitialize(void) {
    if (!initialised) return fail();
    initialised = 0;
    return 1;
}

int MagGetFullscreenColorEffect(float *matrix) {
    if (!initialised) return fail();
    memcpy(matrix, effect, sizeof effect);
    return 1;
}

int MagSetFullscreenColorEffect(const float *matrix) {
    const char *name = getenv("WAVELY_MAGNIFICATION_FILE");
    FILE *file;
    int i;
    if (!initialised) return fail();
    memcpy(effect, matrix, sizeof effect);
    if (name && (file = fopen(name, "w"))) {
        for (i = 0; i < 25; i++) fprintf(file, "%g%c", effect[i], i % 5 == 4 ? '\n' : ' ');
        fclose(file);
    }
    return 1;
}
