/* Stand-in for the Windows calls that IPADLib's NativeWin32 makes (setupapi.dll, hid.dll,
 * kernel32.dll, user32.dll) and for the PIN pad behind them; not the Windows API.
 *
 * IPAD_STUB_FILE names a text file that says what is attached and what the person at the pad
 * does, one line each (a line that starts with '#' is a comment, bytes are hex):
 *   device PATH VID PID VERSION SERIAL PRODUCT...   a HID device that is present
 *   CMD status XX        the status that the ack of command CMD carries (0 when not given)
 *   CMD report BYTES     an input report that the pad sends a short pause after CMD
 *   CMD feature BYTES    what GetFeature returns for report id BYTES[0] after CMD
 * CMD is the first byte of a feature report, or "open" for when the device is opened.
 * IPAD_STUB_LOG names a file that gets each feature report received, as hex, and each
 * device notification registered and unregistered.
 */
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define INPUT_LENGTH 128
#define FEATURE_LENGTH 64
#define PAUSE_MS 200

typedef struct { char path[256], serial[64], product[64]; unsigned short vid, pid, version; } device;
typedef struct { int cmd; char kind[16]; unsigned char data[INPUT_LENGTH]; } rule;
typedef struct report { struct report *next; struct timespec due; unsigned char data[INPUT_LENGTH]; } report;
typedef struct handle { int closed, cancel; report *head, *tail; } handle;
typedef struct { handle h; device *d; } open_device;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static device devices[16];
static int ndevices;
static rule rules[256];
static int nrules;
static unsigned char features[256][FEATURE_LENGTH];
static unsigned char ack[FEATURE_LENGTH] = { 0x01 };
static open_device *handles[256];
static int nhandles;
static int notifications;

static int hexbytes(const char *s, unsigned char *out, int max)
{
    int n = 0, hi = -1;
    for (; *s && n < max; s++) {
        int v = *s >= '0' && *s <= '9' ? *s - '0' : (*s | 32) >= 'a' && (*s | 32) <= 'f' ? (*s | 32) - 'a' + 10 : -1;
        if (v < 0) continue;
        if (hi < 0) hi = v; else { out[n++] = (unsigned char)(hi << 4 | v); hi = -1; }
    }
    return n;
}

static void load(void)
{
    const char *name = getenv("IPAD_STUB_FILE");
    FILE *f = name ? fopen(name, "r") : NULL;
    char line[1024];
    ndevices = nrules = 0;
    while (f && fgets(line, sizeof line, f)) {
        char a[256], b[16];
        int used = 0;
        line[strcspn(line, "\r\n")] = 0;
        if (line[0] == '#' || sscanf(line, "%255s %15s %n", a, b, &used) < 2) continue;
        if (!strcmp(a, "device") && ndevices < 16) {
            device *d = &devices[ndevices++];
            unsigned vid, pid, version;
            memset(d, 0, sizeof *d);
            sscanf(line, "device %255s %x %x %x %63s %n", d->path, &vid, &pid, &version, d->serial, &used);
            snprintf(d->product, sizeof d->product, "%s", line + used);
            d->vid = vid; d->pid = pid; d->version = version;
        } else if (nrules < 256) {
            rule *r = &rules[nrules++];
            r->cmd = strcmp(a, "open") ? (int)strtol(a, NULL, 16) : -1;
            snprintf(r->kind, sizeof r->kind, "%s", b);
            memset(r->data, 0, sizeof r->data);
            hexbytes(line + used, r->data, INPUT_LENGTH);
        }
    }
    if (f) fclose(f);
}

static void logline(const char *text)
{
    const char *name = getenv("IPAD_STUB_LOG");
    FILE *f = name ? fopen(name, "a") : NULL;
    if (f) { fprintf(f, "%s\n", text); fclose(f); }
}

/* What the pad does on a command: the ack's status, the feature answers and the reports
 * that follow after the pause. Called with the lock held. */
static void act(int cmd, device *d, open_device *only)
{
    struct timespec due;
    clock_gettime(CLOCK_REALTIME, &due);
    due.tv_nsec += PAUSE_MS * 1000000L;
    if (due.tv_nsec >= 1000000000L) { due.tv_sec++; due.tv_nsec -= 1000000000L; }
    if (cmd >= 0) { ack[1] = 0; ack[2] = (unsigned char)cmd; }
    for (int i = 0; i < nrules; i++) {
        rule *r = &rules[i];
        if (r->cmd != cmd) continue;
        if (!strcmp(r->kind, "status")) ack[1] = r->data[0];
        else if (!strcmp(r->kind, "feature")) memcpy(features[r->data[0]], r->data, FEATURE_LENGTH);
        else if (!strcmp(r->kind, "report"))
            for (int j = 0; j < nhandles; j++) {
                handle *h = &handles[j]->h;
                if (h->closed || handles[j]->d != d || (only && handles[j] != only)) continue;
                report *p = calloc(1, sizeof *p);
                p->due = due;
                memcpy(p->data, r->data, INPUT_LENGTH);
                if (h->tail) h->tail->next = p; else h->head = p;
                h->tail = p;
            }
    }
    pthread_cond_broadcast(&changed);
}

/* setupapi.dll: the list of present HID interfaces. */

void *SetupDiGetClassDevs(void *guid, const char *enumerator, void *parent, int flags)
{
    pthread_mutex_lock(&lock);
    load();
    pthread_mutex_unlock(&lock);
    return calloc(1, 1);
}

