/* Stand-in for Windows' winhttp.dll and kernel32.dll, for WinHttpProxy under Mono on Linux.
 * gcc builds it as libwinhttp.so and libkernel32.so; Mono finds them on LD_LIBRARY_PATH.
 * The proxy that `netsh winhttp set proxy` stores is taken from the environment variables
 * WINHTTP_PROXY and WINHTTP_PROXY_BYPASS (ASCII text); unset, there is no proxy. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define WINHTTP_ACCESS_TYPE_NO_PROXY 1
#define WINHTTP_ACCESS_TYPE_NAMED_PROXY 3

typedef struct {
    int32_t dwAccessType;
    uint16_t *lpszProxy;
    uint16_t *lpszProxyBypass;
} WINHTTP_PROXY_INFO;

/* A UTF-16 copy of text, allocated as WinHTTP does for the caller to release with GlobalFree. */
static uint16_t *wide(const char *text)
{
    size_t n = strlen(text);
    uint16_t *copy = malloc((n + 1) * sizeof *copy);
    if (copy == NULL)
        return NULL;
    for (size_t i = 0; i <= n; i++)
        copy[i] = (unsigned char)text[i];
    return copy;
}

int32_t WinHttpGetDefaultProxyConfiguration(WINHTTP_PROXY_INFO *info)
{
    const char *proxy = getenv("WINHTTP_PROXY");
    const char *bypass = getenv("WINHTTP_PROXY_BYPASS");
    info->dwAccessType = WINHTTP_ACCESS_TYPE_NO_PROXY;
    info->lpszProxy = NULL;
    info->lpszProxyBypass = NULL;
    if (proxy == NULL || *proxy == '\0')
        return 1;
    info->dwAccessType = WINHTTP_ACCESS_TYPE_NAMED_PROXY;
    info->lpszProxy = wide(proxy);
    if (bypass != NULL && *bypass != '\0')
        info->lpszProxyBypass = wide(bypass);
    return 1;
}

void *GlobalFree(void *mem)
{
    free(mem);
    return NULL;
}
