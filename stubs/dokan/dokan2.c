/*
 * STAND-IN for the Dokan 2 driver library (dokan2.dll). The Dokan file-system driver is a Windows
 * device and is not rebuilt here. This small library implements the functions DokanNet calls to
 * start, mount, wait for and remove a file system, and keeps the mounted file system's callbacks.
 * A person acts on the mounted drive with the jdrive command (jdrive.c): each request arrives on a
 * Unix socket and is turned into the callback sequence Windows would send (create/open, read,
 * write, find files, move, delete, cleanup and close, disk free space).
 */
#include <errno.h>
#include <stdarg.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int32_t NTSTATUS;

#pragma pack(push, 4)
typedef struct {
    int64_t Context;
    uint64_t DokanContext;
    void *DokanOptions;
    void *ProcessingContext;
    uint32_t ProcessId;
    uint8_t IsDirectory, DeleteOnClose, PagingIo, SynchronousIo, Nocache, WriteToEndOfFile;
} DOKAN_FILE_INFO;

typedef struct { uint32_t Low, High; } FILETIME;

typedef struct {
    uint32_t Attributes;
    FILETIME Created, Accessed, Written;
    uint32_t SizeHigh, SizeLow, Reserved0, Reserved1;
    wchar16 FileName[260];
    wchar16 AlternateFileName[14];
    uint32_t FileType, CreatorType;
    uint16_t FinderFlags;
} WIN32_FIND_DATAW;

typedef struct {
    uint32_t Attributes;
    FILETIME Created, Accessed, Written;
    uint32_t VolumeSerialNumber, SizeHigh, SizeLow;
    int32_t Links;
    uint32_t IndexHigh, IndexLow;
} BY_HANDLE_FILE_INFORMATION;

typedef int (*FillFindData)(WIN32_FIND_DATAW *, DOKAN_FILE_INFO *);

typedef struct {
    NTSTATUS (*ZwCreateFile)(const wchar16 *, void *, uint32_t, uint32_t, uint32_t, uint32_t, uint32_t, DOKAN_FILE_INFO *);
    void (*Cleanup)(const wchar16 *, DOKAN_FILE_INFO *);
    void (*CloseFile)(const wchar16 *, DOKAN_FILE_INFO *);
    NTSTATUS (*ReadFile)(const wchar16 *, void *, uint32_t, int32_t *, int64_t, DOKAN_FILE_INFO *);
    NTSTATUS (*WriteFile)(const wchar16 *, const void *, uint32_t, int32_t *, int64_t, DOKAN_FILE_INFO *);
    NTSTATUS (*FlushFileBuffers)(const wchar16 *, DOKAN_FILE_INFO *);
    NTSTATUS (*GetFileInformation)(const wchar16 *, BY_HANDLE_FILE_INFORMATION *, DOKAN_FILE_INFO *);
    NTSTATUS (*FindFiles)(const wchar16 *, FillFindData, DOKAN_FILE_INFO *);
    void *FindFilesWithPattern, *SetFileAttributes, *SetFileTime;
    NTSTATUS (*DeleteFile)(const wchar16 *, DOKAN_FILE_INFO *);
    NTSTATUS (*DeleteDirectory)(const wchar16 *, DOKAN_FILE_INFO *);
    NTSTATUS (*MoveFile)(const wchar16 *, const wchar16 *, int32_t, DOKAN_FILE_INFO *);
    void *SetEndOfFile, *SetAllocationSize, *LockFile, *UnlockFile;
    NTSTATUS (*GetDiskFreeSpace)(int64_t *, int64_t *, int64_t *, DOKAN_FILE_INFO *);
    void *GetVolumeInformation;
    NTSTATUS (*Mounted)(const wchar16 *, DOKAN_FILE_INFO *);
    NTSTATUS (*Unmounted)(DOKAN_FILE_INFO *);
    void *GetFileSecurity, *SetFileSecurity, *FindStreams;
} DOKAN_OPERATIONS;

/* DokanNet's DOKAN_OPTIONS: only the mount point is read here. */
typedef struct {
    uint16_t Version;
    uint8_t SingleThread;
    uint32_t Options;
    uint64_t GlobalContext;
    const wchar16 *MountPoint;
} DOKAN_OPTIONS;
#pragma pack(pop)

