/*
 * Stand-in for the Windows multimedia driver (winmm.dll), MIDI part only, for running the program
 * where there is no winmm (Mono on Linux loads this file, built as libwinmm.so, for winmm.dll).
 * It is not the real driver: it gives NAudio.Midi the midiIn and midiOut calls it makes, with
 * files in place of devices.
 *
 * Ports are files in the folder named by the environment variable WINMM_PORTS: every file in
 * in/ is an input device and every file in out/ an output device, named by the file name, device
 * ids in sorted name order. Without that folder there are no devices.
 *
 * Input: bytes appended to an in/ file after midiInStart are split into MIDI messages and
 * delivered through the open callback: a short message as MIM_DATA with the packed message in
 * the first parameter, a SysEx (F0 ... F7) as MIM_LONGDATA in the next buffer added with
 * midiInAddBuffer. Output: a short message appends its 1-3 bytes, a long message its buffer, to
 * the out/ file.
 */
#include <dirent.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NODRIVER 6
#define MMSYSERR_NOMEM 7
#define MIDIERR_UNPREPARED 64

#define MIM_DATA 0x3C3
#define MIM_LONGDATA 0x3C4

#define MHDR_DONE 1
#define MHDR_PREPARED 2
#define MHDR_INQUEUE 4

#define MAXPNAMELEN 32
#define MAX_PORTS 64

typedef struct midihdr {
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    struct midihdr *lpNext;
    uintptr_t reserved;
    uint32_t dwOffset;
    uintptr_t dwReserved[8];
} MIDIHDR;

typedef struct {
    uint16_t wMid;
    uint16_t wPid;
    uint32_t vDriverVersion;
    char szPname[MAXPNAMELEN];
    uint32_t dwSupport;
} MIDIINCAPS;

typedef struct {
    uint16_t wMid;
    uint16_t wPid;
    uint32_t vDriverVersion;
    char szPname[MAXPNAMELEN];
    uint16_t wTechnology;
    uint16_t wVoices;
    uint16_t wNotes;
    uint16_t wChannelMask;
    uint32_t dwSupport;
} MIDIOUTCAPS;

typedef void (*MidiCallback)(void *handle, uint32_t msg, uintptr_t instance, uintptr_t p1, uintptr_t p2);

typedef struct {
    char path[4096];
    MidiCallback callback;
    uintptr_t instance;
    pthread_t thread;
    pthread_mutex_t lock;
    int running;
    off_t offset;
    MIDIHDR *queue;          /* buffers added with midiInAddBuffer, oldest first */
    unsigned char *pending;  /* bytes read but not yet a complete message */
    size_t pendingLength;
    struct timespec started;
} MidiIn;

typedef struct {
    int fd;
} MidiOut;

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* Writes the path of device `id` in WINMM_PORTS/<kind> to `path`, or counts the devices when
 * `path` is NULL. Returns the device count, or -1 for an id that does not exist. */
static int find_port(const char *kind, uintptr_t id, char *path, size_t size, char *name)
{
    const char *root = getenv("WINMM_PORTS");
    char dir[4096], file[8192];
    char *names[MAX_PORTS];
    int count = 0;
    struct dirent *entry;
    struct stat st;
    DIR *d;

    if (root == NULL) return path == NULL ? 0 : -1;
    snprintf(dir, sizeof dir, "%s/%s", root, kind);
    d = opendir(dir);
    if (d == NULL) return path == NULL ? 0 : -1;
    while ((entry = readdir(d)) != NULL && count < MAX_PORTS) {
        snprintf(file, sizeof file, "%s/%s", dir, entry->d_name);
        if (stat(file, &st) == 0 && S_ISREG(st.st_mode)) names[count++] = strdup(entry->d_name);
    }
    closedir(d);
    qsort(names, count, sizeof names[0], compare_names);

    int result = count;
    if (path != NULL) {
        if (id < (uintptr_t)count) {
            snprintf(path, size, "%s/%s", dir, names[id]);
            if (name != NULL) snprintf(name, MAXPNAMELEN, "%s", names[id]);
        } else {
            result = -1;
        }
    }
    for (int i = 0; i < count; i++) free(names[i]);
    return result;
}

