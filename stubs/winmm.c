/*
 * winmm.c - a STAND-IN for the Windows audio device (winmm waveOut/waveIn), used only so the
 * players' own C# code (BinauralPlayer, VoicePlayer, VoiceRecorder) runs under Mono on Linux in
 * tests. It is NOT the real winmm: nothing reaches a sound card. Output buffers are consumed and
 * input buffers filled at real-time speed, and header flags change the way winmm changes them.
 *
 * Build (put libwinmm.so beside the assembly; Mono resolves DllImport("winmm.dll") to it):
 *   gcc -shared -fPIC -O2 -Wall -o libwinmm.so stubs/winmm.c -lpthread
 *
 * Environment variables (read at each waveOutOpen / waveInOpen):
 *   ZENVETOR_WAVEOUT_FILE     if set, every consumed output buffer is appended to a PCM WAV file
 *                             at this path. The RIFF sizes are rewritten after every slice, so the
 *                             file is valid while it grows. Each waveOutOpen starts the file anew,
 *                             so set a new path before each device that is to be captured.
 *   ZENVETOR_WAVEIN_FILE      a WAV file whose 'data' chunk is the recorded input (assumed to be in
 *                             the opened format; a mismatching 'fmt ' only draws a warning). After
 *                             its end, and when unset or unreadable, the input is silence.
 *   ZENVETOR_WAVEIN_NODEVICE  non-empty: waveInOpen fails with MMSYSERR_BADDEVICEID (2).
 *
 * Behaviour notes: the callback (e.g. the CALLBACK_EVENT handle) is ignored and never signalled;
 * callers poll WHDR_DONE. Once a header is marked DONE it is never touched again. Time advances
 * only while buffers are queued (and, for waveIn, started): input is never dropped, and the pacing
 * schedule restarts after an underrun. waveInStop takes effect within one ~10 ms slice; a
 * partially filled buffer stays queued and resumes on waveInStart. waveXxxClose with buffers still
 * queued fails with WAVERR_STILLPLAYING (33), as winmm does. Handles are checked against the list
 * of open devices (MMSYSERR_INVALHANDLE = 5 otherwise); a handle must not be closed while another
 * thread is still calling into it.
 */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

/* C# declares this Sequential with Pack=1 (18 bytes, VoicePlayer) or default packing (20 bytes,
 * BinauralPlayer); the field offsets 0,2,4,8,12,14,16 are the same, and only fields are read. */
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

/* C#: IntPtr lpData; int dwBufferLength, dwBytesRecorded; IntPtr dwUser; int dwFlags, dwLoops;
 * IntPtr lpNext, reserved. 48 bytes on LP64: offsets 0, 8, 12, 16, 24, 28, 32, 40. */
