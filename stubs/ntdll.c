/* Stand-in for ntdll.dll on Linux: Mono loads libntdll.so for Manutenzione.WindowsModerno.
   RtlGetVersion fills the caller's structure as a Windows 10 host does and returns 0. */
#include <stdint.h>

typedef struct {
    int32_t Size, Major, Minor, Build, Platform;
    uint16_t ServicePack[128];
} Versione;

int32_t RtlGetVersion(Versione *versione)
{
    versione->Major = 10;
    versione->Minor = 0;
    versione->Build = 19045;
    versione->Platform = 2;
    versione->ServicePack[0] = 0;
    return 0;
}
