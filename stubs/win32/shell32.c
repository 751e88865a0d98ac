/*
 * Stands in for the shell32.dll functions the window calls on Windows:
 * - CommandLineToArgvW: splits a command line by Windows' documented rules (the first word, the
 *   program name, ends at the next quote if it starts with one, else at white space; in the other
 *   words 2n backslashes before a quote give n backslashes and the quote opens or closes quoting,
 *   2n+1 give n backslashes and a literal quote, "" inside quotes gives a literal quote, and
 *   backslashes elsewhere are literal). An empty line gives the running program's path. The words
 *   come back in one block - the pointer array, then the strings - that LocalFree releases.
 * - SHFileOperationW: FO_DELETE with FOF_ALLOWUNDO moves each item into the freedesktop trash
 *   ($XDG_DATA_HOME/Trash or ~/.local/share/Trash: files/ and info/NAME.trashinfo), the Linux
 *   counterpart of the Recycle Bin; anything else is refused with 0x402 (unknown error).
 * - SetCurrentProcessExplicitAppUserModelID: there is no taskbar grouping here; returns S_OK.
 * Strings are UTF-16 (uint16_t units), as .NET passes CharSet.Unicode strings on every system.
 */
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include "utf16.h"

int SetCurrentProcessExplicitAppUserModelID(const uint16_t *id)
{
    (void)id;
    return 0;
}

/* One word is finished: its NUL goes in and the word count grows. */
#define END_WORD() do { *put++ = 0; count++; } while (0)

uint16_t **CommandLineToArgvW(const uint16_t *line, int *argc)
{
    uint16_t self[PATH_MAX];
    if (!line || !*line) {
        /* The running program's path, as Windows gives for an empty line (ASCII/UTF-8 bytes
           widened one by one is enough for a stand-in's own path). */
        char path[PATH_MAX];
        ssize_t got = readlink("/proc/self/exe", path, sizeof path - 1);
        size_t i = 0;
        for (; got > 0 && i < (size_t)got; i++) self[i] = (unsigned char)path[i];
        self[i] = 0;
        line = self;
    }

    size_t length = utf16_length(line);
    /* The words never need more units than the line plus one NUL per word. */
    uint16_t *words = malloc((length * 2 + 2) * sizeof(uint16_t)), *put = words;
    int count = 0;
    const uint16_t *s = line;

    if (*s == '"') {
        for (s++; *s && *s != '"'; ) *put++ = *s++;
        if (*s == '"') s++;
    } else {
        while (*s && *s != ' ' && *s != '\t') *put++ = *s++;
    }
    END_WORD();

    for (;;) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        int quoted = 0;
        while (*s && (quoted || (*s != ' ' && *s != '\t'))) {
            if (*s == '\\') {
                size_t slashes = 0;
                while (*s == '\\') { slashes++; s++; }
                if (*s == '"') {
                    for (size_t i = 0; i < slashes / 2; i++) *put++ = '\\';
                    if (slashes % 2) *put++ = *s++;   /* 2n+1: a literal quote */
                } else {
                    for (size_t i = 0; i < slashes; i++) *put++ = '\\';
                }
            } else if (*s == '"') {
                if (quoted && s[1] == '"') { *put++ = '"'; s += 2; }
                else { quoted = !quoted; s++; }
            } else {
                *put++ = *s++;
            }
        }
        END_WORD();
    }

    size_t units = put - words;
    uint16_t **block = malloc((count + 1) * sizeof(uint16_t *) + units * sizeof(uint16_t));
    uint16_t *strings = (uint16_t *)(block + count + 1);
    memcpy(strings, words, units * sizeof(uint16_t));
    free(words);
    for (int i = 0; i < count; i++) {
        block[i] = strings;
        strings += utf16_length(strings) + 1;
    }
    block[count] = NULL;
    if (argc) *argc = count;
    return block;
}

