/* Stand-in for the three Windows registry calls that src/Program.cs imports from Advapi32
 * (RegOpenKeyEx, RegQueryValueEx, RegCloseKey), which Mono can't find outside Windows. It answers
 * from the plain text file named by the environment variable REGISTRY_FILE, one value a line:
 * HIVE\key path\value name=data, split at the first '='; an empty value name is the key's default
 * value. Key and value names match without regard to case, as on Windows. Built as
 * libadvapi32.so and libAdvapi32.so, the two spellings that the imports use. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_MORE_DATA 234
#define REG_SZ 1
#define MAX_KEYS 64

/* Handle n names the open key open_keys[n - 1], as "HIVE\key path". */
static char *open_keys[MAX_KEYS];

/* The slot of an open handle, or NULL for a handle that is not open. */
static char **open_key(intptr_t hKey)
{
    return hKey >= 1 && hKey <= MAX_KEYS && open_keys[hKey - 1] ? &open_keys[hKey - 1] : NULL;
}

/* A copy of the data of the first line under key whose value name is name, or of any value right
 * under key when name is NULL; NULL when there is none. */
static char *lookup(const char *key, const char *name)
{
    const char *path = getenv("REGISTRY_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char *line = NULL, *found = NULL;
    size_t size = 0, keylen = strlen(key);
    if (!file)
        return NULL;
    while (!found && getline(&line, &size, file) != -1) {
        char *eq = strchr(line, '=');
        if (!eq || strncasecmp(line, key, keylen) != 0 || line[keylen] != '\\')
            continue;
        *eq = '\0';
        eq[1 + strcspn(eq + 1, "\r\n")] = '\0';
        if (name ? strcasecmp(line + keylen + 1, name) == 0 : strchr(line + keylen + 1, '\\') == NULL)
            found = strdup(eq + 1);
    }
    free(line);
    fclose(file);
    return found;
}

uint32_t RegOpenKeyEx(uintptr_t hKey, const char *lpSubKey, uint32_t ulOptions, int32_t samDesired, intptr_t *phkResult)
{
    const char *hive = hKey == 0x80000001u ? "HKEY_CURRENT_USER" : hKey == 0x80000002u ? "HKEY_LOCAL_MACHINE" : NULL;
    char *key, *data;
    int i;
    *phkResult = 0;
    if (!hive || asprintf(&key, "%s\\%s", hive, lpSubKey) < 0)
        return ERROR_FILE_NOT_FOUND;
    if (!(data = lookup(key, NULL))) {
        free(key);
        return ERROR_FILE_NOT_FOUND;
    }
    free(data);
    for (i = 0; i < MAX_KEYS && open_keys[i]; i++)
        ;
    if (i == MAX_KEYS) {
        free(key);
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    open_keys[i] = key;
    *phkResult = i + 1;
    return 0;
}

int32_t RegQueryValueEx(intptr_t hKey, const char *lpValueName, int32_t lpReserved, uint32_t *lpType, char *lpData, uint32_t *lpcbData)
{
    char **key = open_key(hKey), *data;
    uint32_t length;
    if (!key)
        return ERROR_INVALID_HANDLE;
    if (!(data = lookup(*key, lpValueName)))
        return ERROR_FILE_NOT_FOUND;
    length = strlen(data) + 1;
    if (length > *lpcbData) {
        *lpcbData = length;
        free(data);
        return ERROR_MORE_DATA;
    }
    memcpy(lpData, data, length);
    *lpcbData = length;
    *lpType = REG_SZ;
    free(data);
    return 0;
}

uint32_t RegCloseKey(intptr_t hKey)
{
    char **key = open_key(hKey);
    if (!key)
        return ERROR_INVALID_HANDLE;
    free(*key);
    *key = NULL;
    return 0;
}