int SetupDiEnumDeviceInterfaces(void *set, unsigned info, void *guid, unsigned index, unsigned char *data)
{
    if (index >= (unsigned)ndevices) { errno = 259; return 0; }  /* ERROR_NO_MORE_ITEMS */
    *(void **)(data + 24) = &devices[index];
    return 1;
}

int SetupDiGetDeviceInterfaceDetail(void *set, unsigned char *data, unsigned char *detail, unsigned size,
                                    unsigned *required, void *info)
{
    device *d = *(device **)(data + 24);
    if (!detail) { *required = 4 + strlen(d->path) + 1; errno = 122; return 0; }  /* ERROR_INSUFFICIENT_BUFFER */
    snprintf((char *)detail + 4, size - 4, "%s", d->path);
    return 1;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    free(set);
    return 1;
}

/* kernel32.dll: a handle on a device, and the input reports that it reads. */

void *CreateFile(const char *path, unsigned access, unsigned share, void *security, unsigned disposition,
                 unsigned flags, void *template)
{
    pthread_mutex_lock(&lock);
    load();
    for (int i = 0; i < ndevices; i++)
        if (!strcasecmp(devices[i].path, path) && nhandles < 256) {
            open_device *o = calloc(1, sizeof *o);
            o->d = &devices[i];
            handles[nhandles++] = o;
            act(-1, o->d, o);
            pthread_mutex_unlock(&lock);
            return o;
        }
    pthread_mutex_unlock(&lock);
    errno = 2;  /* ERROR_FILE_NOT_FOUND */
    return (void *)-1;
}

int ReadFile(handle *h, unsigned char *buffer, unsigned length, unsigned *read, void *overlapped)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    while (!h->closed && !h->cancel) {
        if (h->head && pthread_cond_timedwait(&changed, &lock, &h->head->due) == ETIMEDOUT) {
            report *p = h->head;
            if (!(h->head = p->next)) h->tail = NULL;
            memset(buffer, 0, length);
            memcpy(buffer, p->data, length < INPUT_LENGTH ? length : INPUT_LENGTH);
            *read = length < INPUT_LENGTH ? length : INPUT_LENGTH;
            free(p);
            ok = 1;
            break;
        }
        if (!h->head) pthread_cond_wait(&changed, &lock);
    }
    h->cancel = 0;
    pthread_mutex_unlock(&lock);
    if (!ok) errno = 995;  /* ERROR_OPERATION_ABORTED */
    return ok;
}

int CancelIoEx(handle *h, void *overlapped)
{
    pthread_mutex_lock(&lock);
    h->cancel = 1;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return 1;
}

int CloseHandle(handle *h)
{
    pthread_mutex_lock(&lock);
    h->closed = 1;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* hid.dll: the device's strings and attributes, and its feature reports. */

static int wide(const char *s, unsigned short *buffer, int bytes)
{
    int n = 0;
    for (; s[n] && (n + 1) * 2 < bytes; n++) buffer[n] = (unsigned char)s[n];
    buffer[n] = 0;
    return 1;
}

int HidD_GetProductString(open_device *o, unsigned short *buffer, int bytes)
{
    return wide(o->d->product, buffer, bytes);
}

int HidD_GetSerialNumberString(open_device *o, unsigned short *buffer, int bytes)
{
    return wide(o->d->serial, buffer, bytes);
}

int HidD_GetAttributes(open_device *o, unsigned char *attributes)
{
    unsigned short ids[3] = { o->d->vid, o->d->pid, o->d->version };
    *(int *)attributes = 12;
    memcpy(attributes + 4, ids, sizeof ids);
    return 1;
}

int HidD_GetPreparsedData(open_device *o, void **data)
{
    *data = o;
    return 1;
}

int HidD_FreePreparsedData(void *data)
{
    return 1;
}

int HidP_GetCaps(void *data, unsigned short *caps)
{
    memset(caps, 0, 64);
    caps[2] = INPUT_LENGTH;
    caps[4] = FEATURE_LENGTH;
    return 0x00110000;  /* HIDP_STATUS_SUCCESS */
}

int HidD_SetFeature(open_device *o, unsigned char *buffer, int length)
{
    char text[2 * FEATURE_LENGTH + 1];
    for (int i = 0; i < length && i < FEATURE_LENGTH; i++) sprintf(text + 2 * i, "%02X", buffer[i]);
    pthread_mutex_lock(&lock);
    logline(text);
    act(buffer[0], o->d, NULL);
    pthread_mutex_unlock(&lock);
    return 1;
}

int HidD_GetFeature(open_device *o, unsigned char *buffer, int length)
{
    pthread_mutex_lock(&lock);
    unsigned char *answer = buffer[0] == 0x01 ? ack : features[buffer[0]];
    unsigned char id = buffer[0];
    memcpy(buffer, answer, length < FEATURE_LENGTH ? length : FEATURE_LENGTH);
    buffer[0] = id;
    pthread_mutex_unlock(&lock);
    return 1;
}

/* user32.dll: device notifications for a window, recorded in the log. */

void *RegisterDeviceNotification(void *window, void *filter, int flags)
{
    char text[64];
    pthread_mutex_lock(&lock);
    snprintf(text, sizeof text, "register %d", ++notifications);
    logline(text);
    pthread_mutex_unlock(&lock);
    return (void *)(long)notifications;
}

int UnregisterDeviceNotification(void *notification)
{
    char text[64];
    snprintf(text, sizeof text, "unregister %ld", (long)notification);
    pthread_mutex_lock(&lock);
    logline(text);
    pthread_mutex_unlock(&lock);
    return notification != NULL;
}
