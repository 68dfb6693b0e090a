/* Stand-in for the Windows path handling that PomeSche expects: it joins paths with '\'.
 * Mono 6.8 honours MONO_IOMAP only for some calls (opening a file, its times) and not for
 * File.Exists, Directory.Exists, Directory.CreateDirectory or the listing of a folder, so this
 * library, loaded with LD_PRELOAD into mono, turns each '\' into '/' in the paths that reach the
 * C library's file calls. Paths without a '\' pass unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <dirent.h>
#include <fcntl.h>
#include <stdarg.h>
#include <stdio.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <unistd.h>
#include <utime.h>
#include <limits.h>

/* Copies path into buf with '\' turned into '/', or returns path itself when it holds none. */
static const char *map(const char *path, char *buf)
{
    if (path == NULL || strchr(path, '\\') == NULL || strlen(path) >= PATH_MAX)
        return path;
    char *p = buf;
    for (; *path; path++, p++)
        *p = *path == '\\' ? '/' : *path;
    *p = '\0';
    return buf;
}

#define REAL(name) static __typeof__(name) *real; if (!real) real = (__typeof__(name) *)dlsym(RTLD_NEXT, #name)

int stat(const char *path, struct stat *st) { char b[PATH_MAX]; REAL(stat); return real(map(path, b), st); }
int lstat(const char *path, struct stat *st) { char b[PATH_MAX]; REAL(lstat); return real(map(path, b), st); }
int access(const char *path, int mode) { char b[PATH_MAX]; REAL(access); return real(map(path, b), mode); }
int mkdir(const char *path, mode_t mode) { char b[PATH_MAX]; REAL(mkdir); return real(map(path, b), mode); }
int rmdir(const char *path) { char b[PATH_MAX]; REAL(rmdir); return real(map(path, b)); }
int unlink(const char *path) { char b[PATH_MAX]; REAL(unlink); return real(map(path, b)); }
int chmod(const char *path, mode_t mode) { char b[PATH_MAX]; REAL(chmod); return real(map(path, b), mode); }
int utime(const char *path, const struct utimbuf *t) { char b[PATH_MAX]; REAL(utime); return real(map(path, b), t); }
int utimes(const char *path, const struct timeval t[2]) { char b[PATH_MAX]; REAL(utimes); return real(map(path, b), t); }
DIR *opendir(const char *path) { char b[PATH_MAX]; REAL(opendir); return real(map(path, b)); }
FILE *fopen(const char *path, const char *mode) { char b[PATH_MAX]; REAL(fopen); return real(map(path, b), mode); }
ssize_t readlink(const char *path, char *out, size_t size) { char b[PATH_MAX]; REAL(readlink); return real(map(path, b), out, size); }

int rename(const char *from, const char *to)
{
    char b1[PATH_MAX], b2[PATH_MAX];
    REAL(rename);
    return real(map(from, b1), map(to, b2));
}

int open(const char *path, int flags, ...)
{
    char b[PATH_MAX];
    mode_t mode = 0;
    if (flags & (O_CREAT | O_TMPFILE)) {
        va_list ap;
        va_start(ap, flags);
        mode = va_arg(ap, mode_t);
        va_end(ap);
    }
    REAL(open);
    return real(map(path, b), flags, mode);
}
