/* Browser stand-in (Windows opens a URL in the default browser). Mono 6.8's Process.Start(url) runs
   the file it finds at "<working or PATH folder>/<url>"; its xdg-open fallback is never reached, as
   ShellExecuteEx_internal leaves while ret is still FALSE from the first try. Preloaded into mono
   (LD_PRELOAD), this library makes every such path an executable file, and running one appends
   "browser <url>" to $STANDIN_LOG (standard error when unset) instead of starting a browser. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static const char *url_in(const char *path)
{
    const char *p = path ? strstr(path, "/http") : NULL;
    if (p && (strncmp(p, "/http://", 8) == 0 || strncmp(p, "/https://", 9) == 0))
        return p + 1;
    return NULL;
}

int access(const char *path, int mode)
{
    int (*real)(const char *, int) = dlsym(RTLD_NEXT, "access");
    return url_in(path) ? 0 : real(path, mode);
}

int stat(const char *path, struct stat *buf)
{
    int (*real)(const char *, struct stat *) = dlsym(RTLD_NEXT, "stat");
    if (!url_in(path))
        return real(path, buf);
    memset(buf, 0, sizeof *buf);
    buf->st_mode = S_IFREG | 0755;
    return 0;
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    int (*real)(const char *, char *const[], char *const[]) = dlsym(RTLD_NEXT, "execve");
    const char *url = url_in(path);
    if (!url)
        return real(path, argv, envp);
    const char *logPath = getenv("STANDIN_LOG");
    FILE *log = logPath ? fopen(logPath, "a") : stderr;
    if (log) {
        fprintf(log, "browser %s\n", url);
        fclose(log);
    }
    _exit(0);
}
