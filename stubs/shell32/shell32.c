/* Stand-in for the Windows shell's SHFileOperation (shell32.dll), for Mono on Linux: Mono loads
 * this as libshell32.so for [DllImport("shell32.dll")]. It carries out FO_MOVE, FO_COPY,
 * FO_DELETE and FO_RENAME of files and folders on this file system and shows no dialog.
 * FO_COPY and FO_MOVE onto an existing folder put the item inside it; otherwise the destination
 * is the new name. FO_RENAME fails if the destination exists. With FOF_ALLOWUNDO a delete moves
 * the item into ~/.local/share/Trash/files. Returns 0 on success, an errno value on failure. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

enum { FO_MOVE = 1, FO_COPY, FO_DELETE, FO_RENAME, FOF_ALLOWUNDO = 0x40 };

/* SHFILEOPSTRUCT as ShellProvider marshals it (Sequential, CharSet.Unicode). */
typedef struct
{
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    int32_t hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCT;

/* Converts one UTF-16 list item to a UTF-8 path with '/' separators and no trailing '/'.
 * Returns the next item, or NULL at the end of the list. */
static const uint16_t *item(const uint16_t *s, char *out)
{
    char *o = out, *end = out + PATH_MAX - 4;
    if (!s || !*s)
        return NULL;
    for (; *s && o < end; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c == '\\')
            c = '/';
        if (c < 0x80)
            *o++ = c;
        else if (c < 0x800)
            *o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 0x3F);
        else if (c < 0x10000)
            *o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
        else
            *o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 0x3F), *o++ = 0x80 | (c >> 6 & 0x3F), *o++ = 0x80 | (c & 0x3F);
    }
    while (o > out + 1 && o[-1] == '/')
        o--;
    *o = 0;
    while (*s)
        s++;
    return s + 1;
}

static int copy(const char *from, const char *to)
{
    struct stat st;
    char a[PATH_MAX], b[PATH_MAX], buf[65536];
    ssize_t n = 0;
    int r = 0;
    if (stat(from, &st))
        return -1;
    if (S_ISDIR(st.st_mode))
    {
        DIR *d;
        struct dirent *e;
        if ((mkdir(to, st.st_mode & 0777) && errno != EEXIST) || !(d = opendir(from)))
            return -1;
        while (!r && (e = readdir(d)))
        {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
                continue;
            snprintf(a, sizeof a, "%s/%s", from, e->d_name);
            snprintf(b, sizeof b, "%s/%s", to, e->d_name);
            r = copy(a, b);
        }
        closedir(d);
        return r;
    }
    int in = open(from, O_RDONLY), out = in < 0 ? -1 : open(to, O_WRONLY | O_CREAT | O_TRUNC, st.st_mode & 0777);
    while (out >= 0 && (n = read(in, buf, sizeof buf)) > 0)
        if (write(out, buf, n) != n)
            n = -1, r = -1;
    if (in >= 0)
        close(in);
    if (out < 0 || close(out) || n < 0)
        r = -1;
    return r;
}

static int unlink_cb(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    return remove(path);
}

static int removeall(const char *path)
{
    return nftw(path, unlink_cb, 16, FTW_DEPTH | FTW_PHYS);
}

/* rename(), or copy and remove when the destination is on another file system. */
static int move(const char *from, const char *to)
{
    if (!rename(from, to))
        return 0;
    if (errno != EXDEV || copy(from, to))
        return -1;
    return removeall(from);
}

/* Moves the item into the trash folder, under a free name. */
static int trash(const char *path)
{
    char dir[PATH_MAX], to[PATH_MAX];
    const char *home = getenv("HOME"), *name = strrchr(path, '/');
    struct stat st;
    snprintf(dir, sizeof dir, "%s/.local/share/Trash/files", home ? home : "");
    for (char *p = dir + 1; (p = strchr(p, '/')); *p++ = '/')
    {
        *p = 0;
        mkdir(dir, 0700);
    }
    mkdir(dir, 0700);
    name = name ? name + 1 : path;
    snprintf(to, sizeof to, "%s/%s", dir, name);
    for (int i = 2; !lstat(to, &st); i++)
        snprintf(to, sizeof to, "%s/%s.%d", dir, name, i);
    return move(path, to);
}

int SHFileOperation(SHFILEOPSTRUCT *op)
{
    char from[PATH_MAX], to[PATH_MAX], dest[PATH_MAX];
    const uint16_t *p;
    struct stat st;
    int r = 0;
    /* Nothing is done unless every source exists. */
    for (p = item(op->pFrom, from); p; p = item(p, from))
        if (lstat(from, &st))
            return errno ? errno : -1;
    if (op->wFunc != FO_DELETE && (!item(op->pTo, to) || !*to))
        return EINVAL;
    for (p = item(op->pFrom, from); p && !r; p = item(p, from))
    {
        const char *name = strrchr(from, '/');
        snprintf(dest, sizeof dest, "%s/%s", to, name ? name + 1 : from);
        if (op->wFunc != FO_RENAME && op->wFunc != FO_DELETE && (stat(to, &st) || !S_ISDIR(st.st_mode)))
            strcpy(dest, to);
        switch (op->wFunc)
        {
        case FO_MOVE: r = move(from, dest); break;
        case FO_COPY: r = copy(from, dest); break;
        case FO_RENAME: r = lstat(to, &st) ? rename(from, to) : (errno = EEXIST, -1); break;
        case FO_DELETE: r = op->fFlags & FOF_ALLOWUNDO ? trash(from) : removeall(from); break;
        default: errno = EINVAL; r = -1;
        }
    }
    return r ? (errno ? errno : -1) : 0;
}