typedef struct {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

enum { WHDR_DONE = 0x1, WHDR_PREPARED = 0x2, WHDR_INQUEUE = 0x10, WAVE_FORMAT_QUERY = 0x1 };
enum { MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7, MMSYSERR_INVALPARAM = 11,
       WAVERR_BADFORMAT = 32, WAVERR_STILLPLAYING = 33, WAVERR_UNPREPARED = 34 };

typedef struct node { WAVEHDR *h; struct node *next; } node;

typedef struct dev {
    struct dev *link;            /* list of open devices */
    int in;                      /* 0 = waveOut, 1 = waveIn */
    pthread_mutex_t mu;
    pthread_cond_t cv;           /* CLOCK_MONOTONIC; wakes the worker on write/start/stop/reset/close */
    pthread_t th;
    int quit, started, idle;     /* started: waveIn only (waveOut always runs) */
    unsigned gen;                /* bumped by reset/stop: the worker drops the slice it waits for */
    node *head, *tail;
    uint32_t off;                /* bytes of the head buffer already consumed / filled */
    uint32_t avg, slice;         /* bytes per second; bytes per ~10 ms slice (whole frames) */
    struct timespec base;        /* schedule: the slice ending at byte `done` is due at base + done/avg */
    uint64_t done;
    WAVEFORMATEX fmt;
    FILE *wav; uint64_t wav_bytes;  /* waveOut capture file */
    FILE *src; uint64_t src_left;   /* waveIn source, positioned inside its data chunk */
} dev;

static pthread_mutex_t reg_mu = PTHREAD_MUTEX_INITIALIZER;
static dev *reg;

static dev *lookup(void *hnd, int in)
{
    dev *d;
    pthread_mutex_lock(&reg_mu);
    for (d = reg; d && (d != hnd || d->in != in); d = d->link) {}
    pthread_mutex_unlock(&reg_mu);
    return d;
}

/* The caller polls dwFlags without a lock: publish the other header fields before the flag. */
static void set_flags(WAVEHDR *h, uint32_t f)
{
    atomic_thread_fence(memory_order_release);
    *(volatile uint32_t *)&h->dwFlags = f;
}

static void put16(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; }
static void put32(unsigned char *p, uint32_t v) { put16(p, v); put16(p + 2, v >> 16); }
static uint32_t get16(const unsigned char *p) { return p[0] | (uint32_t)p[1] << 8; }
static uint32_t get32(const unsigned char *p) { return get16(p) | get16(p + 2) << 16; }

static void wav_sizes(dev *d, uint32_t pad)
{
    unsigned char b[4];
    uint32_t n = d->wav_bytes > 0xFFFFFF00u ? 0xFFFFFF00u : (uint32_t)d->wav_bytes;
    put32(b, 36 + n + pad); fseek(d->wav, 4, SEEK_SET); fwrite(b, 1, 4, d->wav);
    put32(b, n); fseek(d->wav, 40, SEEK_SET); fwrite(b, 1, 4, d->wav);
    fseek(d->wav, 0, SEEK_END); fflush(d->wav);
}

static FILE *wav_create(const char *path, const WAVEFORMATEX *f)
{
    unsigned char h[44];
    FILE *fp;
    memcpy(h, "RIFF\0\0\0\0WAVEfmt \20\0\0\0", 20);
    put16(h + 20, 1); put16(h + 22, f->nChannels); put32(h + 24, f->nSamplesPerSec);
    put32(h + 28, f->nAvgBytesPerSec); put16(h + 32, f->nBlockAlign); put16(h + 34, f->wBitsPerSample);
    memcpy(h + 36, "data\0\0\0\0", 8);
    put32(h + 4, 36);
    if ((fp = fopen(path, "wb")) && (fwrite(h, 1, 44, fp) != 44 || fflush(fp))) { fclose(fp); fp = NULL; }
    if (!fp) fprintf(stderr, "winmm stand-in: cannot write %s; output not captured\n", path);
    return fp;
}

static FILE *wav_source(const char *path, const WAVEFORMATEX *f, uint64_t *left)
{
    unsigned char b[16];
    uint32_t n;
    FILE *fp = fopen(path, "rb");
    if (!fp) { fprintf(stderr, "winmm stand-in: cannot read %s; recording silence\n", path); return NULL; }
    if (fread(b, 1, 12, fp) == 12 && !memcmp(b, "RIFF", 4) && !memcmp(b + 8, "WAVE", 4)) {
        while (fread(b, 1, 8, fp) == 8) {
            n = get32(b + 4);
            if (!memcmp(b, "data", 4)) { *left = n; return fp; }
            if (!memcmp(b, "fmt ", 4) && n >= 16) {
                if (fread(b, 1, 16, fp) != 16) break;
                if (get16(b) != 1 || get16(b + 2) != f->nChannels || get32(b + 4) != f->nSamplesPerSec
                    || get16(b + 14) != f->wBitsPerSample)
                    fprintf(stderr, "winmm stand-in: %s is not in the opened format; using its data as is\n", path);
                n -= 16;
            }
            if (fseek(fp, (long)n + (n & 1), SEEK_CUR)) break;
        }
    }
    fprintf(stderr, "winmm stand-in: %s has no WAV data chunk; recording silence\n", path);
    fclose(fp);
    return NULL;
}

static void *worker(void *arg)
{
    dev *d = arg;
    pthread_mutex_lock(&d->mu);
    while (!d->quit) {
        WAVEHDR *h;
        struct timespec t;
        uint64_t ns;
        uint32_t n;
        unsigned gen = d->gen;
        int rc = 0;
        if (!d->head || (d->in && !d->started)) { d->idle = 1; pthread_cond_wait(&d->cv, &d->mu); continue; }
        if (d->idle) { clock_gettime(CLOCK_MONOTONIC, &d->base); d->done = 0; d->idle = 0; }
        h = d->head->h;
        n = h->dwBufferLength > d->off ? h->dwBufferLength - d->off : 0;
        if (n > d->slice) n = d->slice;
        ns = (d->done + n) * 1000000000ull / d->avg;     /* done < avg, so this cannot overflow */
        t.tv_sec = d->base.tv_sec + (time_t)(ns / 1000000000u);
        t.tv_nsec = d->base.tv_nsec + (long)(ns % 1000000000u);
        if (t.tv_nsec >= 1000000000L) { t.tv_sec++; t.tv_nsec -= 1000000000L; }
        while (!d->quit && d->gen == gen && rc != ETIMEDOUT) rc = pthread_cond_timedwait(&d->cv, &d->mu, &t);
        if (d->quit || d->gen != gen) continue;         /* reset/stop/close came first: touch nothing */
        if (d->in) {                                    /* the slice is due: record it ... */
            uint32_t got = 0;
            if (d->src && d->src_left) got = (uint32_t)fread(h->lpData + d->off, 1, d->src_left < n ? d->src_left : n, d->src);
            if (d->src) d->src_left = got ? d->src_left - got : 0;
            memset(h->lpData + d->off + got, 0, n - got);
            h->dwBytesRecorded = d->off + n;
        } else if (d->wav && n) {                       /* ... or play it */
            if (fwrite(h->lpData + d->off, 1, n, d->wav) == n) d->wav_bytes += n;
            wav_sizes(d, 0);
        }
        d->off += n;
        d->done += n;
        if (d->done >= d->avg) { d->base.tv_sec += d->done / d->avg; d->done %= d->avg; }
        if (d->off >= h->dwBufferLength) {
            node *nd = d->head;
            if (!(d->head = nd->next)) d->tail = NULL;
            free(nd);
            d->off = 0;
            set_flags(h, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE);
        }
    }
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

static int open_dev(void **ph, intptr_t id, const WAVEFORMATEX *f, uint32_t flags, int in)
{
    const char *e;
    pthread_condattr_t ca;
    dev *d;
    uint32_t align;
    if (ph) *ph = NULL;
    if (in && (e = getenv("ZENVETOR_WAVEIN_NODEVICE")) && *e) return MMSYSERR_BADDEVICEID;
    if (id != -1 && id != 0 && id != 0xFFFFFFFF) return MMSYSERR_BADDEVICEID;
    if (!f) return MMSYSERR_INVALPARAM;
    align = (uint32_t)f->nChannels * f->wBitsPerSample / 8;
    if (f->wFormatTag != 1 || !f->nChannels || !f->nSamplesPerSec || f->wBitsPerSample % 8
        || !f->wBitsPerSample || f->wBitsPerSample > 32 || f->nBlockAlign != align
        || f->nAvgBytesPerSec != f->nSamplesPerSec * align)
        return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return 0;
    if (!ph) return MMSYSERR_INVALPARAM;
    if (!(d = calloc(1, sizeof *d))) return MMSYSERR_NOMEM;
    d->in = in;
    d->fmt = *f;
    d->avg = f->nAvgBytesPerSec;
    d->slice = d->avg / 100 / align * align;
    if (!d->slice) d->slice = align;
    d->idle = 1;
    if (!in && (e = getenv("ZENVETOR_WAVEOUT_FILE")) && *e) d->wav = wav_create(e, f);
    if (in && (e = getenv("ZENVETOR_WAVEIN_FILE")) && *e) d->src = wav_source(e, f, &d->src_left);
    pthread_mutex_init(&d->mu, NULL);
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    pthread_cond_init(&d->cv, &ca);
    pthread_condattr_destroy(&ca);
    if (pthread_create(&d->th, NULL, worker, d)) {
        if (d->wav) fclose(d->wav);
        if (d->src) fclose(d->src);
        pthread_cond_destroy(&d->cv); pthread_mutex_destroy(&d->mu); free(d);
        return MMSYSERR_NOMEM;
    }
    pthread_mutex_lock(&reg_mu); d->link = reg; reg = d; pthread_mutex_unlock(&reg_mu);
    *ph = d;
    return 0;
}

static int prepare(void *hnd, WAVEHDR *h, uint32_t cb, int in, int on)
{
    dev *d = lookup(hnd, in);
    int rc = 0;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || cb < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->mu);
    if (on) h->dwFlags |= WHDR_PREPARED;
    else if (h->dwFlags & WHDR_INQUEUE) rc = WAVERR_STILLPLAYING;
    else h->dwFlags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->mu);
    return rc;
}

