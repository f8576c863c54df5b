/* Wesing.dll: the native functions that Program.cs calls through DllImport. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <curl/curl.h>

static char *ids;

/* Every "shareid": "..." value in srcPP, in order, separated by single spaces. */
const char *getsong(const char *srcPP)
{
    const char *p = srcPP, *end;
    size_t n = 0;

    free(ids);
    ids = malloc(srcPP ? strlen(srcPP) + 1 : 1);
    ids[0] = '\0';
    while (p && (p = strstr(p, "\"shareid\"")))
    {
        p += strlen("\"shareid\"");
        p += strspn(p, " ");
        if (*p != ':')
            continue;
        p += 1 + strspn(p + 1, " ");
        if (*p != '"' || !(end = strchr(++p, '"')))
            continue;
        if (n)
            ids[n++] = ' ';
        memcpy(ids + n, p, end - p);
        n += end - p;
        ids[n] = '\0';
        p = end + 1;
    }
    return ids;
}

/* Downloads url into the file at path, whose '\' are read as '/'; leaves no file on failure. */
void Down(const char *path, const char *url)
{
    char *file = strdup(path), *c;
    CURL *curl = curl_easy_init();
    FILE *out;

    for (c = file; *c; c++)
        if (*c == '\\')
            *c = '/';
    if (url && curl && (out = fopen(file, "wb")))
    {
        curl_easy_setopt(curl, CURLOPT_URL, url);
        curl_easy_setopt(curl, CURLOPT_FOLLOWLOCATION, 1L);
        curl_easy_setopt(curl, CURLOPT_FAILONERROR, 1L);
        curl_easy_setopt(curl, CURLOPT_WRITEDATA, out);
        CURLcode rc = curl_easy_perform(curl);
        fclose(out);
        if (rc != CURLE_OK)
            remove(file);
    }
    curl_easy_cleanup(curl);
    free(file);
}
