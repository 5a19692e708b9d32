/* Stand-in for Windows' shell32.dll (built as libshell32.so for Mono): SHGetKnownFolderPath
 * always fails, so the caller uses its own fallback folder. */
#include <stdint.h>
#include <stddef.h>

int32_t SHGetKnownFolderPath(const void *folder, uint32_t flags, void *token, void **result)
{
    if (result) *result = NULL;
    return (int32_t)0x80070002u; /* HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) */
}