typedef void (*WaitCallback)(void *context, uint8_t timedOut);

typedef struct Instance {
    DOKAN_OPERATIONS operations;
    WaitCallback waiter;
    void *waiterContext;
    void *options;
    wchar16 mount[64];
    int running, listener;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t closed;
} Instance;

static Instance *current;
static pthread_mutex_t global = PTHREAD_MUTEX_INITIALIZER;

/* UTF-8 to UTF-16 (BMP and surrogate pairs), and back for names the drive reports. */
static void to16(const char *in, wchar16 *out, size_t max) {
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)in;
    while (*s && n + 2 < max) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 7) << 18; c |= (*s++ & 63) << 12; c |= (*s++ & 63) << 6; c |= *s++ & 63; }
        else if (c >= 0xE0) { c = (c & 15) << 12; c |= (*s++ & 63) << 6; c |= *s++ & 63; }
        else if (c >= 0xC0) { c = (c & 31) << 6; c |= *s++ & 63; }
        if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 | (c >> 10); out[n++] = 0xDC00 | (c & 0x3FF); }
        else out[n++] = (wchar16)c;
    }
    out[n] = 0;
}

static void to8(const wchar16 *in, char *out, size_t max) {
    size_t n = 0;
    for (; *in && n + 4 < max; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1]) { c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00); in++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 63); out[n++] = 0x80 | ((c >> 6) & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

/*
 * Under Mono, DokanNet measures a native name with the C library's wcslen, whose wchar_t has four
 * bytes here, and then reads that many UTF-16 characters. After the terminator, non-zero filler
 * up to byte 4 * length, then four zero bytes, make that count the name's own length.
 */
static void pad16(wchar16 *text, size_t capacity) {
    size_t length = 0;
    while (text[length]) length++;
    for (size_t i = length + 1; i < 2 * length && i < capacity - 2; i++) text[i] = 0xFFFF;
    if (2 * length + 1 < capacity) { text[2 * length] = 0; text[2 * length + 1] = 0; }
}

/* A drive path as Windows passes it: rooted at a backslash, backslash-separated. */
static void drive_path(const char *in, wchar16 *out) {
    char path[4096];
    size_t n = 0;
    if (*in != '/' && *in != '\\') path[n++] = '\\';
    for (; *in && n < sizeof path - 1; in++) path[n++] = *in == '/' ? '\\' : *in;
    path[n] = 0;
    to16(path, out, 1000);
    pad16(out, 2048);
}

/* Kernel CreateDisposition values. */
enum { FILE_SUPERSEDE, FILE_OPEN, FILE_CREATE, FILE_OPEN_IF, FILE_OVERWRITE, FILE_OVERWRITE_IF };
#define FILE_DIRECTORY_FILE 0x1
#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define DELETE_ACCESS 0x00010000u
#define FILE_READ_ATTRIBUTES 0x80u

static NTSTATUS open_entry(Instance *drive, const wchar16 *path, DOKAN_FILE_INFO *info, uint32_t access, uint32_t disposition, int directory) {
    memset(info, 0, sizeof *info);
    info->DokanOptions = drive->options;
    info->ProcessId = (uint32_t)getpid();
    info->IsDirectory = (uint8_t)directory;
    return drive->operations.ZwCreateFile(path, NULL, access, 0, 7, disposition, directory ? FILE_DIRECTORY_FILE : 0, info);
}

static void close_entry(Instance *drive, const wchar16 *path, DOKAN_FILE_INFO *info) {
    drive->operations.Cleanup(path, info);
    drive->operations.CloseFile(path, info);
}

static int client;
static int fill(WIN32_FIND_DATAW *data, DOKAN_FILE_INFO *info) {
    (void)info;
    char name[1024], line[1200];
    to8(data->FileName, name, sizeof name);
    uint64_t size = ((uint64_t)data->SizeHigh << 32) | data->SizeLow;
    int n = snprintf(line, sizeof line, "%c %12llu %s\n", (data->Attributes & 0x10) ? 'd' : '-', (unsigned long long)size, name);
    if (write(client, line, (size_t)n) < 0) return 1;
    return 0;
}

static void reply(const char *format, ...) __attribute__((format(printf, 1, 2)));
static void reply(const char *format, ...) {
    char line[1024];
    va_list args;
    va_start(args, format);
    int n = vsnprintf(line, sizeof line, format, args);
    va_end(args);
    if (write(client, line, (size_t)n) < 0) return;
}

/* One request: "<verb> <arg>\t<arg>\n", answered with lines ending in "status <ntstatus>". */
static void serve(Instance *drive, char *request) {
    char *verb = request, *first = strchr(request, ' '), *second = NULL;
    if (first) { *first++ = 0; if ((second = strchr(first, '\t'))) *second++ = 0; }
    wchar16 path[2048], target[2048];
    DOKAN_FILE_INFO info;
    NTSTATUS status = 0;
    if (!strcmp(verb, "df")) {
        int64_t available = 0, total = 0, free = 0;
        status = drive->operations.GetDiskFreeSpace(&available, &total, &free, &info);
        reply("total %lld free %lld\n", (long long)total, (long long)free);
    } else if (!first) {
        status = (NTSTATUS)0xC000000D;
    } else if (!strcmp(verb, "ls")) {
        drive_path(first, path);
        if (!(status = open_entry(drive, path, &info, GENERIC_READ, FILE_OPEN, 1))) {
            status = drive->operations.FindFiles(path, fill, &info);
            close_entry(drive, path, &info);
        }
    } else if (!strcmp(verb, "get") && second) {
        drive_path(first, path);
        FILE *out = fopen(second, "wb");
        if (!out) status = (NTSTATUS)0xC0000022;
        else if (!(status = open_entry(drive, path, &info, GENERIC_READ, FILE_OPEN, 0))) {
            static char buffer[262144];
            int64_t offset = 0;
            int32_t read = 0;
            while (!(status = drive->operations.ReadFile(path, buffer, sizeof buffer, &read, offset, &info)) && read > 0) {
                fwrite(buffer, 1, (size_t)read, out);
                offset += read;
            }
            close_entry(drive, path, &info);
            reply("read %lld bytes\n", (long long)offset);
        }
        if (out) fclose(out);
    } else if (!strcmp(verb, "put") && second) {
        drive_path(second, path);
        FILE *in = fopen(first, "rb");
        if (!in) status = (NTSTATUS)0xC0000034;
        else if (!(status = open_entry(drive, path, &info, GENERIC_WRITE | GENERIC_READ, FILE_OVERWRITE_IF, 0)) || status == (NTSTATUS)0xC0000035) {
            static char buffer[262144];
            int64_t offset = 0;
            size_t count;
            status = 0;
            while (!status && (count = fread(buffer, 1, sizeof buffer, in)) > 0) {
                int32_t written = 0;
                status = drive->operations.WriteFile(path, buffer, (uint32_t)count, &written, offset, &info);
                offset += written;
            }
            close_entry(drive, path, &info);
            reply("wrote %lld bytes\n", (long long)offset);
        }
        if (in) fclose(in);
    } else if (!strcmp(verb, "mkdir")) {
        drive_path(first, path);
        if (!(status = open_entry(drive, path, &info, GENERIC_READ, FILE_CREATE, 1))) close_entry(drive, path, &info);
    } else if (!strcmp(verb, "mv") && second) {
        drive_path(first, path);
        drive_path(second, target);
        BY_HANDLE_FILE_INFORMATION about;
        if (!(status = open_entry(drive, path, &info, DELETE_ACCESS | FILE_READ_ATTRIBUTES, FILE_OPEN, 0))) {
            if (!drive->operations.GetFileInformation(path, &about, &info)) info.IsDirectory = (about.Attributes & 0x10) != 0;
            status = drive->operations.MoveFile(path, target, 0, &info);
            close_entry(drive, path, &info);
        }
    } else if (!strcmp(verb, "rm")) {
        drive_path(first, path);
        BY_HANDLE_FILE_INFORMATION about;
        if (!(status = open_entry(drive, path, &info, DELETE_ACCESS | FILE_READ_ATTRIBUTES, FILE_OPEN, 0))) {
            int directory = !drive->operations.GetFileInformation(path, &about, &info) && (about.Attributes & 0x10);
            info.IsDirectory = (uint8_t)directory;
            status = directory ? drive->operations.DeleteDirectory(path, &info) : drive->operations.DeleteFile(path, &info);
            if (!status) info.DeleteOnClose = 1;
            close_entry(drive, path, &info);
        }
    } else {
        status = (NTSTATUS)0xC0000010;
    }
    reply("status 0x%08x\n", (unsigned)status);
}

static void socket_path(char *out, size_t max) {
    const char *named = getenv("JDRIVE_SOCKET");
    if (named && *named) snprintf(out, max, "%s", named);
    else snprintf(out, max, "/tmp/jdrive-%u.sock", (unsigned)getuid());
}

static void *listen_loop(void *argument) {
    Instance *drive = argument;
    for (;;) {
        int connection = accept(drive->listener, NULL, NULL);
        if (connection < 0) break;
        char request[8192];
        size_t used = 0;
        ssize_t got;
        while (used < sizeof request - 1 && (got = read(connection, request + used, sizeof request - 1 - used)) > 0) {
            used += (size_t)got;
            if (memchr(request, '\n', used)) break;
        }
        request[used] = 0;
        char *end = strchr(request, '\n');
        if (end) *end = 0;
        client = connection;
        serve(drive, request);
        close(connection);
    }
    return NULL;
}

void DokanInit(void) {}
void DokanShutdown(void) {}
uint32_t DokanVersion(void) { return 200; }
uint32_t DokanDriverVersion(void) { return 400; }

NTSTATUS DokanNtStatusFromWin32(int32_t error) {
    switch (error) {
    case 0: return 0;
    case 2: return (NTSTATUS)0xC0000034;  /* file not found */
    case 3: return (NTSTATUS)0xC000003A;  /* path not found */
    case 5: return (NTSTATUS)0xC0000022;  /* access denied */
    case 32: return (NTSTATUS)0xC0000043; /* sharing violation */
    case 80: case 183: return (NTSTATUS)0xC0000035; /* exists */
    default: return (NTSTATUS)0xC0000001;
    }
}

/* The requests above already carry user-mode access rights; only the disposition differs. */
void DokanMapKernelToUserCreateFileFlags(uint32_t desiredAccess, uint32_t fileAttributes, uint32_t createOptions, uint32_t createDisposition,
    uint32_t *outDesiredAccess, int32_t *outFileAttributesAndFlags, int32_t *outCreationDisposition) {
    (void)createOptions;
    if (outDesiredAccess) *outDesiredAccess = desiredAccess;
    if (outFileAttributesAndFlags) *outFileAttributesAndFlags = (int32_t)fileAttributes;
    if (outCreationDisposition) {
        switch (createDisposition) {
        case FILE_CREATE: *outCreationDisposition = 1; break;          /* CREATE_NEW */
        case FILE_OVERWRITE_IF: case FILE_SUPERSEDE: *outCreationDisposition = 2; break; /* CREATE_ALWAYS */
        case FILE_OPEN: *outCreationDisposition = 3; break;            /* OPEN_EXISTING */
        case FILE_OPEN_IF: *outCreationDisposition = 4; break;         /* OPEN_ALWAYS */
        case FILE_OVERWRITE: *outCreationDisposition = 5; break;       /* TRUNCATE_EXISTING */
        default: *outCreationDisposition = 0;
        }
    }
}

int32_t DokanCreateFileSystem(void *options, void *operations, void **handle) {
    pthread_mutex_lock(&global);
    if (current) { pthread_mutex_unlock(&global); return -5; /* DOKAN_MOUNT_ERROR */ }
    Instance *drive = calloc(1, sizeof *drive);
    memcpy(&drive->operations, operations, sizeof drive->operations);
    drive->options = options;
    const wchar16 *mount = ((DOKAN_OPTIONS *)options)->MountPoint;
    for (size_t i = 0; mount && mount[i] && i < 31; i++) drive->mount[i] = mount[i];
    pad16(drive->mount, 64);
    pthread_mutex_init(&drive->lock, NULL);
    pthread_cond_init(&drive->closed, NULL);
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    socket_path(address.sun_path, sizeof address.sun_path);
    unlink(address.sun_path);
    drive->listener = socket(AF_UNIX, SOCK_STREAM, 0);
    if (drive->listener < 0 || bind(drive->listener, (struct sockaddr *)&address, sizeof address) || listen(drive->listener, 8)) {
        if (drive->listener >= 0) close(drive->listener);
        free(drive);
        pthread_mutex_unlock(&global);
        return -5;
    }
    drive->running = 1;
    current = drive;
    *handle = drive;
    pthread_mutex_unlock(&global);
    DOKAN_FILE_INFO info = { .DokanOptions = options };
    drive->operations.Mounted(drive->mount, &info);
    pthread_create(&drive->thread, NULL, listen_loop, drive);
    return 0;
}

int DokanIsFileSystemRunning(void *handle) {
    Instance *drive = handle;
    return drive && drive->running;
}

static void stop(Instance *drive) {
    pthread_mutex_lock(&drive->lock);
    if (!drive->running) { pthread_mutex_unlock(&drive->lock); return; }
    drive->running = 0;
    pthread_mutex_unlock(&drive->lock);
    shutdown(drive->listener, SHUT_RDWR);
    close(drive->listener);
    pthread_join(drive->thread, NULL);
    char path[108];
    socket_path(path, sizeof path);
    unlink(path);
    DOKAN_FILE_INFO info = { .DokanOptions = drive->options };
    drive->operations.Unmounted(&info);
    pthread_mutex_lock(&drive->lock);
    pthread_cond_broadcast(&drive->closed);
    WaitCallback waiter = drive->waiter;
    drive->waiter = NULL;
    pthread_mutex_unlock(&drive->lock);
    if (waiter) waiter(drive->waiterContext, 0);
}

uint32_t DokanWaitForFileSystemClosed(void *handle, uint32_t milliseconds) {
    Instance *drive = handle;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += milliseconds / 1000;
    until.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&drive->lock);
    int result = 0;
    while (drive->running && result != ETIMEDOUT)
        result = milliseconds == 0xFFFFFFFFu ? pthread_cond_wait(&drive->closed, &drive->lock) : pthread_cond_timedwait(&drive->closed, &drive->lock, &until);
    int running = drive->running;
    pthread_mutex_unlock(&drive->lock);
    return running ? 0x102 /* WAIT_TIMEOUT */ : 0;
}

