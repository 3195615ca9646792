/* Stand-in for the two WinINet calls the client makes (InternetQueryOptionW, InternetSetOptionW)
 * and kernel32's GlobalFree, for running the client under Mono on Linux, where there is no
 * WinINet. Mono maps wininet.dll and kernel32.dll's GlobalFree here (client/App.config, <dllmap>).
 * It keeps the current user's per-connection proxy setting (option 75: flags, and the automatic
 * configuration URL) in a file, $HOME/.config/quaratra-wininet, in place of the Windows
 * Internet Settings, so a setting written through it is read back. Other option ids fail as
 * unsupported; the change notifications (37, 39) only succeed. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { uint32_t id; union { uint32_t number; uint16_t *text; struct { uint32_t low, high; } time; } value; } option_t;
typedef struct { uint32_t size; void *connection; uint32_t count; uint32_t error; option_t *options; } option_list_t;

static void store_path(char *path, size_t size, int create) {
    const char *home = getenv("HOME");
    snprintf(path, size, "%s/.config", home ? home : "/tmp");
    if (create) mkdir(path, 0700);
    strncat(path, "/quaratra-wininet", size - strlen(path) - 1);
}

/* The file holds the flags on the first line and the URL, in UTF-8, on the second. */
static void load(uint32_t *flags, char *url, size_t size) {
    char path[4096];
    store_path(path, sizeof path, 0);
    *flags = 1; /* PROXY_TYPE_DIRECT */
    url[0] = 0;
    FILE *file = fopen(path, "r");
    if (!file) return;
    if (fscanf(file, "%u\n", flags) != 1) *flags = 1;
    if (!fgets(url, (int)size, file)) url[0] = 0;
    url[strcspn(url, "\n")] = 0;
    fclose(file);
}

static int save(uint32_t flags, const char *url) {
    char path[4096];
    store_path(path, sizeof path, 1);
    FILE *file = fopen(path, "w");
    if (!file) return 0;
    fprintf(file, "%u\n%s\n", flags, url);
    return fclose(file) == 0;
}

/* URLs here are ASCII (the client's PAC URL is http://127.0.0.1:port/...), so UTF-16 code units
 * below 128 map one to one. */
static uint16_t *widen(const char *text) {
    size_t length = strlen(text);
    uint16_t *wide = malloc((length + 1) * sizeof *wide);
    for (size_t i = 0; i <= length; i++) wide[i] = (unsigned char)text[i];
    return wide;
}

static void narrow(const uint16_t *wide, char *text, size_t size) {
    size_t i = 0;
    for (; wide && wide[i] && i + 1 < size; i++) text[i] = wide[i] < 128 ? (char)wide[i] : '?';
    text[i] = 0;
}

int InternetQueryOptionW(void *handle, uint32_t option, option_list_t *list, uint32_t *length) {
    uint32_t flags;
    char url[2048];
    (void)handle; (void)length;
    if (option != 75 || !list) return 0;
    load(&flags, url, sizeof url);
    for (uint32_t i = 0; i < list->count; i++) {
        option_t *item = &list->options[i];
        if (item->id == 1 || item->id == 10) item->value.number = flags;
        else if (item->id == 4) item->value.text = url[0] ? widen(url) : NULL;
        else { list->error = i; return 0; }
    }
    return 1;
}

int InternetSetOptionW(void *handle, uint32_t option, option_list_t *list, uint32_t length) {
    uint32_t flags;
    char url[2048];
    (void)handle; (void)length;
    if (option == 37 || option == 39) return 1;
    if (option != 75 || !list) return 0;
    load(&flags, url, sizeof url);
    for (uint32_t i = 0; i < list->count; i++) {
        option_t *item = &list->options[i];
        if (item->id == 1 || item->id == 10) flags = item->value.number;
        else if (item->id == 4) narrow(item->value.text, url, sizeof url);
        else { list->error = i; return 0; }
    }
    return save(flags, url);
}

void *GlobalFree(void *memory) {
    free(memory);
    return NULL;
}
