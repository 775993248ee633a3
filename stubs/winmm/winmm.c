/* Stand-in for the Windows audio device (winmm waveOut): each opened device writes the 16-bit stereo PCM it is
   given to a WAV file in the folder named by WINMM_OUT (nothing written when unset) and plays its buffers one after
   another in real time: a buffer is marked done once its play time has passed on the clock. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#ifdef _WIN32
#include <process.h>
#define getpid _getpid
#define EXPORT __declspec(dllexport)
#else
#include <unistd.h>
#define EXPORT __attribute__((visibility("default")))
#endif

#define MMSYSERR_NOERROR 0
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM 7
#define MMSYSERR_INVALPARAM 11
#define WAVERR_BADFORMAT 32
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34
#define WHDR_DONE 0x1
#define WHDR_PREPARED 0x2
#define WHDR_INQUEUE 0x10
#define DEVICE_MAGIC 0x57415645u

typedef struct
{
    uint16_t wFormatTag;
    uint16_t nChannels;
    uint32_t nSamplesPerSec;
    uint32_t nAvgBytesPerSec;
    uint16_t nBlockAlign;
    uint16_t wBitsPerSample;
    uint16_t cbSize;
} WAVEFORMATEX;

/* 64-bit WAVEHDR: lpData 0, dwBufferLength 8, dwBytesRecorded 12, dwUser 16, dwFlags 24, dwLoops 28,
   lpNext 32, reserved 40; 48 bytes. */