/* The callback runs once, when the file system closes. */
int DokanRegisterWaitForFileSystemClosed(void *handle, void **wait, void *callback, void *context, uint32_t milliseconds) {
    (void)milliseconds;
    Instance *drive = handle;
    if (!drive) return 0;
    pthread_mutex_lock(&drive->lock);
    int running = drive->running;
    if (running) { drive->waiter = (WaitCallback)callback; drive->waiterContext = context; }
    pthread_mutex_unlock(&drive->lock);
    *wait = drive;
    if (!running) ((WaitCallback)callback)(context, 0);
    return 1;
}

int DokanUnregisterWaitForFileSystemClosed(void *wait, int waitForCallbacks) {
    (void)waitForCallbacks;
    Instance *drive = wait;
    if (drive) { pthread_mutex_lock(&drive->lock); drive->waiter = NULL; pthread_mutex_unlock(&drive->lock); }
    return 1;
}

void DokanCloseHandle(void *handle) {
    Instance *drive = handle;
    if (!drive) return;
    stop(drive);
    pthread_mutex_lock(&global);
    if (current == drive) current = NULL;
    pthread_mutex_unlock(&global);
}

int DokanRemoveMountPoint(const wchar16 *mountPoint) {
    (void)mountPoint;
    pthread_mutex_lock(&global);
    Instance *drive = current;
    pthread_mutex_unlock(&global);
    if (drive) stop(drive);
    return 1;
}

int DokanUnmount(wchar16 driveLetter) { (void)driveLetter; return DokanRemoveMountPoint(NULL); }

int DokanNotifyCreate(void *h, const wchar16 *p, int d) { (void)h; (void)p; (void)d; return 1; }
int DokanNotifyDelete(void *h, const wchar16 *p, int d) { (void)h; (void)p; (void)d; return 1; }
int DokanNotifyUpdate(void *h, const wchar16 *p) { (void)h; (void)p; return 1; }
int DokanNotifyXAttrUpdate(void *h, const wchar16 *p) { (void)h; (void)p; return 1; }
int DokanNotifyRename(void *h, const wchar16 *o, const wchar16 *n, int d, int s) { (void)h; (void)o; (void)n; (void)d; (void)s; return 1; }
int DokanResetTimeout(uint32_t timeout, DOKAN_FILE_INFO *info) { (void)timeout; (void)info; return 1; }
