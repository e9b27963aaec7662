/* Stand-in for Windows' cfgmgr32.dll, for running the card report under Mono.
 *
 * It holds the four configuration manager calls that Interop declares and
 * answers them from devices.txt beside this library: one present device a
 * line, "instance-id status problem parent-id" ("-" for no parent). A device
 * handle is the device's line number; an id not in the file is not present.
 * Strings are UTF-16, as Windows' wide calls take them. Build:
 *   gcc -shared -fPIC -o libcfgmgr32.so cfgmgr32.c
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define CR_SUCCESS 0x00
#define CR_INVALID_DEVNODE 0x05
#define CR_NO_SUCH_DEVNODE 0x0D
#define CR_BUFFER_SMALL 0x1A

typedef struct { char id[256]; unsigned status, problem; char parent[256]; } Device;

static Device devices[64];
static int count = -1;

static void load(void)
{
    Dl_info self;
    char path[4096], line[1024];
    count = 0;
    if (!dladdr((void *)load, &self) || strlen(self.dli_fname) + 16 > sizeof path)
        return;
    strcpy(path, self.dli_fname);
    char *slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, "devices.txt");
    FILE *file = fopen(path, "r");
    if (!file)
        return;
    while (count < 64 && fgets(line, sizeof line, file)) {
        Device *d = &devices[count];
        if (line[0] != '#' && sscanf(line, "%255s %x %u %255s", d->id, &d->status, &d->problem, d->parent) == 4)
            count++;
    }
    fclose(file);
}

static Device *find(const char *id)
{
    if (count < 0)
        load();
    for (int i = 0; i < count; i++)
        if (strcasecmp(devices[i].id, id) == 0)
            return &devices[i];
    return NULL;
}

static Device *handle(uint32_t node)
{
    if (count < 0)
        load();
    return node >= 1 && node <= (uint32_t)count ? &devices[node - 1] : NULL;
}

int CM_Locate_DevNodeW(uint32_t *node, const uint16_t *id, uint32_t flags)
{
    char narrow[256];
    int i = 0;
    for (; id && id[i] && i < 255; i++)
        narrow[i] = id[i] < 128 ? (char)id[i] : '?';
    narrow[i] = 0;
    Device *d = find(narrow);
    *node = d ? (uint32_t)(d - devices) + 1 : 0;
    return d ? CR_SUCCESS : CR_NO_SUCH_DEVNODE;
}

int CM_Get_DevNode_Status(uint32_t *status, uint32_t *problem, uint32_t node, uint32_t flags)
{
    Device *d = handle(node);
    if (!d)
        return CR_INVALID_DEVNODE;
    *status = d->status;
    *problem = d->problem;
    return CR_SUCCESS;
}

int CM_Get_Parent(uint32_t *parent, uint32_t node, uint32_t flags)
{
    Device *d = handle(node), *p = d ? find(d->parent) : NULL;
    if (!d)
        return CR_INVALID_DEVNODE;
    *parent = p ? (uint32_t)(p - devices) + 1 : 0;
    return p ? CR_SUCCESS : CR_NO_SUCH_DEVNODE;
}

int CM_Get_Device_IDW(uint32_t node, uint16_t *buffer, int length, uint32_t flags)
{
    Device *d = handle(node);
    if (!d)
        return CR_INVALID_DEVNODE;
    int n = (int)strlen(d->id);
    if (n + 1 > length)
        return CR_BUFFER_SMALL;
    for (int i = 0; i <= n; i++)
        buffer[i] = (unsigned char)d->id[i];
    return CR_SUCCESS;
}
