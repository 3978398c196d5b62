/* Stand-in for drive C:. Loaded with LD_PRELOAD into mono, it maps every path that contains C:\
   onto the folder named in the environment variable CDRIVE: the rest of the path, with \ turned
   to /, under that folder. It wraps the libc calls that Mono makes on files and folders. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <fcntl.h>
#include <limits.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

/* The mapped path, written into buffer, or path itself when it names nothing on drive C:. */
static const char *map(const char *path, char *buffer)
{
    const char *drive = getenv("CDRIVE");
    const char *rest = path && drive ? strstr(path, "C:\\") : NULL;
    if (!rest)
        return path;
    snprintf(buffer, PATH_MAX, "%s/%s", drive, rest + 3);
    for (char *c = buffer + strlen(drive); *c; c++)
        if (*c == '\\')
            *c = '/';
    return buffer;
}

#define WRAP(type, name, params, args) \
    type name params \
    { \
        static type (*real) params; \
        char buffer[PATH_MAX]; \
        if (!real) \
            real = dlsym(RTLD_NEXT, #name); \
        path = map(path, buffer); \
        return real args; \
    }

WRAP(int, stat, (const char *path, struct stat *status), (path, status))
WRAP(int, stat64, (const char *path, struct stat64 *status), (path, status))
WRAP(int, lstat, (const char *path, struct stat *status), (path, status))
WRAP(int, lstat64, (const char *path, struct stat64 *status), (path, status))
WRAP(int, access, (const char *path, int mode), (path, mode))
WRAP(int, unlink, (const char *path), (path))
WRAP(DIR *, opendir, (const char *path), (path))
WRAP(int, inotify_add_watch, (int fd, const char *path, uint32_t mask), (fd, path, mask))

#define WRAP_OPEN(name) \
    int name(const char *path, int flags, ...) \
    { \
        static int (*real)(const char *, int, ...); \
        char buffer[PATH_MAX]; \
        mode_t mode = 0; \
        if (flags & (O_CREAT | O_TMPFILE)) \
        { \
            va_list rest; \
            va_start(rest, flags); \
            mode = va_arg(rest, mode_t); \
            va_end(rest); \
        } \
        if (!real) \
            real = dlsym(RTLD_NEXT, #name); \
        return real(map(path, buffer), flags, mode); \
    }

WRAP_OPEN(open)
WRAP_OPEN(open64)

/* Windows makes the missing parents of a new folder; Mono takes the whole Windows path for one
   name, so the parents of a folder on drive C: are made here. */
int mkdir(const char *path, mode_t mode)
{
    static int (*real)(const char *, mode_t);
    char buffer[PATH_MAX];
    if (!real)
        real = dlsym(RTLD_NEXT, "mkdir");
    path = map(path, buffer);
    if (path == buffer)
        for (char *c = buffer + strlen(getenv("CDRIVE")) + 1; (c = strchr(c, '/')); *c++ = '/')
        {
            *c = 0;
            real(buffer, 0777);
        }
    return real(path, mode);
}
