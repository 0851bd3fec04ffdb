/* Stand-in for kernel32.dll's AttachConsole and FreeConsole on Linux, where a
   process's console is its standard input, output and error. Built by
   src/UacConsoleServer.csproj into libkernel32.so; App.config maps kernel32.dll onto it. */
#include <fcntl.h>
#include <stdio.h>
#include <unistd.h>

static void take(int from, int fd)
{
    if (from != fd)
    {
        dup2(from, fd);
        close(from);
    }
}

/* The standard streams of process pid become this process's; false if they can't be opened. */
int AttachConsole(int pid)
{
    int flags[3] = { O_RDONLY, O_WRONLY | O_APPEND, O_WRONLY | O_APPEND };
    int opened[3];
    char path[64];

    for (int fd = 0; fd < 3; ++fd)
    {
        snprintf(path, sizeof path, "/proc/%d/fd/%d", pid, fd);
        opened[fd] = open(path, flags[fd]);
        if (opened[fd] < 0)
        {
            while (fd-- > 0)
                close(opened[fd]);
            return 0;
        }
    }
    for (int fd = 0; fd < 3; ++fd)
        take(opened[fd], fd);
    return 1;
}

/* Points the standard streams at /dev/null. */
int FreeConsole(void)
{
    for (int fd = 0; fd < 3; ++fd)
        take(open("/dev/null", O_RDWR), fd);
    return 1;
}
