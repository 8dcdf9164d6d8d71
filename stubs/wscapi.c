/* Stand-in for wscapi.dll on Linux: Mono loads libwscapi.so for Sicurezza and Vulnerabilita.
   No security centre runs here, so every provider is reported as not monitored (health 1). */
#include <stdint.h>

int32_t WscGetSecurityProviderHealth(int32_t providers, int32_t *health)
{
    (void)providers;
    *health = 1;
    return 0;
}
