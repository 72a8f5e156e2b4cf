/* Stand-in for Windows' ole32.dll: COM start-up and shut-down for a thread, as AppAudioCapture
 * calls them, so that the program runs under Mono on Linux. */
#include <stdint.h>

#define S_OK 0
#define S_FALSE 1
#define RPC_E_CHANGED_MODE ((int32_t)0x80010106)

static __thread int initCount;
static __thread int threadMode;

int32_t CoInitializeEx(void *reserved, int mode)
{
    if (initCount > 0 && mode != threadMode)
    {
        return RPC_E_CHANGED_MODE;
    }
    threadMode = mode;
    return initCount++ > 0 ? S_FALSE : S_OK;
}

void CoUninitialize(void)
{
    if (initCount > 0)
    {
        initCount--;
    }
}
