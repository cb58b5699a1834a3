/*
 * Stand-in for Windows' wininet URL cache: only the entry points that CookieHelper declares. The
 * user's URL cache is the text file that the environment variable URL_CACHE_FILE names, one URL
 * a line (no file: an empty cache). There are no cache groups. Errors are set in errno, which
 * Marshal.GetLastWin32Error() reads.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ENTRY_STRUCT_SIZE 80 /* INTERNET_CACHE_ENTRY_INFOA as CookieHelper lays it out */

typedef struct {
    char **urls;
    int count;
    int next;
} enumeration;

/* Reads the cache's lines; returns their count. */
static int read_cache(char ***urls)
{
    const char *path = getenv("URL_CACHE_FILE");
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[4096];
    int count = 0;
    *urls = NULL;
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = '\0';
        if (line[0] == '\0')
            continue;
        *urls = realloc(*urls, (count + 1) * sizeof(char *));
        (*urls)[count++] = strdup(line);
    }
    if (f)
        fclose(f);
    return count;
}

void *FindFirstUrlCacheGroup(int flags, int filter, void *condition, int condition_size, int64_t *group, void *reserved)
{
    errno = ERROR_NO_MORE_ITEMS;
    return NULL;
}

int FindNextUrlCacheGroup(void *find, int64_t *group, void *reserved)
{
    errno = ERROR_NO_MORE_ITEMS;
    return 0;
}

int DeleteUrlCacheGroup(int64_t group, int flags, void *reserved)
{
    errno = ERROR_FILE_NOT_FOUND;
    return 0;
}

/* Fills the entry of urls[index] into buffer: the struct size at 0, the URL's address at 4,
   the URL after the struct. Reports the size needed when the buffer is too small. */
static int fill_entry(const char *url, void *buffer, int *size)
{
    int needed = ENTRY_STRUCT_SIZE + (int)strlen(url) + 1;
    if (!buffer || *size < needed) {
        *size = needed;
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    uint32_t struct_size = ENTRY_STRUCT_SIZE;
    char *text = (char *)buffer + ENTRY_STRUCT_SIZE;
    memset(buffer, 0, ENTRY_STRUCT_SIZE);
    memcpy(buffer, &struct_size, sizeof struct_size);
    memcpy((char *)buffer + 4, &text, sizeof text);
    strcpy(text, url);
    return 1;
}

void *FindFirstUrlCacheEntryA(const char *pattern, void *buffer, int *size)
{
    enumeration *e = calloc(1, sizeof(enumeration));
    e->count = read_cache(&e->urls);
    if (e->count == 0) {
        free(e);
        errno = ERROR_NO_MORE_ITEMS;
        return NULL;
    }
    if (!fill_entry(e->urls[0], buffer, size))
        return NULL;
    e->next = 1;
    return e;
}

int FindNextUrlCacheEntryA(void *find, void *buffer, int *size)
{
    enumeration *e = find;
    if (!e || e->next >= e->count) {
        errno = ERROR_NO_MORE_ITEMS;
        return 0;
    }
    if (!fill_entry(e->urls[e->next], buffer, size))
        return 0;
    e->next++;
    return 1;
}

/* Removes the URL's line from the cache file. */
int DeleteUrlCacheEntryA(const char *url)
{
    char **urls;
    int count = read_cache(&urls), found = 0;
    const char *path = getenv("URL_CACHE_FILE");
    for (int i = 0; i < count; i++)
        found |= strcmp(urls[i], url) == 0;
    if (found) {
        FILE *f = fopen(path, "w");
        for (int i = 0; f && i < count; i++)
            if (strcmp(urls[i], url) != 0)
                fprintf(f, "%s\n", urls[i]);
        if (f)
            fclose(f);
    }
    for (int i = 0; i < count; i++)
        free(urls[i]);
    free(urls);
    if (!found)
        errno = ERROR_FILE_NOT_FOUND;
    return found;
}
