/* Stand-in for the game ROB RUN (Steam app 4262460), built as "ROB RUN.exe" for running the
 * tweaker off Windows; like the game it is a native program of that name. It shows a window,
 * reads its settings file when it starts and writes it back, as it read it, when it exits: on
 * the window's close box or "quit" on its standard input. The file is where the game keeps it,
 * in the user's local application data (Mono's: $XDG_DATA_HOME or ~/.local/share), as
 * "ROB RUN/settings.json"; a first start writes the game's defaults.
 * "--install DIR" lays out a Steam install at DIR/Steam with a library at DIR/SteamLibrary that
 * holds a copy of this program, and records Steam's path for this user in the registry, which
 * Mono keeps under ~/.mono/registry. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <errno.h>
#include <limits.h>
#include <poll.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static const char *defaults = "{\"cast_shadow_setting\":\"high\",\"render_scale_setting\":1,\"lod_bias_setting\":1,"
    "\"hdr_setting\":true,\"bloom_setting\":true,\"controls\":\"{\\u0022sensitivity\\u0022:1.2}\",\"fov_setting\":90}";

static void mkdirs(const char *path)
{
    char dir[PATH_MAX];
    snprintf(dir, sizeof dir, "%s", path);
    for (char *p = dir + 1; *p; p++)
        if (*p == '/') {
            *p = 0;
            mkdir(dir, 0755);
            *p = '/';
        }
    mkdir(dir, 0755);
}

static char *slurp(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    char *text = calloc(1, n + 1);
    rewind(f);
    if (fread(text, 1, n, f) != (size_t)n)
        text[0] = 0;
    fclose(f);
    return text;
}

static int spill(const char *path, const char *text)
{
    FILE *f = fopen(path, "wb");
    if (!f)
        return -1;
    fputs(text, f);
    return fclose(f);
}

static int install(const char *dir)
{
    char steam[PATH_MAX], library[PATH_MAX], game[PATH_MAX], path[PATH_MAX], text[4 * PATH_MAX];
    char *self = slurp("/proc/self/exe");
    FILE *f;
    snprintf(steam, sizeof steam, "%s/Steam", dir);
    snprintf(library, sizeof library, "%s/SteamLibrary", dir);
    snprintf(game, sizeof game, "%s/steamapps/common/ROB RUN", library);
    snprintf(path, sizeof path, "%s/steamapps", steam);
    mkdirs(path);
    mkdirs(game);
    snprintf(path, sizeof path, "%s/ROB RUN.exe", game);
    struct stat st;
    stat("/proc/self/exe", &st);
    if (!self || !(f = fopen(path, "wb")) || fwrite(self, 1, st.st_size, f) != (size_t)st.st_size || fclose(f))
        return perror(path), 1;
    chmod(path, 0755);
    snprintf(text, sizeof text, "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"%s\"\n\t}\n\t\"1\"\n\t{\n\t\t\"path\"\t\t\"%s\"\n"
             "\t\t\"apps\"\n\t\t{\n\t\t\t\"4262460\"\t\t\"1\"\n\t\t}\n\t}\n}\n", steam, library);
    snprintf(path, sizeof path, "%s/steamapps/libraryfolders.vdf", steam);
    spill(path, text);
    snprintf(path, sizeof path, "%s/steamapps/appmanifest_4262460.acf", library);
    spill(path, "\"AppState\"\n{\n\t\"appid\"\t\t\"4262460\"\n\t\"name\"\t\t\"ROB RUN\"\n\t\"installdir\"\t\t\"ROB RUN\"\n}\n");
    snprintf(path, sizeof path, "%s/.mono/registry/CurrentUser/software/valve/steam", getenv("HOME"));
    mkdirs(path);
    strcat(path, "/values.xml");
    snprintf(text, sizeof text, "<values>\n<value name=\"SteamPath\"\ntype=\"string\">%s</value>\n</values>\n", steam);
    spill(path, text);
    printf("%s/ROB RUN.exe\n", game);
    return 0;
}

int main(int argc, char **argv)
{
    if (argc == 3 && !strcmp(argv[1], "--install"))
        return install(argv[2]);
    char file[PATH_MAX], dir[PATH_MAX];
    const char *data = getenv("XDG_DATA_HOME");
    if (data && *data)
        snprintf(dir, sizeof dir, "%s/ROB RUN", data);
    else
        snprintf(dir, sizeof dir, "%s/.local/share/ROB RUN", getenv("HOME"));
    snprintf(file, sizeof file, "%s/settings.json", dir);
    char *settings = slurp(file);
    if (!settings)
        settings = strdup(defaults);

    Display *d = XOpenDisplay(NULL);
    if (!d)
        return fprintf(stderr, "ROB RUN: no display\n"), 1;
    Window w = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 640, 360, 0, 0, 0x2F7BEA);
    Atom close = XInternAtom(d, "WM_DELETE_WINDOW", False);
    long pid = getpid();
    XStoreName(d, w, "ROB RUN");
    XChangeProperty(d, w, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    XSetWMProtocols(d, w, &close, 1);
    XMapWindow(d, w);
    XFlush(d);

    struct pollfd fds[2] = { { ConnectionNumber(d), POLLIN, 0 }, { 0, POLLIN, 0 } };
    char line[64];
    for (int running = 1; running;) {
        while (running && XPending(d)) {
            XEvent e;
            XNextEvent(d, &e);
            running = !(e.type == ClientMessage && (Atom)e.xclient.data.l[0] == close);
        }
        if (running && poll(fds, 2, -1) > 0 && fds[1].revents) {
            /* Without a terminal (end of input) only the close box ends it. */
            if (!fgets(line, sizeof line, stdin))
                fds[1].fd = -1;
            else if (!strncmp(line, "quit", 4))
                running = 0;
        }
    }
    XCloseDisplay(d);
    mkdirs(dir);
    if (spill(file, settings))
        return perror(file), 1;
    return 0;
}
