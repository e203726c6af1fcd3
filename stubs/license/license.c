/*
 * Stand-in for license.dll, the licence checker that pbxmgr loads. It always refuses:
 * local_license_check calls the callback stored by local_license_init with an application code
 * computed from this machine (a hash of its host name) and an empty licence. The two path
 * arguments arrive as byte arrays with no terminating zero and are not read.
 */
#include <stdio.h>
#include <unistd.h>

typedef void (*license_callback)(const char *applicationCode, const char *license);

static license_callback stored_callback;

void local_license_init(const unsigned char *certspath, const unsigned char *logpath, license_callback callback)
{
    (void)certspath;
    (void)logpath;
    stored_callback = callback;
}

void local_license_check(void)
{
    char host[256] = "";
    char code[32];
    unsigned long hash = 5381;
    const char *p;

    gethostname(host, sizeof(host) - 1);
    for (p = host; *p; p++)
    {
        hash = hash * 33 + (unsigned char)*p;
    }
    snprintf(code, sizeof(code), "%08lX", hash & 0xFFFFFFFFUL);
    if (stored_callback)
    {
        stored_callback(code, "");
    }
}
