// Stand-in for Windows Installer's msi.dll, the host that runs the custom actions:
// only the calls that DTF's Session and Record make on the actions' paths.
// One install session (any install handle) with a property table in memory;
// MsiProcessMessage writes a record's format string as one line to stdout, the
// installer log. Mono loads it as libmsi.so for "msi.dll". Strings are UTF-16.
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234

typedef uint16_t WCHAR;

typedef struct Record
{
    int handle;
    unsigned int count;
    WCHAR **fields;
    struct Record *next;
} Record;

typedef struct Property
{
    WCHAR *name;
    WCHAR *value;
    struct Property *next;
} Property;

// the actions log from the threads that read a child process's output too
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Record *records;
static Property *properties;
static int lastHandle = 1;
static const WCHAR empty[1];

static size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

static WCHAR *wdup(const WCHAR *s)
{
    size_t size = (wlen(s) + 1) * sizeof(WCHAR);
    WCHAR *copy = malloc(size);
    memcpy(copy, s ? s : empty, size);
    return copy;
}

static Record **findRecord(int handle)
{
    Record **r = &records;
    while (*r && (*r)->handle != handle)
        r = &(*r)->next;
    return r;
}

static Property *findProperty(const WCHAR *name)
{
    Property *p = properties;
    while (p && (wlen(p->name) != wlen(name) || memcmp(p->name, name, wlen(name) * sizeof(WCHAR))))
        p = p->next;
    return p;
}

// writes UTF-16 as UTF-8
static void putText(const WCHAR *s)
{
    for (; s && *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80)
            putchar(c);
        else
        {
            static const unsigned char lead[] = { 0, 0xC0, 0xE0, 0xF0 };
            int extra = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            putchar(lead[extra] | (c >> (6 * extra)));
            while (extra--)
                putchar(0x80 | ((c >> (6 * extra)) & 0x3F));
        }
    }
}

int MsiCreateRecord(unsigned int count)
{
    Record *r = calloc(1, sizeof(Record));
    r->count = count;
    r->fields = calloc(count + 1, sizeof(WCHAR *));
    pthread_mutex_lock(&lock);
    r->handle = ++lastHandle;
    r->next = records;
    records = r;
    pthread_mutex_unlock(&lock);
    return r->handle;
}

unsigned int MsiRecordGetFieldCount(int handle)
{
    pthread_mutex_lock(&lock);
    Record *r = *findRecord(handle);
    unsigned int count = r ? r->count : (unsigned int)-1;
    pthread_mutex_unlock(&lock);
    return count;
}

unsigned int MsiRecordSetStringW(int handle, unsigned int field, const WCHAR *value)
{
    unsigned int ret = ERROR_SUCCESS;
    pthread_mutex_lock(&lock);
    Record *r = *findRecord(handle);
    if (!r)
        ret = ERROR_INVALID_HANDLE;
    else if (field > r->count)
        ret = ERROR_INVALID_PARAMETER;
    else
    {
        free(r->fields[field]);
        r->fields[field] = wdup(value);
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

int MsiProcessMessage(int install, unsigned int type, int handle)
{
    int ret = 0;
    pthread_mutex_lock(&lock);
    Record *r = *findRecord(handle);
    if (!r)
        ret = -1;
    else
    {
        putText(r->fields[0]);
        putchar('\n');
        fflush(stdout);
    }
    pthread_mutex_unlock(&lock);
    return ret;
}

unsigned int MsiCloseHandle(int handle)
{
    pthread_mutex_lock(&lock);
    Record **link = findRecord(handle);
    Record *r = *link;
    if (r)
    {
        *link = r->next;
        for (unsigned int i = 0; i <= r->count; i++)
            free(r->fields[i]);
        free(r->fields);
        free(r);
    }
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

unsigned int MsiGetPropertyW(int install, const WCHAR *name, WCHAR *buffer, unsigned int *size)
{
    unsigned int ret = ERROR_SUCCESS;
    pthread_mutex_lock(&lock);
    Property *p = findProperty(name);
    const WCHAR *value = p ? p->value : empty;
    unsigned int length = wlen(value);
    if (buffer && *size > length)
        memcpy(buffer, value, (length + 1) * sizeof(WCHAR));
    else if (buffer)
        ret = ERROR_MORE_DATA;
    *size = length;
    pthread_mutex_unlock(&lock);
    return ret;
}

unsigned int MsiSetPropertyW(int install, const WCHAR *name, const WCHAR *value)
{
    pthread_mutex_lock(&lock);
    Property *p = findProperty(name);
    if (!p)
    {
        p = calloc(1, sizeof(Property));
        p->name = wdup(name);
        p->next = properties;
        properties = p;
    }
    free(p->value);
    p->value = wdup(value);
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

// the actions run as immediate actions: no mode is set
int MsiGetMode(int install, unsigned int mode)
{
    return 0;
}
