/*
 * STAND-IN command for acting on drive J: through the Dokan driver stand-in (dokan2.c):
 *   jdrive ls [path] | get <path> <local file> | put <local file> <path> | mkdir <path>
 *          mv <path> <new path> | rm <path> | df
 * Each request goes to the mounted drive's socket and becomes the callbacks Windows would send.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

int main(int argc, char **argv) {
    if (argc < 2) {
        fprintf(stderr, "usage: jdrive ls [path] | get <path> <file> | put <file> <path> | mkdir <path> | mv <path> <new> | rm <path> | df\n");
        return 2;
    }
    char request[12400], local[4096];
    const char *verb = argv[1];
    const char *first = argc > 2 ? argv[2] : (strcmp(verb, "ls") == 0 ? "/" : NULL);
    const char *second = argc > 3 ? argv[3] : NULL;
    /* Local files are passed to the driver as full paths. */
    if (!strcmp(verb, "put") && first && realpath(first, local)) first = local;
    if (!strcmp(verb, "get") && second && second[0] != '/') {
        char cwd[4096];
        if (getcwd(cwd, sizeof cwd)) { snprintf(local, sizeof local, "%s/%s", cwd, second); second = local; }
    }
    if (first && second) snprintf(request, sizeof request, "%s %s\t%s\n", verb, first, second);
    else if (first) snprintf(request, sizeof request, "%s %s\n", verb, first);
    else snprintf(request, sizeof request, "%s\n", verb);
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    const char *named = getenv("JDRIVE_SOCKET");
    if (named && *named) snprintf(address.sun_path, sizeof address.sun_path, "%s", named);
    else snprintf(address.sun_path, sizeof address.sun_path, "/tmp/jdrive-%u.sock", (unsigned)getuid());
    int connection = socket(AF_UNIX, SOCK_STREAM, 0);
    if (connect(connection, (struct sockaddr *)&address, sizeof address)) { perror("jdrive: drive J: is not mounted"); return 1; }
    if (write(connection, request, strlen(request)) < 0) return 1;
    char buffer[4096];
    ssize_t got;
    int failed = 0;
    while ((got = read(connection, buffer, sizeof buffer)) > 0) {
        fwrite(buffer, 1, (size_t)got, stdout);
        buffer[got] = 0;
        char *status = strstr(buffer, "status 0x");
        if (status && strncmp(status, "status 0x00000000", 17) != 0 ) failed = 1;
    }
    close(connection);
    return failed;
}
