/*
 * Stand-in for the Windows service control manager's control and device-notification calls
 * (advapi32 RegisterServiceCtrlHandlerEx, user32 RegisterDeviceNotification and
 * UnregisterDeviceNotification), built as the two libraries that Mono looks up for those DLLs.
 * When SCM_CONTROL_PIPE names a path, each line "CONTROL EVENTTYPE" (decimal or 0x hex) written to
 * that FIFO is delivered to the registered handler, as the control manager delivers a control:
 * "11 0x8000" device arrival, "11 0x8004" device removal complete, "1 0" stop, "5 0" shutdown.
 */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

typedef int (*HandlerEx)(int control, int eventType, void *eventData, void *context);

static HandlerEx handler;
static void *handlerContext;
static int handle;

static void *ReadControls(void *path)
{
    char line[128];

    for (;;)
    {
        FILE *pipe = fopen(path, "r");
        if (pipe == NULL)
        {
            /* The runtime interrupts the wait for a writer when the process ends. */
            if (errno != EINTR)
            {
                perror(path);
            }
            return NULL;
        }
        while (fgets(line, sizeof line, pipe) != NULL)
        {
            char *end;
            long control = strtol(line, &end, 0);
            if (end != line)
            {
                handler((int)control, (int)strtol(end, NULL, 0), NULL, handlerContext);
            }
        }
        fclose(pipe);
    }
}

void *RegisterServiceCtrlHandlerEx(const char *name, HandlerEx cbex, void *context)
{
    const char *path = getenv("SCM_CONTROL_PIPE");
    pthread_t thread;

    handler = cbex;
    handlerContext = context;
    if (path != NULL && *path != '\0')
    {
        mkfifo(path, 0600);
        pthread_create(&thread, NULL, ReadControls, (void *)path);
        pthread_detach(thread);
    }
    return &handle;
}

void *RegisterDeviceNotification(void *recipient, void *filter, int flags)
{
    return &handle;
}

void *UnregisterDeviceNotification(void *notification)
{
    return &handle;
}