/* Length of the message that starts with `status`; 0 for SysEx, which ends at F7. */
static size_t message_length(unsigned char status)
{
    switch (status & 0xF0) {
    case 0x80: case 0x90: case 0xA0: case 0xB0: case 0xE0: return 3;
    case 0xC0: case 0xD0: return 2;
    }
    switch (status) {
    case 0xF0: return 0;
    case 0xF1: case 0xF3: return 2;
    case 0xF2: return 3;
    default: return 1;
    }
}

static uintptr_t elapsed_ms(const struct timespec *since)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uintptr_t)((now.tv_sec - since->tv_sec) * 1000 + (now.tv_nsec - since->tv_nsec) / 1000000);
}

/* Hands a SysEx to the queued buffers, splitting it across them when one is too small. A SysEx
 * that finds no buffer is dropped, as the driver drops it. Called with the lock held. */
static void deliver_sysex(MidiIn *in, const unsigned char *bytes, size_t length)
{
    while (length > 0 && in->queue != NULL) {
        MIDIHDR *hdr = in->queue;
        size_t n = length < hdr->dwBufferLength ? length : hdr->dwBufferLength;
        in->queue = hdr->lpNext;
        memcpy(hdr->lpData, bytes, n);
        hdr->dwBytesRecorded = (uint32_t)n;
        hdr->dwFlags = (hdr->dwFlags & ~MHDR_INQUEUE) | MHDR_DONE;
        bytes += n;
        length -= n;
        /* The callback may add the buffer again, so the lock is released around it. */
        pthread_mutex_unlock(&in->lock);
        in->callback(in, MIM_LONGDATA, in->instance, (uintptr_t)hdr, elapsed_ms(&in->started));
        pthread_mutex_lock(&in->lock);
    }
}

/* Delivers every complete message in the pending bytes and keeps the rest. Called with the lock
 * held. */
static void deliver_pending(MidiIn *in)
{
    size_t pos = 0;
    while (pos < in->pendingLength) {
        unsigned char status = in->pending[pos];
        if (status < 0x80) { pos++; continue; } /* data byte without a status byte */
        size_t length = message_length(status);
        if (length == 0) {
            unsigned char *end = memchr(in->pending + pos, 0xF7, in->pendingLength - pos);
            if (end == NULL) break;
            length = (size_t)(end - (in->pending + pos)) + 1;
            deliver_sysex(in, in->pending + pos, length);
        } else {
            if (pos + length > in->pendingLength) break;
            uintptr_t packed = 0;
            for (size_t i = 0; i < length; i++) packed |= (uintptr_t)in->pending[pos + i] << (8 * i);
            pthread_mutex_unlock(&in->lock);
            in->callback(in, MIM_DATA, in->instance, packed, elapsed_ms(&in->started));
            pthread_mutex_lock(&in->lock);
        }
        pos += length;
    }
    memmove(in->pending, in->pending + pos, in->pendingLength - pos);
    in->pendingLength -= pos;
}

static void *watch_input(void *arg)
{
    MidiIn *in = arg;
    unsigned char chunk[4096];
    pthread_mutex_lock(&in->lock);
    while (in->running) {
        int fd = open(in->path, O_RDONLY);
        ssize_t n = 0;
        if (fd >= 0) {
            n = pread(fd, chunk, sizeof chunk, in->offset);
            close(fd);
        }
        if (n > 0) {
            unsigned char *grown = realloc(in->pending, in->pendingLength + (size_t)n);
            if (grown != NULL) {
                in->pending = grown;
                memcpy(in->pending + in->pendingLength, chunk, (size_t)n);
                in->pendingLength += (size_t)n;
                in->offset += n;
                deliver_pending(in);
            }
            continue;
        }
        pthread_mutex_unlock(&in->lock);
        usleep(5000);
        pthread_mutex_lock(&in->lock);
    }
    pthread_mutex_unlock(&in->lock);
    return NULL;
}

