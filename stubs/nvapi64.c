/*
 * Stand-in for the NVIDIA driver's nvapi64.dll: nvapi_QueryInterface hands out the driver
 * settings functions PotatoDriver calls, by the IDs and with the structure layouts it uses. The
 * driver's profile store is a text file (WAVELY_NVAPI_STATE, by default wavely-nvapi-state.txt in
 * the temp directory) of "profile", "app" and "setting" lines: LoadSettings reads it into the
 * session, SaveSettings writes the session back, and SaveSettingsToFile writes the same text to
 * the given UTF-16 path.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

enum { OK = 0, FAILED = -1, NOT_INITIALISED = -4, BAD_ARGUMENT = -5, BAD_VERSION = -9,
    SETTING_NOT_FOUND = -160, PROFILE_NOT_FOUND = -163, EXECUTABLE_NOT_FOUND = -166 };
enum { PROFILES = 64, APPS = 16, SETTINGS = 64, NAME = 256 };

typedef struct { char name[NAME]; char apps[APPS][NAME]; int app_count;
    uint32_t ids[SETTINGS], values[SETTINGS]; int setting_count; } Profile;
static struct { Profile profiles[PROFILES]; int count; } session;
static int initialised, session_open;

/* Copies a UTF-16 string into a narrow one; characters beyond ASCII become '?'. */
static void narrow(const uint16_t *wide, char *text, size_t size) {
    size_t i;
    for (i = 0; wide[i] && i < size - 1; i++) text[i] = wide[i] < 128 ? (char)wide[i] : '?';
    text[i] = 0;
}

static const char *state_path(void) {
    static char path[1024];
    const char *set = getenv("WAVELY_NVAPI_STATE"), *temp = getenv("TMPDIR");
    if (set) return set;
    snprintf(path, sizeof path, "%s/wavely-nvapi-state.txt", temp ? temp : "/tmp");
    return path;
}

static int write_state(const char *path) {
    FILE *file = fopen(path, "w");
    int p, i;
    if (!file) return FAILED;
    for (p = 0; p < session.count; p++) {
        Profile *profile = &session.profiles[p];
        fprintf(file, "profile %s\n", profile->name);
        for (i = 0; i < profile->app_count; i++) fprintf(file, "app %s\n", profile->apps[i]);
        for (i = 0; i < profile->setting_count; i++)
            fprintf(file, "setting %u %u\n", profile->ids[i], profile->values[i]);
    }
    return fclose(file) == 0 ? OK : FAILED;
}

/* True when s is not the open session. */
static int closed(void *s) { return s != &session || !session_open; }

static Profile *handle(void *profile) {
    intptr_t index = (intptr_t)profile - 1;
    return index >= 0 && index < session.count ? &session.profiles[index] : NULL;
}

static int Initialize(void) { initialised = 1; return OK; }
static int Unload(void) { initialised = 0; return OK; }

static int CreateSession(void **handle_out) {
    if (!initialised) return NOT_INITIALISED;
    session.count = 0; session_open = 1;
    *handle_out = &session;
    return OK;
}

static int DestroySession(void *s) {
    if (closed(s)) return BAD_ARGUMENT;
    session_open = 0;
    return OK;
}

static int LoadSettings(void *s) {
    FILE *file;
    char line[NAME + 16];
    Profile *profile = NULL;
    if (closed(s)) return BAD_ARGUMENT;
    session.count = 0;
    if (!(file = fopen(state_path(), "r"))) return OK;
    while (fgets(line, sizeof line, file)) {
        line[strcspn(line, "\n")] = 0;
        if (!strncmp(line, "profile ", 8) && session.count < PROFILES) {
            profile = memset(&session.profiles[session.count++], 0, sizeof *profile);
            snprintf(profile->name, NAME, "%s", line + 8);
        } else if (profile && !strncmp(line, "app ", 4) && profile->app_count < APPS)
            snprintf(profile->apps[profile->app_count++], NAME, "%s", line + 4);
        else if (profile && profile->setting_count < SETTINGS && sscanf(line, "setting %u %u",
                &profile->ids[profile->setting_count], &profile->values[profile->setting_count]) == 2)
            profile->setting_count++;
    }
    fclose(file);
    return OK;
}

static int SaveSettings(void *s) {
    return closed(s) ? BAD_ARGUMENT : write_state(state_path());
}

static int SaveSettingsToFile(void *s, const uint16_t *path) {
    char name[1024];
    if (closed(s)) return BAD_ARGUMENT;
    narrow(path, name, sizeof name);
    return write_state(name);
}

static int FindProfileByName(void *s, const uint16_t *wide, void **profile) {
    char name[NAME];
    int p;
    if (closed(s)) return BAD_ARGUMENT;
    narrow(wide, name, sizeof name);
    for (p = 0; p < session.count; p++)
        if (!strcmp(session.profiles[p].name, name)) { *profile = (void *)(intptr_t)(p + 1); return OK; }
    return PROFILE_NOT_FOUND;
}

