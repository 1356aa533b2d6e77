/* Stand-in for Windows' WritePrivateProfileString and GetPrivateProfileString (kernel32), for IniFile on Linux. */
#include <ctype.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* One lock for the whole process, held around the whole of each call. IniFile imports "kernel32" and
   "kernel32.dll", two copies of this library with a lock each, so a write replaces the file whole
   (a new file renamed over it): a read never sees it half written. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* A file's contents, split in place into NUL-terminated lines. */
typedef struct
{
    char *data;
    char **lines;
    long count;
} Ini;

/* Loads path into an empty ini; a missing file has no lines. Returns 0 on failure. */
static int ini_load(Ini *ini, const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return errno == ENOENT;
    long size = fseek(f, 0, SEEK_END) == 0 ? ftell(f) : -1;
    rewind(f);
    ini->data = size >= 0 ? malloc(size + 1) : NULL;
    ini->lines = size >= 0 ? malloc((size + 1) * sizeof(char *)) : NULL; /* at most size + 1 lines */
    int ok = ini->data && ini->lines && fread(ini->data, 1, size, f) == (size_t)size;
    fclose(f);
    if (!ok)
        return 0;
    ini->data[size] = '\0';
    for (char *p = ini->data; *p; )
    {
        char *end = p + strcspn(p, "\n");
        char *next = *end ? end + 1 : end;
        *end = '\0';
        if (end > p && end[-1] == '\r')
            end[-1] = '\0';
        ini->lines[ini->count++] = p;
        p = next;
    }
    return 1;
}

/* Returns s without leading blanks and sets *len to its length without trailing blanks. */
static const char *trim(const char *s, size_t *len)
{
    while (*len > 0 && isspace((unsigned char)*s))
    {
        s++;
        (*len)--;
    }
    while (*len > 0 && isspace((unsigned char)s[*len - 1]))
        (*len)--;
    return s;
}

/* Tells whether the first len bytes of s equal name, both trimmed, ignoring ASCII case. */
static int matches(const char *s, size_t len, const char *name)
{
    size_t n = strlen(name);
    s = trim(s, &len);
    name = trim(name, &n);
    for (size_t i = 0; i < n && len == n; i++)
        if (tolower((unsigned char)s[i]) != tolower((unsigned char)name[i]))
            return 0;
    return len == n;
}

/* Finds key in the first section named section. Returns the key's line or -1, and sets
   *sec to the section's header line (or -1) and *last to its last non-blank line. */
static long find(const Ini *ini, const char *section, const char *key, long *sec, long *last)
{
    long at = -1;
    *sec = *last = -1;
    for (long i = 0; i < ini->count; i++)
    {
        const char *line = ini->lines[i], *text = line + strspn(line, " \t");
        const char *close = strchr(line, ']'), *eq = strchr(line, '=');
        if (*text == '[')
        {
            if (*sec >= 0)
                break;
            if (close && matches(text + 1, close - text - 1, section))
                *sec = *last = i;
        }
        else if (*sec >= 0)
        {
            if (at < 0 && eq && matches(line, eq - line, key))
                at = i;
            if (*text)
                *last = i;
        }
    }
    return at;
}

/* Returns a newly allocated UTF-8 copy of a NUL-terminated UTF-16 string (NULL for NULL). */
static char *to_utf8(const uint16_t *s)
{
    static const unsigned char lead[] = { 0x00, 0xC0, 0xE0, 0xF0 };
    size_t n = 0;
    while (s && s[n])
        n++;
    char *out = s ? malloc(n * 3 + 1) : NULL, *p = out;
    for (size_t i = 0; out && i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000)
            c = 0xFFFD; /* unpaired surrogate */
        /* A lead byte, then 6 bits in each of 0 to 3 continuation bytes. */
        int more = c < 0x80 ? 0 : c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
        *p++ = lead[more] | c >> (6 * more);
        while (more-- > 0)
            *p++ = 0x80 | (c >> (6 * more) & 0x3F);
    }
    if (out)
        *p = '\0';
    return out;
}

long WritePrivateProfileString(const uint16_t *section, const uint16_t *key, const uint16_t *val, const uint16_t *file)
{
    char *s = to_utf8(section), *k = to_utf8(key), *v = to_utf8(val), *path = to_utf8(file);
    char *tmp = path ? malloc(strlen(path) + 5) : NULL;
    int ok = 0;
    Ini ini = { NULL, NULL, 0 };
    pthread_mutex_lock(&lock);
    if (s && k && tmp && (v || !val) && ini_load(&ini, path))
    {
        long sec, last, at = find(&ini, s, k, &sec, &last);
        sprintf(tmp, "%s.tmp", path);
        FILE *f = v || at >= 0 ? fopen(tmp, "w") : NULL;
        ok = !v && at < 0; /* deleting a key that isn't there */
        if (f)
        {
            for (long i = 0; i < ini.count; i++)
            {
                if (i != at)
                    fprintf(f, "%s\n", ini.lines[i]);
                if (v && (i == at || (at < 0 && i == last)))
                    fprintf(f, "%s=%s\n", k, v);
            }
            if (v && sec < 0)
                fprintf(f, "[%s]\n%s=%s\n", s, k, v);
            ok = !ferror(f);
            ok = fclose(f) == 0 && ok;
            ok = ok && rename(tmp, path) == 0;
        }
    }
    pthread_mutex_unlock(&lock);
    free(ini.lines);
    free(ini.data);
    free(s);
    free(k);
    free(v);
    free(path);
    free(tmp);
    return ok;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *file)
{
    const char *value = def ? def : "";
    size_t len = strlen(value), n = 0;
    Ini ini = { NULL, NULL, 0 };
    pthread_mutex_lock(&lock);
    if (file && ini_load(&ini, file))
    {
        long sec, last, at = find(&ini, section, key, &sec, &last);
        if (at >= 0)
        {
            value = strchr(ini.lines[at], '=') + 1;
            len = strlen(value);
            value = trim(value, &len);
            if (len >= 2 && value[0] == '"' && value[len - 1] == '"')
            {
                value++;
                len -= 2;
            }
        }
    }
    if (ret && size > 0)
    {
        n = len < (size_t)size - 1 ? len : (size_t)size - 1;
        memcpy(ret, value, n);
        ret[n] = '\0';
    }
    free(ini.lines);
    free(ini.data);
    pthread_mutex_unlock(&lock);
    return (int)n;
}
