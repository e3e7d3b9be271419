/* Stand-in for clipboard-shell-test.exe, the self-test's Windows Shell in a separate process (VirtualClipboardTests.ShellPaste):
 * it reads the OLE clipboard that another process published, as Explorer's Paste does, through the socket of the OLE clipboard
 * stand-in (win32.c, OleSetClipboard). `inspect DEST` reads the file list (FileGroupDescriptorW) only; `paste DEST` creates its
 * folders and files in DEST, each file's bytes from FileContents (an IStream per file). Exit code 0 on success; on failure
 * SHELL-ERROR.txt beside DEST says why. The build compiles it with gcc to bin/clipboard-shell-test.exe. */
#include <errno.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/un.h>
#include <unistd.h>
#include <X11/Xlib.h>

static const char *destination;
static int link_fd = -1;

static void fail(const char *format, ...)
{
    char message[1024], path[4096];
    va_list args;
    va_start(args, format);
    vsnprintf(message, sizeof message, format, args);
    va_end(args);
    fprintf(stderr, "clipboard-shell-test: %s\n", message);
    snprintf(path, sizeof path, "%s", destination ? destination : ".");
    char *slash = strrchr(path, '/');
    if (slash && slash[1] == 0) { *slash = 0; slash = strrchr(path, '/'); } /* DEST ending in '/' */
    snprintf(slash ? slash + 1 : path, sizeof path - (slash ? (size_t)(slash + 1 - path) : 0), "SHELL-ERROR.txt");
    FILE *file = fopen(path, "w");
    if (file) { fprintf(file, "%s\n", message); fclose(file); }
    exit(1);
}

static void take(void *data, size_t size)
{
    if (size && recv(link_fd, data, size, MSG_WAITALL) != (ssize_t)size) fail("The clipboard owner closed the connection.");
}

/* IDataObject::GetData (or QueryGetData) of the clipboard's data object; the HGLOBAL's bytes, or an IStream's into `out`. */
static int32_t call(uint32_t op, uint32_t format, uint32_t tymed, int32_t index, char **bytes, uint64_t *size, FILE *out)
{
    uint32_t request[4] = { op, format, tymed, (uint32_t)index };
    int32_t hr;
    if (send(link_fd, request, sizeof request, MSG_NOSIGNAL) != (ssize_t)sizeof request) fail("The clipboard owner closed the connection.");
    take(&hr, sizeof hr);
    if (hr < 0 || op != 'G') return hr;
    take(&tymed, sizeof tymed);
    if (tymed == 1) { /* TYMED_HGLOBAL */
        take(size, sizeof *size);
        if (!(*bytes = malloc(*size + 1))) fail("Out of memory.");
        take(*bytes, *size);
        return hr;
    }
    static char buffer[65536];
    *size = 0;
    for (uint32_t n; take(&n, sizeof n), n > 0; *size += n) {
        if (n > sizeof buffer) fail("Bad stream chunk.");
        take(buffer, n);
        if (fwrite(buffer, 1, n, out) != n) fail("Cannot write a pasted file: %s", strerror(errno));
    }
    take(&hr, sizeof hr);
    return hr;
}

static void make_folders(char *path, int last) /* mkdir -p of path (without its last part unless `last`) */
{
    for (char *c = path + 1; *c; c++)
        if (*c == '/') { *c = 0; if (mkdir(path, 0777) != 0 && errno != EEXIST) fail("Cannot create %s: %s", path, strerror(errno)); *c = '/'; }
    if (last && mkdir(path, 0777) != 0 && errno != EEXIST) fail("Cannot create %s: %s", path, strerror(errno));
}

