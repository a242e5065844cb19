/* Stand-in for Windows' shell32.dll, the host's library that these machines lack: only the two calls
   that ElementsCaches makes. Explorer's setting is kept per user in ~/.shellstate; change notices go to stderr. */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static const uint32_t Masks[] = { 0x00000001, 0x00040000 }, Bits[] = { 0x0001, 0x8000 };

static FILE *OpenSettings(const char *mode)
{
    char path[4096];
    snprintf(path, sizeof path, "%s/.shellstate", getenv("HOME"));
    return fopen(path, mode);
}

void SHGetSetSettings(uint32_t *state, uint32_t mask, int set)
{
    unsigned stored = 0, named = 0;
    FILE *file = OpenSettings("r");
    if (file) { if (fscanf(file, "%x", &stored) != 1) stored = 0; fclose(file); }
    for (int i = 0; i < 2; i++) if (mask & Masks[i]) named |= Bits[i];
    if (!set) { *state = (*state & ~named) | (stored & named); return; }
    if (!(file = OpenSettings("w"))) return;
    fprintf(file, "%x\n", (stored & ~named) | (*state & named));
    fclose(file);
}

void SHChangeNotify(int eventId, uint32_t flags, const uint16_t *item1, const void *item2)
{
    fprintf(stderr, "SHChangeNotify 0x%x", eventId);
    if (flags == 5 && item1)
    {
        char path[16384], *in = (char *)item1, *out = path;
        size_t inLeft = 0, outLeft = sizeof path;
        while (item1[inLeft]) inLeft++;
        inLeft *= 2;
        iconv_t utf8 = iconv_open("UTF-8", "UTF-16LE");
        iconv(utf8, &in, &inLeft, &out, &outLeft);
        iconv_close(utf8);
        fprintf(stderr, " %.*s", (int)(out - path), path);
    }
    fputc('\n', stderr);
}
