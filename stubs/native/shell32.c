/* Stand-in for shell32.dll's CommandLineToArgvW, built as libshell32.so for Mono. It splits a UTF-16
   command line by the Windows rules that GameLaunch.Quote follows: the first token (the program
   name) ends at whitespace or, when quoted, at the next quote; after it, arguments are split at
   spaces and tabs outside quotes, 2n backslashes before a quote give n backslashes and toggle
   quoting, 2n+1 give n backslashes and a literal quote, "" inside quotes gives a literal quote, and
   other backslashes are literal. The result is one malloc block (pointer array, then the strings),
   released with the kernel32 stand-in's LocalFree. */
#include <stdint.h>
#include <stdlib.h>

typedef uint16_t wchar;

static int blank(wchar c) { return c == ' ' || c == '\t'; }

/* Parses line; with out == NULL it only counts. Returns the number of arguments and, through
   characters, the UTF-16 units needed for all of them with their terminators. */
static int split(const wchar *line, wchar **argv, wchar *out, size_t *characters)
{
    const wchar *p = line;
    size_t used = 0;
    int count = 0;
    if (argv) argv[count] = out;
    if (*p == '"') {
        for (p++; *p && *p != '"'; p++) { if (out) out[used] = *p; used++; }
        if (*p == '"') p++;
    } else {
        for (; *p && !blank(*p); p++) { if (out) out[used] = *p; used++; }
    }
    if (out) out[used] = 0;
    used++; count++;
    for (;;) {
        while (blank(*p)) p++;
        if (!*p) break;
        if (argv) argv[count] = out + used;
        int quoted = 0;
        while (*p && (quoted || !blank(*p))) {
            if (*p == '\\') {
                size_t slashes = 0;
                while (*p == '\\') { slashes++; p++; }
                if (*p == '"') {
                    for (size_t i = 0; i < slashes / 2; i++) { if (out) out[used] = '\\'; used++; }
                    if (slashes % 2) { if (out) out[used] = '"'; used++; p++; }
                } else {
                    for (size_t i = 0; i < slashes; i++) { if (out) out[used] = '\\'; used++; }
                }
            } else if (*p == '"') {
                p++;
                if (quoted && *p == '"') { if (out) out[used] = '"'; used++; p++; }
                else quoted = !quoted;
            } else {
                if (out) out[used] = *p;
                used++; p++;
            }
        }
        if (out) out[used] = 0;
        used++; count++;
    }
    *characters = used;
    return count;
}

wchar **CommandLineToArgvW(const wchar *line, int32_t *count)
{
    size_t characters;
    int total = split(line, NULL, NULL, &characters);
    wchar **argv = malloc(sizeof(wchar *) * (total + 1) + sizeof(wchar) * characters);
    if (!argv) { *count = 0; return NULL; }
    split(line, argv, (wchar *)(argv + total + 1), &characters);
    argv[total] = NULL;
    *count = total;
    return argv;
}