static int FindApplicationByName(void *s, const uint16_t *wide, void **profile, void *app) {
    char name[NAME];
    int p, i;
    if (closed(s)) return BAD_ARGUMENT;
    if (*(uint32_t *)app != (0x3008 | 0x10000)) return BAD_VERSION;
    narrow(wide, name, sizeof name);
    for (p = 0; p < session.count; p++)
        for (i = 0; i < session.profiles[p].app_count; i++)
            if (!strcasecmp(session.profiles[p].apps[i], name)) { *profile = (void *)(intptr_t)(p + 1); return OK; }
    return EXECUTABLE_NOT_FOUND;
}

static int CreateProfile(void *s, void *data, void **profile) {
    Profile *created;
    if (closed(s) || session.count == PROFILES) return BAD_ARGUMENT;
    if (*(uint32_t *)data != (0x1014 | 0x10000)) return BAD_VERSION;
    created = memset(&session.profiles[session.count++], 0, sizeof *created);
    narrow((const uint16_t *)((char *)data + 4), created->name, NAME);
    *profile = (void *)(intptr_t)session.count;
    return OK;
}

static int CreateApplication(void *s, void *profile, void *app) {
    Profile *target = handle(profile);
    if (closed(s) || !target || target->app_count == APPS) return BAD_ARGUMENT;
    if (*(uint32_t *)app != (0x3008 | 0x10000)) return BAD_VERSION;
    narrow((const uint16_t *)((char *)app + 8), target->apps[target->app_count++], NAME);
    return OK;
}

static int SetSetting(void *s, void *profile, void *setting) {
    Profile *target = handle(profile);
    uint32_t id, value;
    int i;
    if (closed(s) || !target) return BAD_ARGUMENT;
    if (*(uint32_t *)setting != (0x3020 | 0x10000)) return BAD_VERSION;
    id = *(uint32_t *)((char *)setting + 0x1004);
    value = *(uint32_t *)((char *)setting + 0x201C);
    for (i = 0; i < target->setting_count && target->ids[i] != id; i++) {}
    if (i == SETTINGS) return BAD_ARGUMENT;
    if (i == target->setting_count) target->setting_count++;
    target->ids[i] = id; target->values[i] = value;
    return OK;
}

/* Removes the profile's own value, so the driver default applies again. */
static int RestoreSetting(void *s, void *profile, uint32_t id) {
    Profile *target = handle(profile);
    int i;
    if (closed(s) || !target) return BAD_ARGUMENT;
    for (i = 0; i < target->setting_count; i++)
        if (target->ids[i] == id) {
            target->setting_count--;
            target->ids[i] = target->ids[target->setting_count];
            target->values[i] = target->values[target->setting_count];
            return OK;
        }
    return SETTING_NOT_FOUND;
}

static int ErrorMessage(int status, char *text) {
    const char *message = status == OK ? "NVAPI_OK" : status == NOT_INITIALISED ? "NVAPI_API_NOT_INITIALIZED"
        : status == BAD_ARGUMENT ? "NVAPI_INVALID_ARGUMENT" : status == BAD_VERSION ? "NVAPI_INCOMPATIBLE_STRUCT_VERSION"
        : status == SETTING_NOT_FOUND ? "NVAPI_SETTING_NOT_FOUND" : status == PROFILE_NOT_FOUND ? "NVAPI_PROFILE_NOT_FOUND"
        : status == EXECUTABLE_NOT_FOUND ? "NVAPI_EXECUTABLE_NOT_FOUND" : "NVAPI_ERROR";
    snprintf(text, 64, "%s", message);
    return OK;
}

void *nvapi_QueryInterface(uint32_t id) {
    switch (id) {
    case 0x0150E828: return (void *)Initialize;
    case 0xD22BDD7E: return (void *)Unload;
    case 0x0694D52E: return (void *)CreateSession;
    case 0xDAD9CFF8: return (void *)DestroySession;
    case 0x375DBD6B: return (void *)LoadSettings;
    case 0xFCBC7E14: return (void *)SaveSettings;
    case 0x2BE25DF8: return (void *)SaveSettingsToFile;
    case 0x7E4A9A0B: return (void *)FindProfileByName;
    case 0xEEE566B2: return (void *)FindApplicationByName;
    case 0xCC176068: return (void *)CreateProfile;
    case 0x4347A9DE: return (void *)CreateApplication;
    case 0x577DD202: return (void *)SetSetting;
    case 0x53F0381E: return (void *)RestoreSetting;
    case 0x6C2D048C: return (void *)ErrorMessage;
    default: return NULL;
    }
}
