/* Stand-in for Windows' kernel32.dll: the events and waits that AppAudioCapture and the audio
 * stand-in (mmdevapi.c) call, on pthreads, so that the program runs under Mono on Linux.
 * A HANDLE here is an Event. */
#include <errno.h>
#include <pthread.h>
#include <stdlib.h>
#include <time.h>

#define WAIT_OBJECT_0 0x00000000u
#define WAIT_TIMEOUT 0x00000102u

typedef struct
{
    pthread_mutex_t lock;
    pthread_cond_t cond;
    int manualReset;
    int signaled;
} Event;

void *CreateEvent(void *attributes, int manualReset, int initialState, const char *name)
{
    Event *e = calloc(1, sizeof(Event));
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&e->cond, &attr);
    pthread_condattr_destroy(&attr);
    pthread_mutex_init(&e->lock, NULL);
    e->manualReset = manualReset;
    e->signaled = initialState;
    return e;
}

int SetEvent(void *handle)
{
    Event *e = handle;
    pthread_mutex_lock(&e->lock);
    e->signaled = 1;
    pthread_cond_broadcast(&e->cond);
    pthread_mutex_unlock(&e->lock);
    return 1;
}

unsigned WaitForSingleObject(void *handle, unsigned milliseconds)
{
    Event *e = handle;
    struct timespec until;
    clock_gettime(CLOCK_MONOTONIC, &until);
    until.tv_sec += milliseconds / 1000;
    until.tv_nsec += (long)(milliseconds % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L)
    {
        until.tv_sec++;
        until.tv_nsec -= 1000000000L;
    }

    pthread_mutex_lock(&e->lock);
    int rc = 0;
    while (!e->signaled && rc != ETIMEDOUT)
    {
        rc = pthread_cond_timedwait(&e->cond, &e->lock, &until);
    }
    unsigned result = e->signaled ? WAIT_OBJECT_0 : WAIT_TIMEOUT;
    if (e->signaled && !e->manualReset)
    {
        e->signaled = 0;
    }
    pthread_mutex_unlock(&e->lock);
    return result;
}

int CloseHandle(void *handle)
{
    Event *e = handle;
    pthread_cond_destroy(&e->cond);
    pthread_mutex_destroy(&e->lock);
    free(e);
    return 1;
}