int main(int argc, char **argv)
{
    if (argc != 3 || (strcmp(argv[1], "inspect") && strcmp(argv[1], "paste"))) { fprintf(stderr, "usage: clipboard-shell-test inspect|paste DEST\n"); return 2; }
    destination = argv[2];
    Display *display = XOpenDisplay(NULL);
    if (!display) fail("No X display: the clipboard belongs to one.");
    uint32_t descriptor = (uint32_t)XInternAtom(display, "FileGroupDescriptorW", False), contents = (uint32_t)XInternAtom(display, "FileContents", False);

    struct sockaddr_un address = { AF_UNIX };
    const char *name = getenv("DISPLAY");
    int n = snprintf(address.sun_path, sizeof address.sun_path, "/tmp/.aldevel-ole-%u/", (unsigned)getuid());
    snprintf(address.sun_path + n, sizeof address.sun_path - n, "%s", name);
    for (char *c = address.sun_path + n; *c; c++) if (*c == '/') *c = '_';
    if ((link_fd = socket(AF_UNIX, SOCK_STREAM, 0)) < 0 || connect(link_fd, (struct sockaddr *)&address, sizeof address) != 0)
        fail("The clipboard holds no data object (%s).", strerror(errno));

    char *list = NULL;
    uint64_t size = 0;
    int32_t hr = call('Q', descriptor, 1, -1, NULL, NULL, NULL);
    if (hr != 0 || (hr = call('G', descriptor, 1, -1, &list, &size, NULL)) < 0) fail("The clipboard has no file list (FileGroupDescriptorW): 0x%08x.", (unsigned)hr);
    uint32_t count = 0;
    if (size >= 4) memcpy(&count, list, 4);
    if (size < 4 || size < 4 + (uint64_t)count * 592) fail("The file list is %llu bytes for %u files.", (unsigned long long)size, count);
    for (uint32_t i = 0; i < count; i++) {
        const uint8_t *item = (const uint8_t *)list + 4 + (size_t)i * 592; /* FILEDESCRIPTORW */
        uint32_t flags, attributes, high, low;
        memcpy(&flags, item, 4); memcpy(&attributes, item + 36, 4); memcpy(&high, item + 64, 4); memcpy(&low, item + 68, 4);
        uint64_t length = (uint64_t)high << 32 | low;
        char relative[1600], *p = relative, path[4096];
        for (int k = 0; k < 260; k++) { /* UTF-16 name -> UTF-8 path, '\' -> '/' */
            uint32_t u = (uint32_t)item[72 + 2 * k] | (uint32_t)item[73 + 2 * k] << 8, low_half = k < 259 ? (uint32_t)item[74 + 2 * k] | (uint32_t)item[75 + 2 * k] << 8 : 0;
            if (!u) break;
            if (u >= 0xD800 && u < 0xDC00 && low_half >= 0xDC00 && low_half < 0xE000) { u = 0x10000 + ((u - 0xD800) << 10) + (low_half - 0xDC00); k++; }
            if (u == '\\') u = '/';
            if (u < 0x80) *p++ = (char)u;
            else if (u < 0x800) { *p++ = (char)(0xC0 | u >> 6); *p++ = (char)(0x80 | (u & 0x3F)); }
            else if (u < 0x10000) { *p++ = (char)(0xE0 | u >> 12); *p++ = (char)(0x80 | (u >> 6 & 0x3F)); *p++ = (char)(0x80 | (u & 0x3F)); }
            else { *p++ = (char)(0xF0 | u >> 18); *p++ = (char)(0x80 | (u >> 12 & 0x3F)); *p++ = (char)(0x80 | (u >> 6 & 0x3F)); *p++ = (char)(0x80 | (u & 0x3F)); }
        }
        *p = 0;
        int folder = (flags & 0x4) && (attributes & 0x10); /* FD_ATTRIBUTES, FILE_ATTRIBUTE_DIRECTORY */
        if (!*relative || relative[0] == '/' || !strcmp(relative, "..") || !strncmp(relative, "../", 3) || strstr(relative, "/../") || (p - relative >= 3 && !strcmp(p - 3, "/..")))
            fail("Refused the name \"%s\": it leaves the destination.", relative);
        printf("%s %s %llu\n", folder ? "folder" : "file", relative, (unsigned long long)length);
        if (!strcmp(argv[1], "inspect")) continue;
        snprintf(path, sizeof path, "%s/%s", destination, relative);
        make_folders(path, folder);
        if (folder) continue;
        FILE *out = fopen(path, "wb");
        if (!out) fail("Cannot create %s: %s", path, strerror(errno));
        uint64_t written = 0;
        if ((hr = call('G', contents, 4 /* TYMED_ISTREAM */, (int32_t)i, NULL, &written, out)) < 0) fail("FileContents of %s: 0x%08x.", relative, (unsigned)hr);
        if (fclose(out) != 0) fail("Cannot write %s: %s", path, strerror(errno));
        if ((flags & 0x40) && written != length) fail("%s: %llu bytes pasted, the file list says %llu.", relative, (unsigned long long)written, (unsigned long long)length);
    }
    free(list);
    close(link_fd);
    XCloseDisplay(display);
    return 0;
}