static void stop_input(MidiIn *in)
{
    pthread_mutex_lock(&in->lock);
    int wasRunning = in->running;
    in->running = 0;
    pthread_mutex_unlock(&in->lock);
    if (wasRunning) pthread_join(in->thread, NULL);
}

static unsigned int set_prepared(void *handle, MIDIHDR *hdr, int prepared)
{
    if (handle == NULL) return MMSYSERR_INVALHANDLE;
    if (prepared) hdr->dwFlags |= MHDR_PREPARED; else hdr->dwFlags &= ~MHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

/* ---- midiIn ---- */

unsigned int midiInGetNumDevs(void)
{
    return (unsigned int)find_port("in", 0, NULL, 0, NULL);
}

unsigned int midiInGetDevCaps(uintptr_t id, MIDIINCAPS *caps, unsigned int size)
{
    char path[4096];
    (void)size;
    memset(caps, 0, sizeof *caps);
    if (find_port("in", id, path, sizeof path, caps->szPname) < 0) return MMSYSERR_BADDEVICEID;
    return MMSYSERR_NOERROR;
}

unsigned int midiInOpen(MidiIn **handle, uintptr_t id, MidiCallback callback, uintptr_t instance, uint32_t flags)
{
    char path[4096];
    (void)flags;
    *handle = NULL;
    if (find_port("in", id, path, sizeof path, NULL) < 0) return MMSYSERR_BADDEVICEID;
    if (access(path, R_OK) != 0) return MMSYSERR_NODRIVER;
    MidiIn *in = calloc(1, sizeof *in);
    if (in == NULL) return MMSYSERR_NOMEM;
    snprintf(in->path, sizeof in->path, "%s", path);
    in->callback = callback;
    in->instance = instance;
    pthread_mutex_init(&in->lock, NULL);
    *handle = in;
    return MMSYSERR_NOERROR;
}

unsigned int midiInStart(MidiIn *in)
{
    struct stat st;
    if (in == NULL) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&in->lock);
    if (!in->running) {
        /* Only bytes appended from now on are input. */
        in->offset = stat(in->path, &st) == 0 ? st.st_size : 0;
        in->pendingLength = 0;
        clock_gettime(CLOCK_MONOTONIC, &in->started);
        in->running = 1;
        pthread_create(&in->thread, NULL, watch_input, in);
    }
    pthread_mutex_unlock(&in->lock);
    return MMSYSERR_NOERROR;
}

unsigned int midiInStop(MidiIn *in)
{
    if (in == NULL) return MMSYSERR_INVALHANDLE;
    stop_input(in);
    return MMSYSERR_NOERROR;
}

/* Stops input and takes back every queued buffer. */
unsigned int midiInReset(MidiIn *in)
{
    if (in == NULL) return MMSYSERR_INVALHANDLE;
    stop_input(in);
    pthread_mutex_lock(&in->lock);
    for (MIDIHDR *hdr = in->queue; hdr != NULL; hdr = hdr->lpNext)
        hdr->dwFlags = (hdr->dwFlags & ~MHDR_INQUEUE) | MHDR_DONE;
    in->queue = NULL;
    pthread_mutex_unlock(&in->lock);
    return MMSYSERR_NOERROR;
}

unsigned int midiInClose(MidiIn *in)
{
    if (in == NULL) return MMSYSERR_INVALHANDLE;
    stop_input(in);
    pthread_mutex_destroy(&in->lock);
    free(in->pending);
    free(in);
    return MMSYSERR_NOERROR;
}

unsigned int midiInPrepareHeader(MidiIn *in, MIDIHDR *hdr, unsigned int size)
{
    (void)size;
    return set_prepared(in, hdr, 1);
}

unsigned int midiInUnprepareHeader(MidiIn *in, MIDIHDR *hdr, unsigned int size)
{
    (void)size;
    return set_prepared(in, hdr, 0);
}