static int enqueue(void *hnd, WAVEHDR *h, uint32_t cb, int in)
{
    dev *d = lookup(hnd, in);
    node *nd;
    int rc = 0;
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!h || cb < sizeof(WAVEHDR)) return MMSYSERR_INVALPARAM;
    if (!(nd = malloc(sizeof *nd))) return MMSYSERR_NOMEM;
    nd->h = h; nd->next = NULL;
    pthread_mutex_lock(&d->mu);
    if (!(h->dwFlags & WHDR_PREPARED)) rc = WAVERR_UNPREPARED;
    else if (h->dwFlags & WHDR_INQUEUE) rc = WAVERR_STILLPLAYING;
    else {
        if (in) h->dwBytesRecorded = 0;
        h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        if (d->tail) d->tail->next = nd; else d->head = nd;
        d->tail = nd; nd = NULL;
        pthread_cond_signal(&d->cv);
    }
    pthread_mutex_unlock(&d->mu);
    free(nd);
    return rc;
}

/* op 0: reset (return every queued header DONE, stop), 1: start, 2: stop. */
static int control(void *hnd, int in, int op)
{
    dev *d = lookup(hnd, in);
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    if (op == 0) {
        while (d->head) {
            node *nd = d->head;
            d->head = nd->next;
            set_flags(nd->h, (nd->h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE);
            free(nd);
        }
        d->tail = NULL; d->off = 0;
    }
    if (op == 1) d->started = 1;
    else { d->started = 0; d->gen++; }
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    return 0;
}

static int close_dev(void *hnd, int in)
{
    dev *d = lookup(hnd, in), **pp;
    if (!d) return MMSYSERR_INVALHANDLE;
    pthread_mutex_lock(&d->mu);
    if (d->head) { pthread_mutex_unlock(&d->mu); return WAVERR_STILLPLAYING; }
    d->quit = 1;
    pthread_cond_broadcast(&d->cv);
    pthread_mutex_unlock(&d->mu);
    pthread_mutex_lock(&reg_mu);
    for (pp = &reg; *pp != d; pp = &(*pp)->link) {}
    *pp = d->link;
    pthread_mutex_unlock(&reg_mu);
    pthread_join(d->th, NULL);
    if (d->wav) {
        uint32_t pad = d->wav_bytes & 1;
        if (pad) fputc(0, d->wav);
        wav_sizes(d, pad);
        fclose(d->wav);
    }
    if (d->src) fclose(d->src);
    pthread_cond_destroy(&d->cv);
    pthread_mutex_destroy(&d->mu);
    free(d);
    return 0;
}

int waveOutOpen(void **phwo, intptr_t uDeviceID, const WAVEFORMATEX *pwfx, uintptr_t dwCallback,
                uintptr_t dwInstance, uint32_t fdwOpen)
{ (void)dwCallback; (void)dwInstance; return open_dev(phwo, uDeviceID, pwfx, fdwOpen, 0); }
int waveOutPrepareHeader(void *hwo, WAVEHDR *pwh, uint32_t cbwh) { return prepare(hwo, pwh, cbwh, 0, 1); }
int waveOutWrite(void *hwo, WAVEHDR *pwh, uint32_t cbwh) { return enqueue(hwo, pwh, cbwh, 0); }
int waveOutUnprepareHeader(void *hwo, WAVEHDR *pwh, uint32_t cbwh) { return prepare(hwo, pwh, cbwh, 0, 0); }
int waveOutReset(void *hwo) { return control(hwo, 0, 0); }
int waveOutClose(void *hwo) { return close_dev(hwo, 0); }

int waveInOpen(void **phwi, intptr_t uDeviceID, const WAVEFORMATEX *pwfx, uintptr_t dwCallback,
               uintptr_t dwInstance, uint32_t fdwOpen)
{ (void)dwCallback; (void)dwInstance; return open_dev(phwi, uDeviceID, pwfx, fdwOpen, 1); }
int waveInPrepareHeader(void *hwi, WAVEHDR *pwh, uint32_t cbwh) { return prepare(hwi, pwh, cbwh, 1, 1); }
int waveInAddBuffer(void *hwi, WAVEHDR *pwh, uint32_t cbwh) { return enqueue(hwi, pwh, cbwh, 1); }
int waveInStart(void *hwi) { return control(hwi, 1, 1); }
int waveInStop(void *hwi) { return control(hwi, 1, 2); }
int waveInReset(void *hwi) { return control(hwi, 1, 0); }
int waveInUnprepareHeader(void *hwi, WAVEHDR *pwh, uint32_t cbwh) { return prepare(hwi, pwh, cbwh, 1, 0); }
int waveInClose(void *hwi) { return close_dev(hwi, 1); }