typedef struct
{
    char *lpData;
    uint32_t dwBufferLength;
    uint32_t dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags;
    uint32_t dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct
{
    uint32_t magic;
    FILE *file;
    uint32_t dataBytes, rate;
    double playedUntil;
} Device;

/* Buffers written and not yet played, over all devices; a player thread marks them done when their time comes. */
typedef struct
{
    Device *device;
    WAVEHDR *hdr;
    double end;
} Queued;

#define QUEUE_MAX 256
static Queued queue[QUEUE_MAX];
static int queued;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t playerOnce = PTHREAD_ONCE_INIT;
static unsigned int opened;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* Marks done and drops the queued buffers of one device (of all when NULL): every one when all is set, else those
   played by now. Called with the lock held. */
static void finish(Device *d, int all)
{
    double t = now();
    for (int i = queued - 1; i >= 0; i--)
        if ((!d || queue[i].device == d) && (all || queue[i].end <= t))
        {
            queue[i].hdr->dwFlags = (queue[i].hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
            queue[i] = queue[--queued];
        }
}

static void *play(void *arg)
{
    struct timespec tick = {0, 2000000};
    for (;;)
    {
        nanosleep(&tick, NULL);
        pthread_mutex_lock(&lock);
        finish(NULL, 0);
        pthread_mutex_unlock(&lock);
    }
    return arg;
}

static void start_player(void)
{
    pthread_t player;
    if (pthread_create(&player, NULL, play, NULL) == 0)
        pthread_detach(player);
}

static void put16(unsigned char *p, uint32_t v) { p[0] = (unsigned char)v; p[1] = (unsigned char)(v >> 8); }
static void put32(unsigned char *p, uint32_t v) { put16(p, v & 0xFFFF); put16(p + 2, v >> 16); }

static Device *device_of(void *hwo)
{
    Device *d = (Device *)hwo;
    return d && d->magic == DEVICE_MAGIC ? d : NULL;
}

static void write_header(FILE *f, uint32_t rate, uint32_t dataBytes)
{
    unsigned char h[44];
    memcpy(h, "RIFF", 4); put32(h + 4, 36 + dataBytes); memcpy(h + 8, "WAVEfmt ", 8);
    put32(h + 16, 16); put16(h + 20, 1); put16(h + 22, 2); put32(h + 24, rate); put32(h + 28, rate * 4);
    put16(h + 32, 4); put16(h + 34, 16); memcpy(h + 36, "data", 4); put32(h + 40, dataBytes);
    fwrite(h, 1, sizeof h, f);
}

EXPORT int waveOutOpen(void **phwo, unsigned int device, const WAVEFORMATEX *fmt, uintptr_t callback, uintptr_t instance, unsigned int flags)
{
    (void)device; (void)callback; (void)instance; (void)flags;
    if (!fmt)
        return MMSYSERR_INVALPARAM;
    if (fmt->wFormatTag != 1 || fmt->nChannels != 2 || fmt->wBitsPerSample != 16 || fmt->nSamplesPerSec == 0)
        return WAVERR_BADFORMAT;
    if (!phwo)
        return MMSYSERR_INVALPARAM;
    Device *d = (Device *)calloc(1, sizeof(Device));
    if (!d)
        return MMSYSERR_INVALPARAM;
    d->magic = DEVICE_MAGIC;
    d->rate = fmt->nSamplesPerSec;
    pthread_once(&playerOnce, start_player);
    const char *dir = getenv("WINMM_OUT");
    if (dir && *dir)
    {
        char path[4096];
        snprintf(path, sizeof path, "%s/waveout_%d_%04u.wav", dir, (int)getpid(), ++opened);
        d->file = fopen(path, "wb");
        if (d->file)
            write_header(d->file, fmt->nSamplesPerSec, 0);
    }
    *phwo = d;
    return MMSYSERR_NOERROR;
}

EXPORT int waveOutPrepareHeader(void *hwo, WAVEHDR *hdr, unsigned int size)
{
    if (!device_of(hwo))
        return MMSYSERR_INVALHANDLE;
    if (!hdr || size < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    hdr->dwFlags = (hdr->dwFlags | WHDR_PREPARED) & ~WHDR_DONE;
    return MMSYSERR_NOERROR;
}

EXPORT int waveOutUnprepareHeader(void *hwo, WAVEHDR *hdr, unsigned int size)
{
    if (!device_of(hwo))
        return MMSYSERR_INVALHANDLE;
    if (!hdr || size < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    if (hdr->dwFlags & WHDR_INQUEUE)
        return WAVERR_STILLPLAYING;
    hdr->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

/* The buffer's bytes go to the file at once (a looped buffer once), with the sizes in the header kept up to date;
   the buffer is queued to play after the device's earlier ones. */
EXPORT int waveOutWrite(void *hwo, WAVEHDR *hdr, unsigned int size)
{
    Device *d = device_of(hwo);
    if (!d)
        return MMSYSERR_INVALHANDLE;
    if (!hdr || size < sizeof(WAVEHDR))
        return MMSYSERR_INVALPARAM;
    if (!(hdr->dwFlags & WHDR_PREPARED))
        return WAVERR_UNPREPARED;
    pthread_mutex_lock(&lock);
    if (queued == QUEUE_MAX)
    {
        pthread_mutex_unlock(&lock);
        return MMSYSERR_NOMEM;
    }
    uint32_t length = hdr->dwBufferLength & ~3u;
    if (d->file && hdr->lpData && length > 0)
    {
        unsigned char sizes[4];
        fwrite(hdr->lpData, 1, length, d->file);
        d->dataBytes += length;
        put32(sizes, 36 + d->dataBytes);
        fseek(d->file, 4, SEEK_SET);
        fwrite(sizes, 1, 4, d->file);
        put32(sizes, d->dataBytes);
        fseek(d->file, 40, SEEK_SET);
        fwrite(sizes, 1, 4, d->file);
        fseek(d->file, 0, SEEK_END);
        fflush(d->file);
    }
    double start = d->playedUntil > now() ? d->playedUntil : now();
    d->playedUntil = start + length / (d->rate * 4.0);
    hdr->dwFlags = (hdr->dwFlags | WHDR_INQUEUE) & ~WHDR_DONE;
    queue[queued++] = (Queued){d, hdr, d->playedUntil};
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

/* Stops playing: every queued buffer of the device is returned done. */
EXPORT int waveOutReset(void *hwo)
{
    Device *d = device_of(hwo);
    if (!d)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&lock);
    finish(d, 1);
    d->playedUntil = 0;
    pthread_mutex_unlock(&lock);
    return MMSYSERR_NOERROR;
}

EXPORT int waveOutClose(void *hwo)
{
    Device *d = device_of(hwo);
    if (!d)
        return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&lock);
    finish(d, 1);
    pthread_mutex_unlock(&lock);
    if (d->file)
        fclose(d->file);
    d->magic = 0;
    free(d);
    return MMSYSERR_NOERROR;
}
