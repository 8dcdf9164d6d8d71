/* Stand-in for kernel32.dll's GetLongPathNameW on Linux, for Motore.Normalizza. Mono resolves
   kernel32.dll entries among the symbols already loaded, so this library is given in LD_PRELOAD.
   Linux has no 8.3 short names: the long form of a path that exists is the path itself. As on
   Windows, a path that does not exist gives 0 and a buffer too small gives the size it needs. */
#include <iconv.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

uint32_t GetLongPathNameW(const uint16_t *breve, uint16_t *lungo, uint32_t capacita)
{
    size_t unita = 0;
    while (breve[unita]) unita++;
    char percorso[4 * 32768];
    char *ingresso = (char *)breve, *uscita = percorso;
    size_t restanti = unita * 2, spazio = sizeof percorso - 1;
    iconv_t conversione = iconv_open("UTF-8", "UTF-16LE");
    if (conversione == (iconv_t)-1) return 0;
    size_t esito = iconv(conversione, &ingresso, &restanti, &uscita, &spazio);
    iconv_close(conversione);
    if (esito == (size_t)-1) return 0;
    *uscita = 0;
    if (access(percorso, F_OK) != 0) return 0;
    if (capacita < unita + 1) return unita + 1;
    memmove(lungo, breve, (unita + 1) * 2);
    return unita;
}