/* SHFILEOPSTRUCTW as Windows lays it out on x64 (natural alignment). */
typedef struct {
    void *hwnd;
    unsigned int wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    unsigned short fFlags;
    int fAnyOperationsAborted;
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define DE_UNKNOWN 0x402

/* mkdir -p for the trash folders. */
static int make_folders(char *path)
{
    for (char *at = path + 1; *at; at++)
        if (*at == '/') { *at = 0; mkdir(path, 0700); *at = '/'; }
    return mkdir(path, 0700) == 0 || errno == EEXIST ? 0 : -1;
}

/* Windows' answer for what went wrong. */
static int error_code(int error)
{
    return error == ENOENT || error == ENOTDIR ? 2 : error == EACCES || error == EPERM ? 5 : DE_UNKNOWN;
}

/* Moves one file or folder into the trash, with its .trashinfo beside. 0 or a Windows error. */
static int trash_one(const char *item)
{
    char trash[PATH_MAX], files[PATH_MAX], info[PATH_MAX], full[PATH_MAX], parent[PATH_MAX];
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    struct stat seen;

    if (lstat(item, &seen) != 0) return error_code(errno);

    if (data && *data) snprintf(trash, sizeof trash, "%s/Trash", data);
    else snprintf(trash, sizeof trash, "%s/.local/share/Trash", home ? home : "");
    snprintf(files, sizeof files, "%s/files", trash);
    snprintf(info, sizeof info, "%s/info", trash);
    if (make_folders(files) != 0 || make_folders(info) != 0) return error_code(errno);

    /* The absolute path without resolving the item itself (a link is trashed, not its target). */
    snprintf(parent, sizeof parent, "%s", item);
    size_t length = strlen(parent);
    while (length > 1 && parent[length - 1] == '/') parent[--length] = 0;
    char *slash = strrchr(parent, '/');
    const char *name = slash ? slash + 1 : parent;
    char folder[PATH_MAX];
    if (slash == parent) snprintf(folder, sizeof folder, "/");
    else if (slash) { *slash = 0; if (!realpath(parent, folder)) return error_code(errno); *slash = '/'; }
    else if (!getcwd(folder, sizeof folder)) return error_code(errno);
    snprintf(full, sizeof full, "%s/%s", strcmp(folder, "/") ? folder : "", name);

    /* A name not yet taken in info/ (reserved by creating its .trashinfo) nor in files/. */
    char stored[PATH_MAX], record[PATH_MAX + 16], kept[PATH_MAX + 16];
    int file = -1;
    for (int number = 1; file < 0 && number < 10000; number++) {
        if (number == 1) snprintf(stored, sizeof stored, "%s", name);
        else snprintf(stored, sizeof stored, "%s.%d", name, number);
        snprintf(record, sizeof record, "%s/%s.trashinfo", info, stored);
        snprintf(kept, sizeof kept, "%s/%s", files, stored);
        if (lstat(kept, &seen) == 0) continue;
        file = open(record, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (file < 0 && errno != EEXIST) return error_code(errno);
    }
    if (file < 0) return DE_UNKNOWN;

    /* Path= is percent-encoded, every byte but the unreserved ones and '/'. */
    char encoded[PATH_MAX * 3], when[32], *at = encoded;
    for (const unsigned char *c = (const unsigned char *)full; *c; c++) {
        if ((*c >= 'A' && *c <= 'Z') || (*c >= 'a' && *c <= 'z') || (*c >= '0' && *c <= '9') || strchr("-._~/", *c))
            *at++ = *c;
        else at += sprintf(at, "%%%02X", *c);
    }
    *at = 0;
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    dprintf(file, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", encoded, when);
    close(file);

    if (rename(item, kept) == 0) return 0;
    int error = errno;
    if (error == EXDEV) {
        /* Another file system: mv copies and removes, as a desktop's trash does. */
        pid_t child = fork();
        if (child == 0) {
            execlp("mv", "mv", "--", item, kept, (char *)NULL);
            _exit(127);
        }
        int status = 0;
        if (child > 0 && waitpid(child, &status, 0) == child && WIFEXITED(status) && WEXITSTATUS(status) == 0)
            return 0;
    }
    unlink(record);
    return error == EXDEV ? DE_UNKNOWN : error_code(error);
}

int SHFileOperationW(SHFILEOPSTRUCTW *operation)
{
    if (!operation || operation->wFunc != FO_DELETE || !(operation->fFlags & FOF_ALLOWUNDO) || !operation->pFrom)
        return DE_UNKNOWN;
    operation->fAnyOperationsAborted = 0;
    for (const uint16_t *item = operation->pFrom; *item; item += utf16_length(item) + 1) {
        char *path = utf16_to_utf8(item, utf16_length(item));
        int result = trash_one(path);
        free(path);
        if (result != 0) return result;
    }
    return 0;
}
