/*
 * Stand-in for Windows TAPI (tapi32.dll), built where the build is not on Windows.
 * It serves the five entry points Alvonix.Telephony calls. Its lines come from TAPI_STUB_LINES
 * (names separated by ';'); its calls come from the file or FIFO named by TAPI_STUB_EVENTS, one
 * command a line, delivered through the registered line callback:
 *   newcall <call>          -> LINE_APPNEWCALL (23), call handle in param2
 *   state <call> <state>    -> LINE_CALLSTATE (2), call handle as id, state in param1
 * until lineShutdown ends the session. A state is a LINECALLSTATE value in hex or its name
 * (OFFERING, CONNECTED, IDLE, ...).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

#define LINEERR_BADDEVICEID 0x80000002u
#define LINEERR_INCOMPATIBLEAPIVERSION 0x8000000Cu
#define LINEERR_INVALAPPHANDLE 0x80000014u
#define LINEERR_INVALPARAM 0x80000032u
#define LINEERR_INVALPOINTER 0x80000035u
#define LINEERR_STRUCTURETOOSMALL 0x8000004Du
#define LINE_CALLSTATE 2u
#define LINE_APPNEWCALL 23u
#define LINEMEDIAMODE_INTERACTIVEVOICE 0x4u
#define STRINGFORMAT_UNICODE 0x3u
#define LINEINITIALIZEEXOPTION_USEHIDDENWINDOW 0x1u
#define LINECALLPRIVILEGE_OWNER 0x4u
#define HIGHEST_VERSION 0x00020002u
#define MAX_LINES 32

typedef void (*LineCallback)(uint32_t id, uint32_t message, intptr_t instance,
                             intptr_t param1, intptr_t param2, intptr_t param3);

/* The fixed part of LINEDEVCAPS, laid out as the caller's struct. */
typedef struct {
    uint32_t totalSize, neededSize, usedSize;
    uint32_t providerInfoSize, providerInfoOffset, switchInfoSize, switchInfoOffset;
    uint32_t permanentLineID, lineNameSize, lineNameOffset, stringFormat;
    uint32_t addressModes, numAddresses, bearerModes, maxRate, mediaModes;
    uint32_t rest[47];
    uint8_t permanentLineGuid[16];
    uint32_t addressTypes;
    uint8_t protocolGuid[16];
    uint32_t availableTracking;
} LINEDEVCAPS;

/* The head of LINEINITIALIZEEXPARAMS, up to the chosen notification mechanism. */
typedef struct {
    uint32_t totalSize, neededSize, usedSize, options;
} LINEINITIALIZEEXPARAMS;

typedef struct {
    volatile int shutdown;
    LineCallback callback;
    int lineCount;
    char *lines[MAX_LINES];
    char *eventsPath;
} App;

static const struct { const char *name; uint32_t value; } CallStates[] = {
    {"IDLE", 0x1}, {"OFFERING", 0x2}, {"ACCEPTED", 0x4}, {"DIALTONE", 0x8},
    {"DIALING", 0x10}, {"RINGBACK", 0x20}, {"BUSY", 0x40}, {"SPECIALINFO", 0x80},
    {"CONNECTED", 0x100}, {"PROCEEDING", 0x200}, {"ONHOLD", 0x400}, {"CONFERENCED", 0x800},
    {"ONHOLDPENDCONF", 0x1000}, {"ONHOLDPENDTRANSFER", 0x2000}, {"DISCONNECTED", 0x4000},
    {"UNKNOWN", 0x8000},
};

static uint32_t ParseState(const char *text)
{
    for (size_t i = 0; i < sizeof CallStates / sizeof CallStates[0]; i++)
        if (strcasecmp(text, CallStates[i].name) == 0)
            return CallStates[i].value;
    return (uint32_t)strtoul(text, NULL, 16);
}

static void HandleCommand(App *app, char *line)
{
    char command[32], call[32], state[32];
    int fields = sscanf(line, "%31s %31s %31s", command, call, state);
    if (app->shutdown)
        return;
    if (fields >= 2 && strcmp(command, "newcall") == 0)
        app->callback(0x100, LINE_APPNEWCALL, 0, 0, (intptr_t)strtoul(call, NULL, 0), LINECALLPRIVILEGE_OWNER);
    else if (fields == 3 && strcmp(command, "state") == 0)
        app->callback((uint32_t)strtoul(call, NULL, 0), LINE_CALLSTATE, 0, (intptr_t)ParseState(state), 0, 0);
}

/* Follows the events file as it grows (or the FIFO as writers come and go). */
static void *ReadEvents(void *arg)
{
    App *app = arg;
    FILE *file;
    while ((file = fopen(app->eventsPath, "r")) == NULL && !app->shutdown)
        usleep(100000);

    char *line = NULL;
    size_t capacity = 0;
    while (file != NULL && !app->shutdown) {
        if (getline(&line, &capacity, file) == -1) {
            clearerr(file);
            usleep(50000);
            continue;
        }
        HandleCommand(app, line);
    }
    if (file != NULL)
        fclose(file);
    free(line);
    return NULL;
}

