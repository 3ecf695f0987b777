/* Stand-in for Windows' winmm.dll sound device (the waveOut calls MusicPlayer makes), which this
 * machine lacks. A written buffer is "played": its bytes are appended to the file named by the
 * WINMM_OUT environment variable (dropped when it is unset), and its header is marked done once
 * its playing time has passed on a clock that pause stops and restart resumes. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>
#include <unistd.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WHDR_INQUEUE 16
#define WAVERR_BADFORMAT 32
#define MMSYSERR_INVALPARAM 11
#define QUEUE 64

typedef struct { int16_t wFormatTag, nChannels; int32_t nSamplesPerSec, nAvgBytesPerSec; int16_t nBlockAlign, wBitsPerSample, cbSize; } WAVEFORMATEX;
typedef struct { char *lpData; uint32_t dwBufferLength, dwBytesRecorded; uintptr_t dwUser; uint32_t dwFlags, dwLoops; void *lpNext; uintptr_t reserved; } WAVEHDR;

typedef struct {
    pthread_mutex_t lock;
    pthread_t clock;
    int quit, paused, bytesPerSecond;
    double end, pausedAt;        /* when the last queued buffer finishes; when pause began */
    WAVEHDR *queued[QUEUE];
    double until[QUEUE];
    int count;
    FILE *out;
} Device;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

/* Marks the first n queued buffers done and drops them from the queue. */
static void finish(Device *d, int n)
{
    for (int i = 0; i < n; i++) d->queued[i]->dwFlags = (d->queued[i]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    for (int i = n; i < d->count; i++) { d->queued[i - n] = d->queued[i]; d->until[i - n] = d->until[i]; }
    d->count -= n;
}

static void *run(void *arg)
{
    Device *d = arg;
    while (1)
    {
        pthread_mutex_lock(&d->lock);
        if (d->quit) { pthread_mutex_unlock(&d->lock); return NULL; }
        int n = 0;
        double t = now();
        if (!d->paused) while (n < d->count && d->until[n] <= t) n++;
        finish(d, n);
        pthread_mutex_unlock(&d->lock);
        usleep(2000);
    }
}

int waveOutOpen(void **handle, int deviceId, const WAVEFORMATEX *f, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    if (!handle || !f) return MMSYSERR_INVALPARAM;
    if (f->wFormatTag != 1 || f->nChannels != 2 || f->nSamplesPerSec != 44100 || f->wBitsPerSample != 16) return WAVERR_BADFORMAT;
    Device *d = calloc(1, sizeof *d);
    pthread_mutex_init(&d->lock, NULL);
    d->bytesPerSecond = f->nSamplesPerSec * 4;
    const char *path = getenv("WINMM_OUT");
    d->out = path && *path ? fopen(path, "ab") : NULL;
    pthread_create(&d->clock, NULL, run, d);
    *handle = d;
    return 0;
}

int waveOutPrepareHeader(void *handle, WAVEHDR *h, uint32_t size) { h->dwFlags |= WHDR_PREPARED; return 0; }
int waveOutUnprepareHeader(void *handle, WAVEHDR *h, uint32_t size) { h->dwFlags &= ~WHDR_PREPARED; return 0; }

int waveOutWrite(void *handle, WAVEHDR *h, uint32_t size)
{
    Device *d = handle;
    pthread_mutex_lock(&d->lock);
    if (d->count == QUEUE) { pthread_mutex_unlock(&d->lock); return MMSYSERR_INVALPARAM; }
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    if (d->out) { fwrite(h->lpData, 1, h->dwBufferLength, d->out); fflush(d->out); }
    double t = d->paused ? d->pausedAt : now();
    d->end = (d->end > t ? d->end : t) + (double)h->dwBufferLength / d->bytesPerSecond;
    d->queued[d->count] = h;
    d->until[d->count++] = d->end;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutPause(void *handle)
{
    Device *d = handle;
    pthread_mutex_lock(&d->lock);
    if (!d->paused) { d->paused = 1; d->pausedAt = now(); }
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutRestart(void *handle)
{
    Device *d = handle;
    pthread_mutex_lock(&d->lock);
    if (d->paused)
    {
        /* The clock stood still while paused: every finish time moves on by the pause. */
        double shift = now() - d->pausedAt;
        for (int i = 0; i < d->count; i++) d->until[i] += shift;
        d->end += shift;
        d->paused = 0;
    }
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutReset(void *handle)
{
    Device *d = handle;
    pthread_mutex_lock(&d->lock);
    finish(d, d->count);
    d->end = 0;
    pthread_mutex_unlock(&d->lock);
    return 0;
}

int waveOutClose(void *handle)
{
    Device *d = handle;
    pthread_mutex_lock(&d->lock);
    d->quit = 1;
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->clock, NULL);
    if (d->out) fclose(d->out);
    pthread_mutex_destroy(&d->lock);
    free(d);
    return 0;
}
