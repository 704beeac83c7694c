/*
 * Stand-in for the two kernel32 functions that EvveLor imports (NotificationHelper, IniFile):
 * GetPrivateProfileString and GetPrivateProfileInt, reading a Windows .ini file. Built into
 * libkernel32.so beside EvveLor.dll, which [DllImport("kernel32")] finds there. As on Windows,
 * section and key names are matched ignoring case, '\' is taken as a path separator, and the
 * default is returned when the file, the section or the key is missing.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

/* Copies the value of section/key into value (size bytes); returns 1 when it was found. */
static int find_value(const char *section, const char *key, const char *file_name, char *value, size_t size)
{
    char path[4096], line[4096];
    int in_section = 0, found = 0;
    FILE *file;
    size_t i;

    if (section == NULL || key == NULL || file_name == NULL)
        return 0;
    snprintf(path, sizeof path, "%s", file_name);
    for (i = 0; path[i] != '\0'; i++)
        if (path[i] == '\\')
            path[i] = '/';
    file = fopen(path, "r");
    if (file == NULL)
        return 0;
    while (!found && fgets(line, sizeof line, file) != NULL)
    {
        char *text = trim(line), *equals;
        if (*text == '[')
        {
            char *close = strchr(text, ']');
            if (close != NULL)
                *close = '\0';
            in_section = strcasecmp(trim(text + 1), section) == 0;
        }
        else if (in_section && *text != ';' && (equals = strchr(text, '=')) != NULL)
        {
            *equals = '\0';
            if (strcasecmp(trim(text), key) == 0)
            {
                snprintf(value, size, "%s", trim(equals + 1));
                found = 1;
            }
        }
    }
    fclose(file);
    return found;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *ret_val, int size, const char *file_name)
{
    char value[4096];
    if (size <= 0)
        return 0;
    if (!find_value(section, key, file_name, value, sizeof value))
        snprintf(value, sizeof value, "%s", def != NULL ? def : "");
    snprintf(ret_val, (size_t)size, "%s", value);
    return (int)strlen(ret_val);
}

unsigned int GetPrivateProfileInt(const char *app_name, const char *key_name, int n_default, const char *file_name)
{
    char value[4096];
    if (!find_value(app_name, key_name, file_name, value, sizeof value))
        return (unsigned int)n_default;
    return (unsigned int)strtol(value, NULL, 10);
}
