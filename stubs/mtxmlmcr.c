/* Stand-in for the check scanner and its driver mtxmlmcr.dll; not the driver. Only the
 * functions that PelreDexReadersAccess calls are here.
 *
 * MICR_STUB_DIR names a folder that stands for the scanner: without it no scanner is found.
 * The check in its feeder is micr.txt (the MICR line), front.tif and back.tif (the images);
 * without micr.txt there is no check and a scan fails. Options and documents are plain text,
 * one "Section/Key=Value" line each, "Section/Key#N=Value" for the Nth of a key; an image's URL
 * is the path of its file. MTMICRGetDevice's context is the device's index, from 0; the folder is
 * the only device. Lengths passed in are buffer sizes; a call that gives back text sets its length
 * to the text's, MTMICRGetImage to the bytes that it wrote, and the Set calls leave it.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ST_OK 0
#define ST_ERROR 1
#define ST_DEVICE_NOT_FOUND 6
#define DEVICE "Scanner1"

static int opened;

static const char *folder(void)
{
    const char *dir = getenv("MICR_STUB_DIR");
    struct stat st;
    return dir && !stat(dir, &st) && S_ISDIR(st.st_mode) ? dir : NULL;
}

static void keyname(char *key, const char *section, const char *name, int index)
{
    if (index) snprintf(key, 256, "%s/%s#%d", section, name, index);
    else snprintf(key, 256, "%s/%s", section, name);
}

/* The line of key in text, or NULL. */
static char *line(const char *text, const char *key)
{
    size_t n = strlen(key);
    for (const char *p = text; *p; p += strcspn(p, "\n") + (p[strcspn(p, "\n")] != 0))
        if (!strncmp(p, key, n) && p[n] == '=') return (char *)p;
    return NULL;
}

static int get(const char *text, const char *key, char *response, int length)
{
    char *p = line(text, key);
    size_t n = p ? strcspn(p += strlen(key) + 1, "\n") : 0;
    response[0] = 0;
    if (!p || (int)n >= length) return ST_ERROR;
    memcpy(response, p, n);
    response[n] = 0;
    return ST_OK;
}

static int set(char *text, const char *key, const char *value, int length)
{
    char *p = line(text, key);
    if (p) memmove(p, p + strcspn(p, "\n") + 1, strlen(p + strcspn(p, "\n")));
    if ((int)(strlen(text) + strlen(key) + strlen(value) + 2) >= length) return ST_ERROR;
    sprintf(text + strlen(text), "%s=%s\n", key, value);
    return ST_OK;
}

static long filesize(const char *path)
{
    FILE *f = fopen(path, "rb");
    long size = f && !fseek(f, 0, SEEK_END) ? ftell(f) : 0;
    if (f) fclose(f);
    return size;
}

int MTMICRGetDevice(int context, char *name)
{
    if (!folder() || context != 0) return ST_DEVICE_NOT_FOUND;
    strcpy(name, DEVICE);
    return ST_OK;
}

int MTMICROpenDevice(const char *name)
{
    if (!folder() || strcmp(name, DEVICE)) return ST_DEVICE_NOT_FOUND;
    if (opened) return ST_ERROR;
    opened = 1;
    return ST_OK;
}

int MTMICRCloseDevice(const char *name)
{
    if (!opened || strcmp(name, DEVICE)) return ST_ERROR;
    opened = 0;
    return ST_OK;
}

int MTMICRSetValue(char *options, const char *section, const char *name, const char *value, int *length)
{
    char key[256];
    keyname(key, section, name, 0);
    return set(options, key, value, *length);
}

int MTMICRSetIndexValue(char *options, const char *section, const char *name, int index, const char *value, int *length)
{
    char key[256];
    keyname(key, section, name, index);
    return set(options, key, value, *length);
}

int MTMICRGetValue(const char *doc, const char *section, const char *name, char *response, int *length)
{
    char key[256];
    keyname(key, section, name, 0);
    int status = get(doc, key, response, *length);
    *length = (int)strlen(response);
    return status;
}

int MTMICRGetIndexValue(const char *doc, const char *section, const char *name, int index, char *response, int *length)
{
    char key[256];
    keyname(key, section, name, index);
    int status = get(doc, key, response, *length);
    *length = (int)strlen(response);
    return status;
}

/* Reads the check in the feeder as the options say: its MICR line and, for each image asked
 * for, the file of the side that it names. */
int MTMICRProcessCheck(const char *name, const char *options, char *response, int *length)
{
    char path[1024], micr[256] = "", value[256], key[256];
    const char *dir = folder();
    if (!opened || !dir || strcmp(name, DEVICE)) return ST_DEVICE_NOT_FOUND;
    snprintf(path, sizeof path, "%s/micr.txt", dir);
    FILE *f = fopen(path, "r");
    response[0] = 0;
    if (!f) return set(response, "CommandStatus/ReturnCode", "1", *length);
    if (!fgets(micr, sizeof micr, f)) micr[0] = 0;
    fclose(f);
    micr[strcspn(micr, "\r\n")] = 0;
    set(response, "CommandStatus/ReturnCode", "0", *length);
    set(response, "DocInfo/MICRRaw", micr, *length);
    int images = get(options, "ImageOptions/Number", value, sizeof value) == ST_OK ? atoi(value) : 0;
    for (int i = 1; i <= images; i++) {
        keyname(key, "ImageOptions", "ImageSide", i);
        get(options, key, value, sizeof value);
        snprintf(path, sizeof path, "%s/%s.tif", dir, strcmp(value, "BACK") ? "front" : "back");
        snprintf(value, sizeof value, "%ld", filesize(path));
        keyname(key, "ImageInfo", "ImageSize", i);
        set(response, key, value, *length);
        keyname(key, "ImageInfo", "ImageURL", i);
        set(response, key, path, *length);
    }
    *length = (int)strlen(response);
    return ST_OK;
}

int MTMICRGetImage(const char *name, const char *url, unsigned char *buffer, int *length)
{
    FILE *f = opened && !strcmp(name, DEVICE) ? fopen(url, "rb") : NULL;
    if (!f) return ST_ERROR;
    *length = (int)fread(buffer, 1, *length, f);
    fclose(f);
    return ST_OK;
}
