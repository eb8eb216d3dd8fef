/* Stand-in for Windows' event tracing (advapi32.dll) with the kernel network provider: the six
 * calls that the agent's net watcher makes. Mono loads it as libadvapi32.so from the agent's folder.
 * A session starts only when ETW_EVENTS names a file; ProcessTrace then plays each of its lines,
 * "<event id> <pid> <size> <from address> <from port> <to address> <to port>", once a second
 * into the consumer's callback, until the session is stopped. */
#include <arpa/inet.h>
#include <pthread.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;

/* EVENT_TRACE_LOGFILEW as the agent declares it, 64-bit. */
typedef struct { uint16_t Size, FieldTypeFlags; uint32_t Version, ThreadId, ProcessId; int64_t TimeStamp;
                 GUID Guid; uint32_t KernelTime, UserTime; } EVENT_TRACE_HEADER;
typedef struct { EVENT_TRACE_HEADER Header; uint32_t InstanceId, ParentInstanceId; GUID ParentGuid;
                 void *MofData; uint32_t MofLength, ClientContext; } EVENT_TRACE;
typedef struct { uint16_t Y, M, Dow, D, H, Mi, S, Ms; } SYSTEMTIME;
typedef struct { int32_t Bias; WCHAR StandardName[32]; SYSTEMTIME StandardDate; int32_t StandardBias;
                 WCHAR DaylightName[32]; SYSTEMTIME DaylightDate; int32_t DaylightBias; } TIME_ZONE_INFORMATION;
typedef struct { uint32_t BufferSize, Version, ProviderVersion, NumberOfProcessors; int64_t EndTime;
                 uint32_t TimerResolution, MaximumFileSize, LogFileMode, BuffersWritten; GUID LogInstanceGuid;
                 WCHAR *LoggerName, *LogFileName; TIME_ZONE_INFORMATION TimeZone; int64_t BootTime, PerfFreq, StartTime;
                 uint32_t ReservedFlags, BuffersLost; } TRACE_LOGFILE_HEADER;
typedef struct EVENT_RECORD EVENT_RECORD;
typedef struct { WCHAR *LogFileName, *LoggerName; int64_t CurrentTime; uint32_t BuffersRead, ProcessTraceMode;
                 EVENT_TRACE CurrentEvent; TRACE_LOGFILE_HEADER LogfileHeader; void *BufferCallback;
                 uint32_t BufferSize, Filled, EventsLost; void (*EventCallback)(EVENT_RECORD *);
                 uint32_t IsKernelTrace; void *Context; } EVENT_TRACE_LOGFILEW;

/* EVENT_RECORD: the event id at byte 40, the user data length at 86, the user data pointer at 96. */
typedef struct { uint16_t Id; uint8_t Version, Channel, Level, Opcode; uint16_t Task; uint64_t Keyword; } EVENT_DESCRIPTOR;
typedef struct { uint16_t Size, HeaderType, Flags, EventProperty; uint32_t ThreadId, ProcessId; int64_t TimeStamp;
                 GUID ProviderId; EVENT_DESCRIPTOR EventDescriptor; uint64_t ProcessorTime; GUID ActivityId; } EVENT_HEADER;
struct EVENT_RECORD { EVENT_HEADER EventHeader; uint32_t BufferContext; uint16_t ExtendedDataCount, UserDataLength;
                      void *ExtendedData, *UserData, *UserContext; };
_Static_assert(sizeof(EVENT_TRACE_LOGFILEW) == 448, "the agent logs 448 bytes for its EVENT_TRACE_LOGFILEW");
_Static_assert(offsetof(EVENT_RECORD, EventHeader.EventDescriptor.Id) == 40 && offsetof(EVENT_RECORD, UserDataLength) == 86 &&
               offsetof(EVENT_RECORD, UserData) == 96, "EVENT_RECORD as the agent reads it");

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_ALREADY_EXISTS 183
#define ERROR_WMI_INSTANCE_NOT_FOUND 4201
#define EVENT_TRACE_CONTROL_STOP 1
#define SESSIONS 16
#define NAME_MAX_CHARS 128

