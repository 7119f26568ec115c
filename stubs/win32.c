/* Stand-in for the Windows calls of openOfficetab Desktop when it runs under Mono on Linux; not part of the Windows build.
   kernel32: OpenProcess, K32EnumProcessModulesEx, K32GetModuleFileNameEx and CloseHandle answered from /proc/<pid>/maps,
   MoveFileEx by rename(2); user32: CharLowerBuff. Failures set errno, which Mono hands to Marshal.GetLastWin32Error.
   Built as libuser32.so: found by file for user32.dll, and preloaded (LD_PRELOAD) for kernel32.dll. */
#define _GNU_SOURCE
#include <errno.h>
#include <iconv.h>
#include <limits.h>
#include <locale.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <wctype.h>

typedef uint16_t WCHAR;

/* A process handle holds the distinct files that the process maps, its executable first, read once when it is opened. */
typedef struct { size_t count; char **files; } Process;

/* Opens process pid; NULL with errno set when its files can't be read. */
void *OpenProcess(uint32_t rights, int inherit, int pid) {
    char path[64], line[PATH_MAX + 128], exe[PATH_MAX];
    if (pid <= 0) { errno = EINVAL; return NULL; }
    snprintf(path, sizeof path, "/proc/%d/exe", pid);
    ssize_t length = readlink(path, exe, sizeof exe - 1);
    if (length < 0) return NULL;
    exe[length] = 0;
    snprintf(path, sizeof path, "/proc/%d/maps", pid);
    FILE *maps = fopen(path, "r");
    if (!maps) return NULL;
    Process *process = malloc(sizeof *process);
    process->files = malloc(sizeof *process->files);
    process->files[0] = strdup(exe);
    process->count = 1;
    while (fgets(line, sizeof line, maps)) {
        char *file = strchr(line, '/');
        if (!file) continue;
        file[strcspn(file, "\n")] = 0;
        size_t index = 0;
        while (index < process->count && strcmp(process->files[index], file) != 0) index++;
        if (index < process->count) continue;
        process->files = realloc(process->files, (process->count + 1) * sizeof *process->files);
        process->files[process->count++] = strdup(file);
    }
    fclose(maps);
    return process;
}

/* A module's handle is its 1-based index in the list. */
int K32EnumProcessModulesEx(Process *process, void **handles, uint32_t bytes, uint32_t *needed, uint32_t filter) {
    for (size_t index = 0; index < process->count && (index + 1) * sizeof(void *) <= bytes; index++) handles[index] = (void *)(index + 1);
    *needed = (uint32_t)(process->count * sizeof(void *));
    return 1;
}

/* Copies the path as UTF-16, truncated to capacity - 1 characters; returns the characters copied. */
uint32_t K32GetModuleFileNameEx(Process *process, void *module, WCHAR *name, int capacity) {
    size_t index = (size_t)module;
    if (index == 0 || index > process->count || capacity <= 0) { errno = EINVAL; return 0; }
    iconv_t convert = iconv_open("UTF-16LE", "UTF-8");
    char *in = process->files[index - 1], *out = (char *)name;
    size_t left = strlen(in), room = (size_t)(capacity - 1) * sizeof(WCHAR);
    int failed = iconv(convert, &in, &left, &out, &room) == (size_t)-1 && errno != E2BIG;
    iconv_close(convert);
    if (failed) return 0;
    uint32_t length = (uint32_t)((out - (char *)name) / sizeof(WCHAR));
    name[length] = 0;
    return length;
}

int CloseHandle(Process *process) {
    while (process->count > 0) free(process->files[--process->count]);
    free(process->files);
    free(process);
    return 1;
}

/* A UTF-16 string as UTF-8, to be freed; NULL with errno set when it does not convert. */
static char *narrow(const WCHAR *text) {
    size_t length = 0;
    while (text[length]) length++;
    size_t left = length * sizeof(WCHAR), room = length * 3 + 1;
    char *result = malloc(room), *in = (char *)text, *out = result;
    iconv_t convert = iconv_open("UTF-8", "UTF-16LE");
    size_t converted = iconv(convert, &in, &left, &out, &room);
    iconv_close(convert);
    if (converted == (size_t)-1) { free(result); return NULL; }
    *out = 0;
    return result;
}

/* MOVEFILE_REPLACE_EXISTING (1) lets an existing destination be replaced; without it the move is refused. */
int MoveFileEx(const WCHAR *source, const WCHAR *destination, int flags) {
    char *from = narrow(source), *to = narrow(destination);
    int moved = 0;
    if (from && to) {
        if (!(flags & 1) && access(to, F_OK) == 0) errno = EEXIST;
        else moved = rename(from, to) == 0;
    }
    free(from);
    free(to);
    return moved;
}

/* Lowers UTF-16 code units in place by Unicode's simple case mapping; returns the length. */
uint32_t CharLowerBuff(WCHAR *text, uint32_t length) {
    static locale_t unicode;
    if (!unicode) unicode = newlocale(LC_CTYPE_MASK, "C.UTF-8", (locale_t)0);
    for (uint32_t index = 0; index < length; index++)
        if (text[index] < 0xD800 || text[index] > 0xDFFF) text[index] = (WCHAR)(unicode ? towlower_l(text[index], unicode) : towlower(text[index]));
    return length;
}
