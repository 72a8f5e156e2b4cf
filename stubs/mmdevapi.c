/* Stand-in for Windows' audio host (mmdevapi.dll, WASAPI process loopback), so that
 * AppAudioCapture runs under Mono on Linux, where there is neither Windows nor a sound device.
 * The audio that the target process plays is the WAV file named by the environment variable
 * STANDIN_AUDIO (PCM 16-bit or IEEE float 32-bit), played in packets of 10 ms at real-time pace.
 * It converts nothing: IAudioClient.Initialize accepts the file's own format only. */
#include <pthread.h>
#include <signal.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_FAIL ((HRESULT)0x80004005)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define AUDCLNT_E_UNSUPPORTED_FORMAT ((HRESULT)0x88890008)
#define AUDCLNT_S_BUFFER_EMPTY ((HRESULT)0x08890001)
#define AUDCLNT_BUFFERFLAGS_SILENT 0x2

static const GUID IID_IUnknown = {0x00000000, 0x0000, 0x0000, {0xC0, 0, 0, 0, 0, 0, 0, 0x46}};
static const GUID IID_IAudioClient = {0x1CB9AD4C, 0xDBFA, 0x4C32, {0xB1, 0x78, 0xC2, 0xF5, 0x68, 0xA7, 0x03, 0xB2}};
static const GUID IID_IAudioCaptureClient = {0xC8ADBD64, 0xE71E, 0x48A0, {0xA4, 0xDE, 0x18, 0x5C, 0x39, 0x5C, 0xD3, 0x17}};
static const GUID IID_IActivateAudioInterfaceAsyncOperation = {0x72A22D78, 0xCDE4, 0x431D, {0xB8, 0xCC, 0x84, 0x3A, 0x71, 0x19, 0x9B, 0x6D}};

int SetEvent(void *handle); /* kernel32 stand-in */

typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSec; uint16_t blockAlign, bits, extraSize; } WaveFormat;
typedef struct { uint16_t vt, reserved[3]; uint32_t blobSize; uint8_t *blobData; } PropVariant;
typedef struct { int32_t activationType; uint32_t targetProcessId; int32_t mode; } ActivationParams;

/* Every COM object starts with its vtable, then what IUnknown needs. */
typedef struct Object
{
    void **vtable;
    int refs;
    const GUID *iid;
    void (*destroy)(struct Object *self);
} Object;

typedef struct
{
    Object base;
    pthread_mutex_t lock;
    pthread_t player;
    int playing, stopping;
    void *event;
    uint8_t *file, *data;
    WaveFormat format;
    uint32_t frames, packetFrames, played, read;
} AudioClient;

typedef struct { Object base; AudioClient *client; } CaptureClient;
typedef struct { Object base; HRESULT result; Object *client; } Operation;

static uint32_t AddRef(Object *self)
{
    return __atomic_add_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
}

static uint32_t Release(Object *self)
{
    int refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0)
    {
        self->destroy(self);
        free(self);
    }
    return refs;
}

static HRESULT QueryInterface(Object *self, const GUID *iid, void **result)
{
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, self->iid, sizeof(GUID)) != 0)
    {
        *result = NULL;
        return E_NOINTERFACE;
    }
    AddRef(self);
    *result = self;
    return S_OK;
}

static HRESULT NotImplemented(void)
{
    return E_NOTIMPL;
}

static Object *NewObject(size_t size, void **vtable, const GUID *iid, void (*destroy)(Object *))
{
    Object *o = calloc(1, size);
    o->vtable = vtable;
    o->refs = 1;
    o->iid = iid;
    o->destroy = destroy;
    return o;
}

static uint32_t NextPacket(AudioClient *c)
{
    uint32_t queued = c->played - c->read;
    return queued < c->packetFrames ? queued : c->packetFrames;
}

