/* 替代品：Mono 在 Linux 上没有 kernel32，这里用 C 写 FileRW 调用的两个 ini 函数，编译为 libkernel32.so */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

/* 读出整个文件，文件不存在时返回 NULL */
static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *s = malloc(n + 1);
    n = (long)fread(s, 1, n, f);
    s[n] = 0;
    fclose(f);
    return s;
}

/* 去掉首尾空白，返回长度 */
static size_t trim(const char **p, size_t n)
{
    while (n && isspace((unsigned char)**p)) { (*p)++; n--; }
    while (n && isspace((unsigned char)(*p)[n - 1])) n--;
    return n;
}

static int same(const char *a, size_t n, const char *b)
{
    return strlen(b) == n && strncasecmp(a, b, n) == 0;
}

/* 在 text 中找 section 下的 key：返回该行起点，*end 为行尾（含换行），*val 与 *vlen 为值；
   *sec_end 为该节最后一行之后的位置（节不存在时为 NULL） */
static const char *find(const char *text, const char *section, const char *key,
                        const char **end, const char **val, size_t *vlen, const char **sec_end)
{
    int in = 0;
    *sec_end = NULL;
    for (const char *line = text; *line; line = *end)
    {
        const char *nl = strchr(line, '\n');
        *end = nl ? nl + 1 : line + strlen(line);
        const char *p = line;
        size_t n = trim(&p, (size_t)(*end - line));
        if (n && p[0] == '[')
        {
            const char *s = p + 1;
            size_t sn = trim(&s, n > 1 && p[n - 1] == ']' ? n - 2 : n - 1);
            in = same(s, sn, section);
            if (in) *sec_end = *end;
            continue;
        }
        if (!in) continue;
        if (n) *sec_end = *end;
        const char *eq = memchr(p, '=', n);
        if (!eq) continue;
        const char *k = p;
        size_t kn = trim(&k, (size_t)(eq - p));
        if (key && same(k, kn, key))
        {
            *val = eq + 1;
            *vlen = trim(val, (size_t)(p + n - eq - 1));
            return line;
        }
    }
    return NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    const char *v = def ? def : "";
    size_t n = strlen(v);
    char *text = read_all(file);
    const char *end, *sec_end;
    /* 找不到时 v 与 n 不变，仍是默认值 */
    if (text) find(text, section, key, &end, &v, &n, &sec_end);
    if (size <= 0) { free(text); return 0; }
    if (n > (size_t)size - 1) n = (size_t)size - 1;
    memcpy(ret, v, n);
    ret[n] = 0;
    free(text);
    return (int)n;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    char *text = read_all(file);
    if (!text) text = calloc(1, 1);
    const char *end, *val, *sec_end;
    size_t vlen;
    const char *line = find(text, section, key, &end, &val, &vlen, &sec_end);
    FILE *f = fopen(file, "wb");
    if (!f) { free(text); return 0; }
    if (line)
    {
        /* 改写或删除已有的键 */
        fwrite(text, 1, (size_t)(line - text), f);
        if (value) fprintf(f, "%s=%s\n", key, value);
        fputs(end, f);
    }
    else if (sec_end)
    {
        /* 节已有，键加在节的最后 */
        fwrite(text, 1, (size_t)(sec_end - text), f);
        if (sec_end > text && sec_end[-1] != '\n') fputs("\n", f);
        if (value) fprintf(f, "%s=%s\n", key, value);
        fputs(sec_end, f);
    }
    else
    {
        fputs(text, f);
        if (*text && text[strlen(text) - 1] != '\n') fputs("\n", f);
        if (value) fprintf(f, "[%s]\n%s=%s\n", section, key, value);
    }
    fclose(f);
    free(text);
    return 1;
}
