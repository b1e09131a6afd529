/* Stand-in for kernel32.dll's GetLongPathName, which the program calls in ChangeEnvToLongForm.
 * This host's file system has no 8.3 short names, so the long form of an existing path is that
 * path. '\' is read as '/' to look it up, as MONO_IOMAP=all does for the program's own file calls.
 * Returns the length copied; 0, buffer untouched, when the path does not exist; the size needed,
 * terminator included, when the buffer is too small. Built as libkernel32.so beside CleanUp.exe,
 * where CleanUp.exe.config maps kernel32.dll. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

int32_t GetLongPathName(const char *path, char *longPath, int32_t longPathLength)
{
    struct stat st;
    size_t length = strlen(path);
    char *unixPath = strdup(path);
    int exists;

    for (char *c = unixPath; *c; c++)
        if (*c == '\\')
            *c = '/';
    exists = stat(unixPath, &st) == 0;
    free(unixPath);

    if (!exists)
        return 0;
    if (length + 1 > (size_t) longPathLength)
        return (int32_t) (length + 1);
    memcpy(longPath, path, length + 1);
    return (int32_t) length;
}