static void *Play(void *arg)
{
    AudioClient *c = arg;
    struct timespec next;
    clock_gettime(CLOCK_MONOTONIC, &next);
    while (!__atomic_load_n(&c->stopping, __ATOMIC_SEQ_CST) && c->played < c->frames)
    {
        next.tv_nsec += 10000000L;
        if (next.tv_nsec >= 1000000000L)
        {
            next.tv_sec++;
            next.tv_nsec -= 1000000000L;
        }
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        pthread_mutex_lock(&c->lock);
        c->played = c->frames - c->played < c->packetFrames ? c->frames : c->played + c->packetFrames;
        pthread_mutex_unlock(&c->lock);
        if (c->event != NULL)
        {
            SetEvent(c->event);
        }
    }
    return NULL;
}

/* Reads the WAV file into c: its format from the "fmt " chunk and its frames from "data". */
static int LoadWave(AudioClient *c, const char *path)
{
    FILE *f = path != NULL ? fopen(path, "rb") : NULL;
    if (f == NULL)
    {
        return 0;
    }
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    c->file = malloc(size > 0 ? size : 1);
    size = size > 0 ? (long)fread(c->file, 1, size, f) : 0;
    fclose(f);
    if (size < 12 || memcmp(c->file, "RIFF", 4) != 0 || memcmp(c->file + 8, "WAVE", 4) != 0)
    {
        return 0;
    }
    int haveFormat = 0;
    for (long at = 12; at + 8 <= size;)
    {
        uint32_t chunkSize;
        memcpy(&chunkSize, c->file + at + 4, 4);
        uint8_t *body = c->file + at + 8;
        if (chunkSize > size - at - 8)
        {
            chunkSize = (uint32_t)(size - at - 8);
        }
        if (memcmp(c->file + at, "fmt ", 4) == 0 && chunkSize >= 16)
        {
            memcpy(&c->format, body, 16);
            haveFormat = c->format.blockAlign > 0;
        }
        else if (memcmp(c->file + at, "data", 4) == 0 && haveFormat)
        {
            c->data = body;
            c->frames = chunkSize / c->format.blockAlign;
            c->packetFrames = c->format.rate / 100;
            return c->packetFrames > 0;
        }
        at += 8 + chunkSize + (chunkSize & 1);
    }
    return 0;
}

static HRESULT Stop(AudioClient *c)
{
    if (c->playing)
    {
        __atomic_store_n(&c->stopping, 1, __ATOMIC_SEQ_CST);
        pthread_join(c->player, NULL);
        c->playing = 0;
    }
    return S_OK;
}

static HRESULT Start(AudioClient *c)
{
    if (!c->playing)
    {
        c->stopping = 0;
        c->playing = pthread_create(&c->player, NULL, Play, c) == 0;
    }
    return c->playing ? S_OK : E_FAIL;
}

static HRESULT Initialize(AudioClient *c, int shareMode, int streamFlags, int64_t bufferDuration,
                          int64_t periodicity, const WaveFormat *format, const GUID *session)
{
    free(c->file);
    c->file = c->data = NULL;
    if (!LoadWave(c, getenv("STANDIN_AUDIO")))
    {
        return E_FAIL;
    }
    if (format->tag != c->format.tag || format->rate != c->format.rate
        || format->channels != c->format.channels || format->bits != c->format.bits)
    {
        return AUDCLNT_E_UNSUPPORTED_FORMAT;
    }
    return S_OK;
}

static HRESULT SetEventHandle(AudioClient *c, void *event)
{
    c->event = event;
    return S_OK;
}

static HRESULT GetNextPacketSize(CaptureClient *self, uint32_t *frames)
{
    pthread_mutex_lock(&self->client->lock);
    *frames = NextPacket(self->client);
    pthread_mutex_unlock(&self->client->lock);
    return S_OK;
}

