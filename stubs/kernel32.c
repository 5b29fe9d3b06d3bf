/* Stand-in for the two INI calls of Windows' kernel32.dll that IniFile declares
   (WritePrivateProfileString, GetPrivateProfileString), so IniFile runs under Mono on Linux.
   Built into libkernel32.so by the README's test command. It works on the file named:
   [section] headers and key=value lines, names matched ignoring case. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Cuts blanks and line ends from both ends of s, in place. */
static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t')
        s++;
    e = s + strlen(s);
    while (e > s && strchr(" \t\r\n", e[-1]))
        *--e = 0;
    return s;
}

/* Whether the trimmed line is a section header; of the named section when name is not NULL. */
static int is_section(const char *line, const char *name)
{
    size_t n = strlen(line);
    if (n < 2 || line[0] != '[' || line[n - 1] != ']')
        return 0;
    return name == NULL || (strlen(name) == n - 2 && strncasecmp(line + 1, name, n - 2) == 0);
}

/* The value when the trimmed line is key=value for this key, else NULL; cuts the line. */
static char *key_value(char *line, const char *key)
{
    char *eq = strchr(line, '=');
    if (eq == NULL)
        return NULL;
    *eq = 0;
    return strcasecmp(trim(line), key) == 0 ? trim(eq + 1) : NULL;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    char line[4096], work[4096], *text = NULL;
    size_t size = 0;
    int in_section = 0, done = 0;
    FILE *in = fopen(path, "r"), *out = open_memstream(&text, &size);

    while (in != NULL && fgets(line, sizeof line, in) != NULL)
    {
        char *t = trim(strcpy(work, line));
        if (is_section(t, NULL))
        {
            if (in_section && !done)
                done = fprintf(out, "%s=%s\n", key, val) > 0;
            in_section = is_section(t, section);
        }
        else if (in_section && !done && key_value(t, key) != NULL)
        {
            done = fprintf(out, "%s=%s\n", key, val) > 0;
            continue;
        }
        fputs(line, out);
    }
    if (in != NULL)
        fclose(in);
    fflush(out);
    if (size > 0 && text[size - 1] != '\n')
        fputc('\n', out);
    if (!done && !in_section)
        fprintf(out, "[%s]\n", section);
    if (!done)
        fprintf(out, "%s=%s\n", key, val);
    fclose(out);

    FILE *file = fopen(path, "w");
    int ok = file != NULL && fwrite(text, 1, size, file) == size;
    if (file != NULL)
        ok = fclose(file) == 0 && ok;
    free(text);
    return ok;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret, int size, const char *path)
{
    char line[4096];
    const char *value = def != NULL ? def : "";
    int in_section = 0;
    FILE *in = fopen(path, "r");

    while (in != NULL && fgets(line, sizeof line, in) != NULL)
    {
        char *t = trim(line), *v;
        if (is_section(t, NULL))
            in_section = is_section(t, section);
        else if (in_section && (v = key_value(t, key)) != NULL)
        {
            value = v;
            break;
        }
    }
    if (size > 0)
    {
        strncpy(ret, value, size - 1);
        ret[size - 1] = 0;
    }
    if (in != NULL)
        fclose(in);
    return size > 0 ? (int)strlen(ret) : 0;
}
