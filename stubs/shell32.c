/* Stand-in for Windows' shell32.dll: only SHChangeNotify, which ProjectFileAssociation.cs calls to
   tell Windows Explorer that the file associations changed. There is no Explorer here, so there is
   nothing to refresh. */
#include <stdint.h>

void SHChangeNotify(uint32_t eventId, uint32_t flags, void *item1, void *item2) {
  (void)eventId; (void)flags; (void)item1; (void)item2;
}
