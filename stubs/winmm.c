/* Stand-in for Windows' winmm.dll waveOut device: there is no audio device here. A written buffer
 * plays for its length in real time and is then marked done (WHDR_DONE); waveOutReset ends it at
 * once. What each line was given is written as a WAV file into the folder the host names with
 * winmmCaptureTo, so a run can check its volume and pan. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define WHDR_DONE 1
#define WHDR_PREPARED 2
#define WAVERR_BADFORMAT 32

typedef struct {
    int16_t tag, channels;
    int32_t rate, bytesPerSec;
    int16_t blockAlign, bits, cbSize;
} WaveFormat;

typedef struct {
    char *data;
    int32_t length, recorded;
    intptr_t user;
    int32_t flags, loops;
    void *next;
    intptr_t reserved;
} WaveHeader;

typedef struct {
    WaveFormat format;
    WaveHeader *header;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t wake;
    int playing, stop;
} Device;

static char folder[4096];
static int written;

void winmmCaptureTo(const char *path) {
    snprintf(folder, sizeof folder, "%s", path ? path : "");
}

static void capture(const WaveFormat *f, const WaveHeader *h) {
    if (!folder[0]) return;
    char path[4200];
    snprintf(path, sizeof path, "%s/voice_%04d.wav", folder, ++written);
    FILE *out = fopen(path, "wb");
    if (!out) return;
    int32_t riff = 36 + h->length, fmtSize = 16;
    fwrite("RIFF", 1, 4, out); fwrite(&riff, 4, 1, out); fwrite("WAVEfmt ", 1, 8, out);
    fwrite(&fmtSize, 4, 1, out); fwrite(f, 16, 1, out);
    fwrite("data", 1, 4, out); fwrite(&h->length, 4, 1, out); fwrite(h->data, 1, h->length, out);
    fclose(out);
}

static void *play(void *arg) {
    Device *d = arg;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    long long ns = d->format.bytesPerSec > 0 ? (long long)d->header->length * 1000000000LL / d->format.bytesPerSec : 0;
    until.tv_sec += ns / 1000000000LL + (until.tv_nsec + ns % 1000000000LL) / 1000000000LL;
    until.tv_nsec = (until.tv_nsec + ns % 1000000000LL) % 1000000000LL;
    pthread_mutex_lock(&d->lock);
    while (!d->stop && pthread_cond_timedwait(&d->wake, &d->lock, &until) == 0) {}
    d->header->flags |= WHDR_DONE;
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

/* Ends the buffer playing, if any, and marks it done. */
static void finish(Device *d) {
    if (!d->playing) return;
    pthread_mutex_lock(&d->lock);
    d->stop = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    d->playing = 0;
}

int waveOutOpen(Device **handle, int deviceId, const WaveFormat *format, void *callback, void *instance, int flags) {
    if (format->tag != 1 || format->channels < 1 || format->channels > 2 || (format->bits != 8 && format->bits != 16))
        return WAVERR_BADFORMAT;
    Device *d = calloc(1, sizeof *d);
    d->format = *format;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    *handle = d;
    return 0;
}

int waveOutPrepareHeader(Device *d, WaveHeader *h, int size) {
    h->flags = WHDR_PREPARED;
    return 0;
}

int waveOutWrite(Device *d, WaveHeader *h, int size) {
    finish(d);
    d->header = h;
    d->stop = 0;
    h->flags &= ~WHDR_DONE;
    capture(&d->format, h);
    d->playing = pthread_create(&d->thread, NULL, play, d) == 0;
    return 0;
}

int waveOutReset(Device *d) {
    finish(d);
    if (d->header) d->header->flags |= WHDR_DONE;
    return 0;
}

int waveOutUnprepareHeader(Device *d, WaveHeader *h, int size) {
    h->flags &= ~WHDR_PREPARED;
    return 0;
}

int waveOutClose(Device *d) {
    finish(d);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return 0;
}
