/* Stand-in for the kernel32.dll profile (INI) calls on Linux: GetPrivateProfileString and
 * WritePrivateProfileString, both declared CharSet.Unicode, so their strings arrive as UTF-16 and
 * the value read goes back as UTF-16. The named file is read and written as UTF-8 text. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    long n;
    char *buf;
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    buf = malloc(n + 1);
    n = (long)fread(buf, 1, n, f);
    buf[n] = 0;
    fclose(f);
    return buf;
}

static char *trim(char *s)
{
    char *e;
    while (*s && isspace((unsigned char)*s))
        s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1]))
        *--e = 0;
    return s;
}

/* Parses one line: returns 1 for "[name]" (name in *a), 2 for "key=value" (*a, *b), 0 else. */
static int parse_line(char *line, char **a, char **b)
{
    char *s = trim(line), *eq;
    if (*s == '[')
    {
        char *end = strchr(s, ']');
        if (!end)
            return 0;
        *end = 0;
        *a = trim(s + 1);
        return 1;
    }
    eq = strchr(s, '=');
    if (!eq || *s == ';')
        return 0;
    *eq = 0;
    *a = trim(s);
    *b = trim(eq + 1);
    return 2;
}

static char *utf16_to_utf8(const uint16_t *w)
{
    size_t len = 0, i = 0;
    char *out, *p;
    if (!w)
        return NULL;
    while (w[len])
        len++;
    out = p = malloc(len * 4 + 1);
    for (i = 0; i < len; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < len)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80)
            *p++ = (char)c;
        else if (c < 0x800)
        {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* Copies the value of key in [section] (def when missing) into ret as UTF-16, at most size - 1
 * characters and a terminating 0; returns the characters copied. */
int GetPrivateProfileString(const uint16_t *wsection, const uint16_t *wkey, const uint16_t *wdef, uint16_t *ret, int size, const uint16_t *wfile)
{
    char *section = utf16_to_utf8(wsection), *key = utf16_to_utf8(wkey), *def = utf16_to_utf8(wdef);
    char *file = utf16_to_utf8(wfile), *text = file ? read_all(file) : NULL, *line, *save = NULL, *a, *b;
    const unsigned char *p;
    const char *found = def ? def : "";
    int in_section = 0, n = 0;
    if (text && section && key)
    {
        for (line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save))
        {
            int kind = parse_line(line, &a, &b);
            if (kind == 1)
                in_section = strcasecmp(a, section) == 0;
            else if (kind == 2 && in_section && strcasecmp(a, key) == 0)
            {
                found = b;
                break;
            }
        }
    }
    for (p = (const unsigned char *)found; size > 0 && *p && n < size - 1; n++)
    {
        uint32_t c = *p++;
        if (c >= 0xF0)
            c = ((c & 0x07) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F), p += 3;
        else if (c >= 0xE0)
            c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F), p += 2;
        else if (c >= 0xC0)
            c = ((c & 0x1F) << 6) | (p[0] & 0x3F), p += 1;
        if (c >= 0x10000)
        {
            if (n >= size - 2)
                break;
            ret[n++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            c = 0xDC00 + ((c - 0x10000) & 0x3FF);
        }
        ret[n] = (uint16_t)c;
    }
    if (size > 0)
        ret[n] = 0;
    free(text);
    free(section);
    free(key);
    free(def);
    free(file);
    return n;
}

/* Sets key=val in [section], adding the section or key when missing; a NULL val deletes the key
 * and a NULL key deletes the section. Returns nonzero on success. */
int WritePrivateProfileString(const uint16_t *wsection, const uint16_t *wkey, const uint16_t *wval, const uint16_t *wfile)
{
    char *section = utf16_to_utf8(wsection), *key = utf16_to_utf8(wkey), *val = utf16_to_utf8(wval);
    char *file = utf16_to_utf8(wfile), *text, *line, *save = NULL, *a, *b, *copy;
    FILE *out;
    int in_section = 0, done = 0, ok = 0;
    size_t cap;
    if (!section || !file)
        goto end;
    text = read_all(file);
    if (!text)
        text = calloc(1, 1);
    cap = strlen(text) + 1;
    out = fopen(file, "wb");
    if (!out)
    {
        free(text);
        goto end;
    }
    for (line = strtok_r(text, "\n", &save); line; line = strtok_r(NULL, "\n", &save))
    {
        int kind;
        copy = malloc(cap);
        strcpy(copy, line);
        kind = parse_line(copy, &a, &b);
        if (kind == 1)
        {
            if (in_section && !done && key && val)
            {
                fprintf(out, "%s=%s\n", key, val);
                done = 1;
            }
            in_section = strcasecmp(a, section) == 0;
        }
        if (in_section && (!key || (kind == 2 && strcasecmp(a, key) == 0)))
        {
            if (kind == 2 && key && val && !done)
            {
                fprintf(out, "%s=%s\n", key, val);
                done = 1;
            }
            free(copy);
            continue;
        }
        free(copy);
        fprintf(out, "%s\n", line);
    }
    if (key && val && !done)
    {
        if (!in_section)
            fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, val);
    }
    fclose(out);
    free(text);
    ok = 1;
end:
    free(section);
    free(key);
    free(val);
    free(file);
    return ok;
}