unsigned int midiInAddBuffer(MidiIn *in, MIDIHDR *hdr, unsigned int size)
{
    (void)size;
    if (in == NULL) return MMSYSERR_INVALHANDLE;
    if (!(hdr->dwFlags & MHDR_PREPARED)) return MIDIERR_UNPREPARED;
    pthread_mutex_lock(&in->lock);
    hdr->dwFlags = (hdr->dwFlags & ~MHDR_DONE) | MHDR_INQUEUE;
    hdr->dwBytesRecorded = 0;
    hdr->lpNext = NULL;
    MIDIHDR **tail = &in->queue;
    while (*tail != NULL) tail = &(*tail)->lpNext;
    *tail = hdr;
    pthread_mutex_unlock(&in->lock);
    return MMSYSERR_NOERROR;
}

/* ---- midiOut ---- */

unsigned int midiOutGetNumDevs(void)
{
    return (unsigned int)find_port("out", 0, NULL, 0, NULL);
}

unsigned int midiOutGetDevCaps(uintptr_t id, MIDIOUTCAPS *caps, unsigned int size)
{
    char path[4096];
    (void)size;
    memset(caps, 0, sizeof *caps);
    if (find_port("out", id, path, sizeof path, caps->szPname) < 0) return MMSYSERR_BADDEVICEID;
    caps->wTechnology = 1; /* MOD_MIDIPORT */
    caps->wChannelMask = 0xFFFF;
    return MMSYSERR_NOERROR;
}

unsigned int midiOutOpen(MidiOut **handle, uintptr_t id, MidiCallback callback, uintptr_t instance, uint32_t flags)
{
    char path[4096];
    (void)callback; (void)instance; (void)flags;
    *handle = NULL;
    if (find_port("out", id, path, sizeof path, NULL) < 0) return MMSYSERR_BADDEVICEID;
    int fd = open(path, O_WRONLY | O_APPEND);
    if (fd < 0) return MMSYSERR_NODRIVER;
    MidiOut *out = calloc(1, sizeof *out);
    if (out == NULL) { close(fd); return MMSYSERR_NOMEM; }
    out->fd = fd;
    *handle = out;
    return MMSYSERR_NOERROR;
}

unsigned int midiOutShortMsg(MidiOut *out, uint32_t message)
{
    unsigned char bytes[3];
    if (out == NULL) return MMSYSERR_INVALHANDLE;
    size_t length = message_length((unsigned char)message);
    if (length == 0) length = 1;
    for (size_t i = 0; i < length; i++) bytes[i] = (unsigned char)(message >> (8 * i));
    return write(out->fd, bytes, length) == (ssize_t)length ? MMSYSERR_NOERROR : MMSYSERR_NODRIVER;
}

unsigned int midiOutLongMsg(MidiOut *out, MIDIHDR *hdr, unsigned int size)
{
    (void)size;
    if (out == NULL) return MMSYSERR_INVALHANDLE;
    if (!(hdr->dwFlags & MHDR_PREPARED)) return MIDIERR_UNPREPARED;
    ssize_t written = write(out->fd, hdr->lpData, hdr->dwBufferLength);
    hdr->dwFlags |= MHDR_DONE;
    return written == (ssize_t)hdr->dwBufferLength ? MMSYSERR_NOERROR : MMSYSERR_NODRIVER;
}

unsigned int midiOutPrepareHeader(MidiOut *out, MIDIHDR *hdr, unsigned int size)
{
    (void)size;
    return set_prepared(out, hdr, 1);
}

unsigned int midiOutUnprepareHeader(MidiOut *out, MIDIHDR *hdr, unsigned int size)
{
    (void)size;
    return set_prepared(out, hdr, 0);
}

unsigned int midiOutReset(MidiOut *out)
{
    return out == NULL ? MMSYSERR_INVALHANDLE : MMSYSERR_NOERROR;
}

unsigned int midiOutClose(MidiOut *out)
{
    if (out == NULL) return MMSYSERR_INVALHANDLE;
    close(out->fd);
    free(out);
    return MMSYSERR_NOERROR;
}