typedef struct { int active, busy; WCHAR name[NAME_MAX_CHARS]; char events[1024]; void (*callback)(EVENT_RECORD *); } Session;
static Session sessions[SESSIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int same_name(const WCHAR *a, const WCHAR *b) {
    for (int i = 0; i < NAME_MAX_CHARS; i++) {
        if (a[i] != b[i]) return 0;
        if (a[i] == 0) return 1;
    }
    return 1;
}

static int find(const WCHAR *name) {
    for (int i = 0; i < SESSIONS; i++) if (sessions[i].active && same_name(sessions[i].name, name)) return i;
    return -1;
}

int StartTraceW(uint64_t *handle, const WCHAR *name, void *props) {
    const char *events = getenv("ETW_EVENTS");
    if (events == NULL || access(events, R_OK) != 0) return ERROR_ACCESS_DENIED;
    pthread_mutex_lock(&lock);
    int rc = ERROR_ALREADY_EXISTS;
    if (find(name) < 0) {
        rc = ERROR_ACCESS_DENIED;
        for (int i = 0; i < SESSIONS; i++) {
            if (sessions[i].active || sessions[i].busy) continue;
            Session *s = &sessions[i];
            memset(s, 0, sizeof *s);
            for (int c = 0; c < NAME_MAX_CHARS - 1 && name[c]; c++) s->name[c] = name[c];
            snprintf(s->events, sizeof s->events, "%s", events);
            s->active = 1;
            *handle = (uint64_t)i + 1;
            rc = 0;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return rc;
}

int ControlTraceW(uint64_t handle, const WCHAR *name, void *props, uint32_t code) {
    pthread_mutex_lock(&lock);
    int i = name != NULL ? find(name) : (handle >= 1 && handle <= SESSIONS && sessions[handle - 1].active ? (int)handle - 1 : -1);
    if (i >= 0 && code == EVENT_TRACE_CONTROL_STOP) sessions[i].active = 0;
    pthread_mutex_unlock(&lock);
    return i >= 0 ? 0 : ERROR_WMI_INSTANCE_NOT_FOUND;
}

int EnableTraceEx2(uint64_t handle, const GUID *provider, uint32_t code, uint8_t level, uint64_t any, uint64_t all,
                   uint32_t timeout, void *params) {
    return 0;
}

uint64_t OpenTraceW(EVENT_TRACE_LOGFILEW *logfile) {
    pthread_mutex_lock(&lock);
    int i = logfile->LoggerName != NULL ? find(logfile->LoggerName) : -1;
    if (i >= 0) sessions[i].callback = logfile->EventCallback;
    pthread_mutex_unlock(&lock);
    return i >= 0 ? (uint64_t)i + 1 : UINT64_MAX;
}

static int is_active(Session *s) {
    pthread_mutex_lock(&lock);
    int active = s->active;
    pthread_mutex_unlock(&lock);
    return active;
}

static void play(Session *s) {
    FILE *f = fopen(s->events, "r");
    if (f == NULL) return;
    char line[512], from[64], to[64];
    int id, pid, from_port, to_port;
    unsigned size;
    while (fgets(line, sizeof line, f) != NULL) {
        if (sscanf(line, "%d %d %u %63s %d %63s %d", &id, &pid, &size, from, &from_port, to, &to_port) != 7) continue;
        int v6 = id == 26 || id == 27 || id == 30 || id == 58 || id == 59;
        /* pid, size, from and to addresses, from and to ports in network order */
        uint8_t data[44] = { 0 };
        int addr = v6 ? 16 : 4;
        memcpy(data, &pid, 4);
        memcpy(data + 4, &size, 4);
        if (inet_pton(v6 ? AF_INET6 : AF_INET, from, data + 8) != 1 ||
            inet_pton(v6 ? AF_INET6 : AF_INET, to, data + 8 + addr) != 1) continue;
        uint8_t *ports = data + 8 + 2 * addr;
        ports[0] = (uint8_t)(from_port >> 8); ports[1] = (uint8_t)from_port;
        ports[2] = (uint8_t)(to_port >> 8); ports[3] = (uint8_t)to_port;
        EVENT_RECORD rec;
        memset(&rec, 0, sizeof rec);
        rec.EventHeader.Size = sizeof(EVENT_HEADER);
        rec.EventHeader.ProcessId = (uint32_t)pid;
        rec.EventHeader.EventDescriptor.Id = (uint16_t)id;
        rec.UserDataLength = (uint16_t)(8 + 2 * addr + 4);
        rec.UserData = data;
        s->callback(&rec);
    }
    fclose(f);
}

int ProcessTrace(uint64_t *handles, uint32_t count, void *start, void *end) {
    if (count < 1 || handles[0] < 1 || handles[0] > SESSIONS) return ERROR_INVALID_HANDLE;
    Session *s = &sessions[handles[0] - 1];
    pthread_mutex_lock(&lock);
    int ok = s->active && s->callback != NULL;
    if (ok) s->busy = 1;
    pthread_mutex_unlock(&lock);
    if (!ok) return ERROR_INVALID_HANDLE;
    while (is_active(s)) {
        play(s);
        for (int t = 0; t < 20 && is_active(s); t++) usleep(50000);
    }
    pthread_mutex_lock(&lock);
    s->busy = 0;
    pthread_mutex_unlock(&lock);
    return 0;
}

int CloseTrace(uint64_t handle) {
    return 0;
}