static HRESULT GetBuffer(CaptureClient *self, uint8_t **data, uint32_t *frames, uint32_t *flags,
                         uint64_t *devicePosition, uint64_t *qpcPosition)
{
    AudioClient *c = self->client;
    pthread_mutex_lock(&c->lock);
    *frames = NextPacket(c);
    *data = *frames > 0 ? c->data + (size_t)c->read * c->format.blockAlign : NULL;
    /* A packet whose bytes are all zero is flagged silent. */
    *flags = *frames > 0 ? AUDCLNT_BUFFERFLAGS_SILENT : 0;
    for (size_t i = 0; *flags != 0 && i < (size_t)*frames * c->format.blockAlign; i++)
    {
        *flags = (*data)[i] == 0 ? *flags : 0;
    }
    *devicePosition = c->read;
    pthread_mutex_unlock(&c->lock);
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *qpcPosition = (uint64_t)now.tv_sec * 10000000u + (uint64_t)now.tv_nsec / 100u;
    return *frames > 0 ? S_OK : AUDCLNT_S_BUFFER_EMPTY;
}

static HRESULT ReleaseBuffer(CaptureClient *self, uint32_t frames)
{
    pthread_mutex_lock(&self->client->lock);
    self->client->read += frames;
    pthread_mutex_unlock(&self->client->lock);
    return S_OK;
}

static void DestroyCaptureClient(Object *self)
{
    Release(&((CaptureClient *)self)->client->base);
}

static void *CaptureClientVtable[] = {
    QueryInterface, AddRef, Release, GetBuffer, ReleaseBuffer, GetNextPacketSize,
};

static HRESULT GetService(AudioClient *c, const GUID *iid, void **service)
{
    if (memcmp(iid, &IID_IAudioCaptureClient, sizeof(GUID)) != 0)
    {
        *service = NULL;
        return E_NOINTERFACE;
    }
    CaptureClient *capture = (CaptureClient *)NewObject(sizeof(CaptureClient), CaptureClientVtable,
                                                        &IID_IAudioCaptureClient, DestroyCaptureClient);
    AddRef(&c->base);
    capture->client = c;
    *service = capture;
    return S_OK;
}

static void DestroyAudioClient(Object *self)
{
    AudioClient *c = (AudioClient *)self;
    Stop(c);
    pthread_mutex_destroy(&c->lock);
    free(c->file);
}

static void *AudioClientVtable[] = {
    QueryInterface, AddRef, Release, Initialize,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    Start, Stop, NotImplemented, SetEventHandle, GetService,
};

static HRESULT GetActivateResult(Operation *self, HRESULT *result, Object **activated)
{
    *result = self->result;
    *activated = self->client;
    if (self->client != NULL)
    {
        AddRef(self->client);
    }
    return S_OK;
}

static void DestroyOperation(Object *self)
{
    Operation *op = (Operation *)self;
    if (op->client != NULL)
    {
        Release(op->client);
    }
}

static void *OperationVtable[] = { QueryInterface, AddRef, Release, GetActivateResult };

/* Activates an IAudioClient that captures the process named in the activation params (a VT_BLOB),
 * and reports the result to the handler's ActivateCompleted (its fourth slot) before returning. */
HRESULT ActivateAudioInterfaceAsync(const uint16_t *device, const GUID *iid, const PropVariant *params,
                                    Object *handler, Object **operation)
{
    const ActivationParams *act = (const ActivationParams *)params->blobData;
    Operation *op = (Operation *)NewObject(sizeof(Operation), OperationVtable,
                                           &IID_IActivateAudioInterfaceAsyncOperation, DestroyOperation);
    if (kill((pid_t)act->targetProcessId, 0) != 0 && errno != EPERM)
    {
        op->result = E_NOTFOUND;
    }
    else
    {
        AudioClient *c = (AudioClient *)NewObject(sizeof(AudioClient), AudioClientVtable,
                                                  &IID_IAudioClient, DestroyAudioClient);
        pthread_mutex_init(&c->lock, NULL);
        op->client = &c->base;
    }
    *operation = &op->base;
    ((HRESULT (*)(Object *, Object *))handler->vtable[3])(handler, &op->base);
    return S_OK;
}
