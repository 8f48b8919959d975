/* Stand-in for kernel32.dll's MoveFileExW, which Mono cannot find on Linux. Preloaded with
 * LD_PRELOAD when the uninstaller runs here. The uninstaller only asks for deletion at the next
 * restart, which has no meaning here, so the call does nothing and reports success. */
#include <stdint.h>

int MoveFileExW(const uint16_t *existing_file, const uint16_t *new_file, uint32_t flags)
{
    (void)existing_file;
    (void)new_file;
    (void)flags;
    return 1;
}