uint32_t lineInitializeExW(intptr_t *lineApp, intptr_t instance, LineCallback callback,
                           const uint16_t *appName, int32_t *numDevs, uint32_t *apiVersion,
                           LINEINITIALIZEEXPARAMS *params)
{
    (void)instance; (void)appName; (void)apiVersion;
    if (lineApp == NULL || numDevs == NULL || callback == NULL || params == NULL)
        return LINEERR_INVALPOINTER;
    /* Only the hidden-window mechanism calls back; the event and completion-port ones are not served. */
    if (params->options != LINEINITIALIZEEXOPTION_USEHIDDENWINDOW)
        return LINEERR_INVALPARAM;

    App *app = calloc(1, sizeof *app);
    app->callback = callback;

    const char *lines = getenv("TAPI_STUB_LINES");
    char *names = strdup(lines != NULL ? lines : "TAPI Stub Line");
    for (char *save = NULL, *name = strtok_r(names, ";", &save); name != NULL && app->lineCount < MAX_LINES;
         name = strtok_r(NULL, ";", &save))
        app->lines[app->lineCount++] = name;

    const char *events = getenv("TAPI_STUB_EVENTS");
    if (events != NULL && *events != '\0') {
        pthread_t thread;
        app->eventsPath = strdup(events);
        pthread_create(&thread, NULL, ReadEvents, app);
        pthread_detach(thread);
    }

    *lineApp = (intptr_t)app;
    *numDevs = app->lineCount;
    return 0;
}

/* Ends the session: its lines close and the events thread delivers nothing more. */
uint32_t lineShutdown(intptr_t lineApp)
{
    App *app = (App *)lineApp;
    if (app == NULL || app->shutdown)
        return LINEERR_INVALAPPHANDLE;
    app->shutdown = 1;
    return 0;
}

uint32_t lineNegotiateAPIVersion(intptr_t lineApp, uint32_t deviceId, uint32_t lowVersion,
                                 uint32_t highVersion, uint32_t *apiVersion, void *extensionId)
{
    App *app = (App *)lineApp;
    if (app == NULL)
        return LINEERR_INVALAPPHANDLE;
    if (deviceId >= (uint32_t)app->lineCount)
        return LINEERR_BADDEVICEID;
    if (lowVersion > HIGHEST_VERSION)
        return LINEERR_INCOMPATIBLEAPIVERSION;
    *apiVersion = highVersion < HIGHEST_VERSION ? highVersion : HIGHEST_VERSION;
    if (extensionId != NULL)
        memset(extensionId, 0, 4 * sizeof(intptr_t));
    return 0;
}

uint32_t lineGetDevCapsW(intptr_t lineApp, uint32_t deviceId, uint32_t apiVersion, uint32_t extVersion,
                         LINEDEVCAPS *caps)
{
    (void)apiVersion; (void)extVersion;
    App *app = (App *)lineApp;
    if (app == NULL)
        return LINEERR_INVALAPPHANDLE;
    if (deviceId >= (uint32_t)app->lineCount)
        return LINEERR_BADDEVICEID;

    /* The name follows the fixed part as UTF-16 with its terminating null, as TAPI writes it. */
    const char *name = app->lines[deviceId];
    uint32_t nameSize = (uint32_t)(strlen(name) + 1) * 2;
    uint32_t needed = sizeof(LINEDEVCAPS) + nameSize;
    uint32_t total = caps->totalSize;
    if (total < sizeof(LINEDEVCAPS)) {
        caps->neededSize = needed;
        return LINEERR_STRUCTURETOOSMALL;
    }

    memset(caps, 0, sizeof(LINEDEVCAPS));
    caps->totalSize = total;
    caps->neededSize = needed;
    caps->usedSize = sizeof(LINEDEVCAPS);
    caps->permanentLineID = deviceId;
    caps->stringFormat = STRINGFORMAT_UNICODE;
    caps->numAddresses = 1;
    caps->mediaModes = LINEMEDIAMODE_INTERACTIVEVOICE;
    /* As TAPI does, a buffer that holds the fixed part but not the name succeeds without the name;
       neededSize tells the caller how large to ask again. */
    if (total < needed)
        return 0;

    caps->usedSize = needed;
    caps->lineNameOffset = sizeof(LINEDEVCAPS);
    caps->lineNameSize = nameSize;
    uint8_t *text = (uint8_t *)caps + sizeof(LINEDEVCAPS);
    for (uint32_t i = 0; i < nameSize / 2; i++) { /* Latin-1 names widen byte by byte */
        text[2 * i] = (uint8_t)name[i];
        text[2 * i + 1] = 0;
    }
    return 0;
}

uint32_t lineOpen(intptr_t lineApp, uint32_t deviceId, intptr_t *line, uint32_t apiVersion, uint32_t extVersion,
                  intptr_t callbackInstance, uint32_t privileges, uint32_t mediaModes, void *callParams)
{
    (void)apiVersion; (void)extVersion; (void)callbackInstance; (void)privileges; (void)mediaModes; (void)callParams;
    App *app = (App *)lineApp;
    if (app == NULL)
        return LINEERR_INVALAPPHANDLE;
    if (deviceId >= (uint32_t)app->lineCount || line == NULL)
        return LINEERR_BADDEVICEID;
    *line = 0x100 + deviceId;
    return 0;
}
