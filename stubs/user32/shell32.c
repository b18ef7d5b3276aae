/* Stand-in for the Windows shell's "open a document with its program" (ShellExecute), which
 * Process.Start with UseShellExecute asks for. Mono 6.8 on Linux only starts files that are
 * executable and never reaches its own xdg-open fallback. Loaded with LD_PRELOAD, this lets Mono
 * take an .html file as startable and opens it with xdg-open instead of executing it. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>
#include <unistd.h>

static int IsDocument(const char *path)
{
    size_t length = path ? strlen(path) : 0;
    return length > 5 && strcmp(path + length - 5, ".html") == 0;
}

int access(const char *path, int mode)
{
    int (*next)(const char *, int) = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    return next(path, IsDocument(path) && (mode & X_OK) ? R_OK : mode);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    int (*next)(const char *, char *const[], char *const[]) = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    if (!IsDocument(path)) return next(path, argv, envp);
    char *const open[] = { "xdg-open", (char *)path, NULL };
    return execvpe("xdg-open", open, envp);
}
