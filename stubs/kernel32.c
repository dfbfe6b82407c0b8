/* Stand-in for the two INI calls of Windows' kernel32 that CommonInterface.cs declares
   (GetPrivateProfileString, WritePrivateProfileString), built as libkernel32.so for Mono.
   It does the INI work on the file itself: [section] lines, key=value lines, names matched
   without regard to case. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

/* The section name when line is "[name]", else NULL. */
static char *section_of(char *line)
{
    char *s = trim(line), *close;
    if (*s != '[' || !(close = strchr(s, ']'))) return NULL;
    *close = '\0';
    return trim(s + 1);
}

/* The value when line is "key=value" for the given key, else NULL. */
static char *value_of(char *line, const char *key)
{
    char *eq = strchr(line, '=');
    if (!eq) return NULL;
    *eq = '\0';
    return strcasecmp(trim(line), key) == 0 ? trim(eq + 1) : NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *deVal,
                            char *retVal, int size, const char *filePath)
{
    char line[4096], copy[4096];
    const char *found = deVal ? deVal : "";
    int inSection = 0, n;
    FILE *f;
    if (size <= 0) return 0;
    f = fopen(filePath, "r");
    while (f && fgets(line, sizeof line, f)) {
        char *name, *value;
        strcpy(copy, line);
        if ((name = section_of(copy))) inSection = strcasecmp(name, section) == 0;
        else if (inSection && (value = value_of(line, key))) { found = value; break; }
    }
    n = (int)strlen(found);
    if (n > size - 1) n = size - 1;
    memmove(retVal, found, n);
    retVal[n] = '\0';
    if (f) fclose(f);
    return n;
}

/* Rewrites the file with key=val set in section: the key's line replaced, else the key added
   at the end of the section, else the section added at the end of the file. */
long WritePrivateProfileString(const char *section, const char *key, const char *val,
                               const char *filePath)
{
    char line[4096], copy[4096];
    char *text = NULL;
    size_t len = 0;
    int inSection = 0, done = 0;
    FILE *out = open_memstream(&text, &len), *f = fopen(filePath, "r");
    while (f && fgets(line, sizeof line, f)) {
        char *name;
        strcpy(copy, line);
        if ((name = section_of(copy))) {
            if (inSection && !done) { fprintf(out, "%s=%s\n", key, val); done = 1; }
            inSection = strcasecmp(name, section) == 0;
        } else if (inSection && !done && value_of(strcpy(copy, line), key)) {
            fprintf(out, "%s=%s\n", key, val);
            done = 1;
            continue;
        }
        fputs(line, out);
        if (!strchr(line, '\n')) fputc('\n', out);
    }
    if (f) fclose(f);
    if (!done) {
        if (!inSection) fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, val);
    }
    fclose(out);
    f = fopen(filePath, "w");
    if (f) { fputs(text, f); done = fclose(f) == 0; } else done = 0;
    free(text);
    return done;
}
