/* STAND-IN, not part of the product: Windows' Plug and Play device installation (setupapi, newdev) and its
 * audio endpoint service (ole32 CoCreateInstance, MMDevice, IPropertyStore), so that DriverManager and
 * AudioEndpointManager run under Mono. Built into libsetupapi.so; libnewdev.so and libole32.so link to it.
 * Windows signatures: UTF-16 strings, Windows error codes in errno (Mono's last Win32 error).
 * State: the text file named by WINDOWS_STANDIN_STATE (default windows-standin.txt), tab-separated lines
 *   device <instance id> <hardware id> <driver INF> | driver <INF> | endpoint <n> <render|capture> <instance id> <interface name> <description> */
#define _DEFAULT_SOURCE
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef uint32_t DWORD;
typedef int32_t HRESULT;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { GUID fmtid; DWORD pid; } PROPERTYKEY;
typedef struct { uint16_t vt, reserved[3]; void *pointer, *extra; } PROPVARIANT;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NOT_FOUND 1168
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_DEVINST_ALREADY_EXISTS ((int)0xE0000207)
#define ERROR_INVALID_CLASS ((int)0xE0000209)
#define ERROR_NO_SUCH_DEVINST ((int)0xE000020B)
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_NOTFOUND ((HRESULT)0x80070490)
#define STG_E_ACCESSDENIED ((HRESULT)0x80030005)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define MAX_ITEMS 32
#define TEXT_MAX 512
#define COPY(target, text) snprintf(target, sizeof target, "%s", text)

typedef struct { char id[64], hardware_id[128], inf[TEXT_MAX]; } device_t;
typedef struct { int number, capture; char device[64], name[256], description[256]; } endpoint_t;
static struct {
    device_t devices[MAX_ITEMS];
    char store[MAX_ITEMS][TEXT_MAX];
    endpoint_t endpoints[MAX_ITEMS];
    int devices_count, store_count, endpoints_count;
} state;
typedef struct { device_t devices[MAX_ITEMS]; int count; } device_set_t;

static BOOL fail(int error) { errno = error; return 0; }

static int parse_guid(const char *text, GUID *g)
{
    return sscanf(text, "{%8x-%4hx-%4hx-%2hhx%2hhx-%2hhx%2hhx%2hhx%2hhx%2hhx%2hhx}", &g->Data1, &g->Data2, &g->Data3,
                  &g->Data4[0], &g->Data4[1], &g->Data4[2], &g->Data4[3], &g->Data4[4], &g->Data4[5], &g->Data4[6],
                  &g->Data4[7]) == 11;
}

static int is_guid(const GUID *guid, const char *text)
{
    GUID expected;
    return guid && parse_guid(text, &expected) && !memcmp(guid, &expected, sizeof expected);
}

/* UTF-16 (Basic Multilingual Plane) to UTF-8 and back; the installer's strings are all in it. */
static void to_utf8(const WCHAR *text, char *out, size_t size)
{
    size_t used = 0;
    for (; text && *text; text++) {
        unsigned c = *text, count = c < 0x80 ? 1 : c < 0x800 ? 2 : 3;
        if (used + count >= size) break;
        out[used] = (char)(count == 1 ? c : (count == 2 ? 0xC0 : 0xE0) | c >> (6 * (count - 1)));
        for (unsigned i = 1; i < count; i++) out[used + i] = (char)(0x80 | ((c >> (6 * (count - 1 - i))) & 0x3F));
        used += count;
    }
    out[used] = 0;
}

static WCHAR *to_utf16(const char *text, size_t *length) /* malloc'ed, as Mono's CoTaskMemAlloc */
{
    WCHAR *out = malloc((strlen(text) + 1) * sizeof(WCHAR));
    const unsigned char *p = (const unsigned char *)text;
    size_t used = 0;
    while (*p) {
        unsigned c = *p++, extra = c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        out[used++] = (WCHAR)c;
    }
    out[used] = 0;
    if (length) *length = used;
    return out;
}

static const char *state_path(void)
{
    const char *path = getenv("WINDOWS_STANDIN_STATE");
    return path && *path ? path : "windows-standin.txt";
}

static void load(void)
{
    char line[2048];
    memset(&state, 0, sizeof state);
    FILE *file = fopen(state_path(), "r");
    while (file && fgets(line, sizeof line, file)) {
        char *field[6] = { "", "", "", "", "", "" }, *rest = line;
        line[strcspn(line, "\r\n")] = 0;
        for (int i = 0; i < 6 && rest; i++) field[i] = strsep(&rest, "\t");
        if (!strcmp(field[0], "device") && state.devices_count < MAX_ITEMS) {
            device_t *d = &state.devices[state.devices_count++];
            COPY(d->id, field[1]);
            COPY(d->hardware_id, field[2]);
            COPY(d->inf, field[3]);
        } else if (!strcmp(field[0], "driver") && state.store_count < MAX_ITEMS) {
            COPY(state.store[state.store_count++], field[1]);
        } else if (!strcmp(field[0], "endpoint") && state.endpoints_count < MAX_ITEMS) {
            endpoint_t *e = &state.endpoints[state.endpoints_count++];
            e->number = atoi(field[1]);
            e->capture = !strcmp(field[2], "capture");
            COPY(e->device, field[3]);
            COPY(e->name, field[4]);
            COPY(e->description, field[5]);
        }
    }
    if (file) fclose(file);
}

static void save(void)
{
    FILE *file = fopen(state_path(), "w");
    if (!file) return;
    for (int i = 0; i < state.devices_count; i++) {
        device_t *d = &state.devices[i];
        fprintf(file, "device\t%s\t%s\t%s\n", d->id, d->hardware_id, d->inf);
    }
    for (int i = 0; i < state.store_count; i++) fprintf(file, "driver\t%s\n", state.store[i]);
    for (int i = 0; i < state.endpoints_count; i++) {
        endpoint_t *e = &state.endpoints[i];
        fprintf(file, "endpoint\t%d\t%s\t%s\t%s\t%s\n", e->number, e->capture ? "capture" : "render", e->device, e->name,
                e->description);
    }
    fclose(file);
}

static int find_device(const char *id)
{
    for (int i = 0; i < state.devices_count; i++) {
        if (!strcasecmp(state.devices[i].id, id)) return i;
    }
    return -1;
}

static endpoint_t *find_endpoint(int number)
{
    for (int i = 0; i < state.endpoints_count; i++) {
        if (state.endpoints[i].number == number) return &state.endpoints[i];
    }
    return NULL;
}

static char *trim(char *text)
{
    size_t length;
    while (*text == ' ' || *text == '\t') text++;
    for (length = strlen(text); length && strchr(" \t\r\n", text[length - 1]); length--) text[length - 1] = 0;
    return text;
}

/* The value of "key = value" in the INF, without quotes. */
static BOOL inf_value(const char *path, const char *key, char *out, size_t size)
{
    char line[TEXT_MAX];
    BOOL found = 0;
    FILE *file = fopen(path, "r");
    if (!file) return fail(ERROR_FILE_NOT_FOUND);
    while (!found && fgets(line, sizeof line, file)) {
        char *equals = strchr(line, '=');
        if (!equals) continue;
        *equals = 0;
        if (strcasecmp(trim(line), key)) continue;
        char *value = trim(equals + 1);
        if (*value == '"') {
            value++;
            value[strcspn(value, "\"")] = 0;
        }
        snprintf(out, size, "%s", value);
        found = 1;
    }
    fclose(file);
    return found ? 1 : fail(ERROR_INVALID_DATA);
}

static device_t *element(device_set_t *set, const SP_DEVINFO_DATA *data)
{
    if (data->cbSize != sizeof *data) return fail(ERROR_INVALID_USER_BUFFER), NULL;
    return data->DevInst < (DWORD)set->count ? &set->devices[data->DevInst] : (fail(ERROR_INVALID_PARAMETER), NULL);
}

void *SetupDiGetClassDevsW(const GUID *class_guid, const WCHAR *enumerator, void *parent, DWORD flags)
{
    if (!class_guid && !(flags & 0x4 /* DIGCF_ALLCLASSES */)) return fail(ERROR_INVALID_PARAMETER), INVALID_HANDLE_VALUE;
    device_set_t *set = calloc(1, sizeof *set);
    load();
    memcpy(set->devices, state.devices, sizeof state.devices);
    set->count = state.devices_count;
    return set;
}

void *SetupDiCreateDeviceInfoList(const GUID *class_guid, void *parent) { return calloc(1, sizeof(device_set_t)); }

BOOL SetupDiDestroyDeviceInfoList(device_set_t *set)
{
    free(set);
    return 1;
}

BOOL SetupDiEnumDeviceInfo(device_set_t *set, DWORD index, SP_DEVINFO_DATA *data)
{
    if (data->cbSize != sizeof *data) return fail(ERROR_INVALID_USER_BUFFER);
    if (index >= (DWORD)set->count) return fail(ERROR_NO_MORE_ITEMS);
    memset(&data->ClassGuid, 0, sizeof data->ClassGuid);
    data->DevInst = index;
    return 1;
}

BOOL SetupDiGetDeviceRegistryPropertyW(device_set_t *set, SP_DEVINFO_DATA *data, DWORD property, DWORD *type,
                                       uint8_t *buffer, DWORD size, DWORD *required)
{
    device_t *device = element(set, data);
    if (!device) return 0;
    if (property != 1 /* SPDRP_HARDWAREID */ || !device->hardware_id[0]) return fail(ERROR_INVALID_DATA);
    size_t length;
    WCHAR *ids = to_utf16(device->hardware_id, &length);
    DWORD needed = (DWORD)((length + 2) * sizeof(WCHAR));
    if (type) *type = 7; /* REG_MULTI_SZ */
    if (required) *required = needed;
    if (buffer && size >= needed) {
        memcpy(buffer, ids, needed - sizeof(WCHAR));
        memset(buffer + needed - sizeof(WCHAR), 0, sizeof(WCHAR));
    }
    free(ids);
    return buffer && size >= needed ? 1 : fail(ERROR_INSUFFICIENT_BUFFER);
}

/* Sets the hardware id of a device that is not registered yet, as DriverManager does. */
BOOL SetupDiSetDeviceRegistryPropertyW(device_set_t *set, SP_DEVINFO_DATA *data, DWORD property, const uint8_t *buffer,
                                       DWORD size)
{
    device_t *device = element(set, data);
    if (!device) return 0;
    if (property != 1) return fail(ERROR_INVALID_PARAMETER);
    WCHAR *first = calloc(size / sizeof(WCHAR) + 1, sizeof(WCHAR));
    memcpy(first, buffer, size / sizeof(WCHAR) * sizeof(WCHAR));
    to_utf8(first, device->hardware_id, sizeof device->hardware_id);
    free(first);
    return 1;
}

BOOL SetupDiGetINFClassW(const WCHAR *inf_name, GUID *class_guid, WCHAR *class_name, DWORD size, DWORD *required)
{
    char path[TEXT_MAX], name[64], guid[64];
    to_utf8(inf_name, path, sizeof path);
    if (!inf_value(path, "Class", name, sizeof name)) return 0;
    if (!inf_value(path, "ClassGuid", guid, sizeof guid) || !parse_guid(guid, class_guid)) return fail(ERROR_INVALID_CLASS);
    size_t length = strlen(name);
    if (required) *required = (DWORD)length + 1;
    if (!class_name || size < length + 1) return fail(ERROR_INSUFFICIENT_BUFFER);
    for (size_t i = 0; i <= length; i++) class_name[i] = (unsigned char)name[i];
    return 1;
}

BOOL SetupDiCreateDeviceInfoW(device_set_t *set, const WCHAR *device_name, const GUID *class_guid, const WCHAR *description,
                              void *parent, DWORD flags, SP_DEVINFO_DATA *data)
{
    char name[48];
    if (data && data->cbSize != sizeof *data) return fail(ERROR_INVALID_USER_BUFFER);
    if (set->count >= MAX_ITEMS) return fail(ERROR_NOT_ENOUGH_MEMORY);
    to_utf8(device_name, name, sizeof name);
    device_t *device = &set->devices[set->count];
    memset(device, 0, sizeof *device);
    load();
    if (flags & 0x1 /* DICD_GENERATE_ID */) {
        for (char *c = name; *c; c++) *c = (char)toupper((unsigned char)*c);
        for (int number = 0; number == 0 || find_device(device->id) >= 0; number++) {
            snprintf(device->id, sizeof device->id, "ROOT\\%s\\%04d", name, number);
        }
    } else {
        COPY(device->id, name);
        if (find_device(device->id) >= 0) return fail(ERROR_DEVINST_ALREADY_EXISTS);
    }
    if (data) {
        data->ClassGuid = *class_guid;
        data->DevInst = (DWORD)set->count;
    }
    set->count++;
    return 1;
}

BOOL SetupDiCallClassInstaller(DWORD function, device_set_t *set, SP_DEVINFO_DATA *data)
{
    device_t *device = element(set, data);
    if (!device) return 0;
    if (function != 0x19 /* DIF_REGISTERDEVICE */) return fail(ERROR_INVALID_PARAMETER);
    load();
    if (find_device(device->id) >= 0) return fail(ERROR_DEVINST_ALREADY_EXISTS);
    if (state.devices_count >= MAX_ITEMS) return fail(ERROR_NOT_ENOUGH_MEMORY);
    state.devices[state.devices_count++] = *device;
    save();
    return 1;
}

static void add_endpoint(int capture, const char *device, const char *name)
{
    int number = 0;
    for (int i = 0; i < state.endpoints_count; i++) {
        if (state.endpoints[i].number >= number) number = state.endpoints[i].number + 1;
    }
    if (state.endpoints_count >= MAX_ITEMS) return;
    endpoint_t *e = &state.endpoints[state.endpoints_count++];
    e->number = number;
    e->capture = capture;
    COPY(e->device, device);
    COPY(e->name, name);
    COPY(e->description, name);
}

/* Gives every device with the id the INF's driver, stores the INF and, the first time, adds the device's endpoints. */
BOOL UpdateDriverForPlugAndPlayDevicesW(void *parent, const WCHAR *hardware_id, const WCHAR *full_inf_path, DWORD flags,
                                        BOOL *reboot_required)
{
    char id[128], path[TEXT_MAX], description[256];
    int matched = 0, stored = 0;
    to_utf8(hardware_id, id, sizeof id);
    to_utf8(full_inf_path, path, sizeof path);
    if (!inf_value(path, "DeviceDesc", description, sizeof description)) return 0;
    load();
    for (int i = 0; i < state.devices_count; i++) {
        device_t *device = &state.devices[i];
        int has_endpoints = 0;
        if (strcasecmp(device->hardware_id, id)) continue;
        matched++;
        COPY(device->inf, path);
        for (int j = 0; j < state.endpoints_count; j++) has_endpoints |= !strcmp(state.endpoints[j].device, device->id);
        if (!has_endpoints) {
            add_endpoint(0, device->id, description);
            add_endpoint(1, device->id, description);
        }
    }
    if (!matched) return fail(ERROR_NO_SUCH_DEVINST);
    for (int i = 0; i < state.store_count; i++) stored |= !strcmp(state.store[i], path);
    if (!stored && state.store_count < MAX_ITEMS) COPY(state.store[state.store_count++], path);
    save();
    if (reboot_required) *reboot_required = 0;
    return 1;
}

BOOL DiUninstallDevice(void *parent, device_set_t *set, SP_DEVINFO_DATA *data, DWORD flags, BOOL *reboot_required)
{
    device_t *device = element(set, data);
    int index, kept = 0;
    if (!device) return 0;
    load();
    if ((index = find_device(device->id)) < 0) return fail(ERROR_NO_SUCH_DEVINST);
    state.devices[index] = state.devices[--state.devices_count];
    for (int i = 0; i < state.endpoints_count; i++) {
        if (strcmp(state.endpoints[i].device, device->id)) state.endpoints[kept++] = state.endpoints[i];
    }
    state.endpoints_count = kept;
    save();
    if (reboot_required) *reboot_required = 0;
    return 1;
}

BOOL DiUninstallDriverW(void *parent, const WCHAR *inf_path, DWORD flags, BOOL *reboot_required)
{
    char path[TEXT_MAX];
    to_utf8(inf_path, path, sizeof path);
    load();
    for (int i = 0; i < state.store_count; i++) {
        if (strcmp(state.store[i], path)) continue;
        memmove(state.store[i], state.store[--state.store_count], TEXT_MAX);
        save();
        if (reboot_required) *reboot_required = 0;
        return 1;
    }
    return fail(ERROR_NOT_FOUND);
}

/* COM objects: one layout serves the enumerator, the collection, the device and the property store. */
typedef struct {
    void **vtable;
    int references;
    const char *iid;
    int endpoint, access, pending, count, numbers[MAX_ITEMS];
    char description[256];
} object_t;

static HRESULT query_interface(object_t *self, const GUID *iid, void **out)
{
    *out = NULL;
    if (!is_guid(iid, "{00000000-0000-0000-C000-000000000046}") && !is_guid(iid, self->iid)) return E_NOINTERFACE;
    self->references++;
    *out = self;
    return 0;
}

static DWORD add_ref(object_t *self) { return (DWORD)++self->references; }

static DWORD release(object_t *self)
{
    if (--self->references > 0) return (DWORD)self->references;
    free(self);
    return 0;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static object_t *new_object(void **vtable, const char *iid, int endpoint)
{
    object_t *object = calloc(1, sizeof *object);
    object->vtable = vtable;
    object->references = 1;
    object->iid = iid;
    object->endpoint = endpoint;
    return object;
}

#define PKEY_DEVICE_DEVICEDESC "{a45c254e-df1c-4efd-8020-67d146a850e0}"

static HRESULT store_get_value(object_t *self, const PROPERTYKEY *key, PROPVARIANT *value)
{
    endpoint_t *e;
    load();
    if (!(e = find_endpoint(self->endpoint))) return E_NOTFOUND;
    memset(value, 0, sizeof *value);
    const char *text = key->pid != 2 ? NULL
        : is_guid(&key->fmtid, "{026e516e-b814-414b-83cd-856d6fef4822}") ? e->name
        : is_guid(&key->fmtid, PKEY_DEVICE_DEVICEDESC) ? e->description : NULL;
    if (text) {
        value->vt = 31; /* VT_LPWSTR */
        value->pointer = to_utf16(text, NULL);
    }
    return 0;
}

/* Only the device description can be written, and only through a store opened with STGM_READWRITE. */
static HRESULT store_set_value(object_t *self, const PROPERTYKEY *key, const PROPVARIANT *value)
{
    if (self->access != 2 || key->pid != 2 || !is_guid(&key->fmtid, PKEY_DEVICE_DEVICEDESC)) return STG_E_ACCESSDENIED;
    if (value->vt != 31) return E_INVALIDARG;
    to_utf8(value->pointer, self->description, sizeof self->description);
    self->pending = 1;
    return 0;
}

static HRESULT store_commit(object_t *self)
{
    endpoint_t *e;
    if (!self->pending) return 0;
    load();
    if (!(e = find_endpoint(self->endpoint))) return E_NOTFOUND;
    COPY(e->description, self->description);
    save();
    self->pending = 0;
    return 0;
}

static void *store_vtable[] = { query_interface, add_ref, release, not_implemented, not_implemented,
                                store_get_value, store_set_value, store_commit };

static HRESULT device_open_property_store(object_t *self, DWORD access, object_t **out)
{
    load();
    if (!find_endpoint(self->endpoint)) return E_NOTFOUND;
    *out = new_object(store_vtable, "{886D8EEB-8CF2-4446-8D02-CDBA1DBDCF99}", self->endpoint);
    (*out)->access = (int)access;
    return 0;
}

static void *device_vtable[] = { query_interface, add_ref, release, not_implemented, device_open_property_store };

static HRESULT collection_get_count(object_t *self, DWORD *count)
{
    *count = (DWORD)self->count;
    return 0;
}

static HRESULT collection_item(object_t *self, DWORD index, object_t **out)
{
    if (index >= (DWORD)self->count) return E_INVALIDARG;
    *out = new_object(device_vtable, "{D666063F-1587-4E43-81F1-B948E807363F}", self->numbers[index]);
    return 0;
}

static void *collection_vtable[] = { query_interface, add_ref, release, collection_get_count, collection_item };

static HRESULT enum_audio_endpoints(object_t *self, int flow, DWORD state_mask, object_t **out)
{
    if (flow < 0 || flow > 2) return E_INVALIDARG;
    load();
    *out = new_object(collection_vtable, "{0BD7A1BE-7A1A-44DB-8397-CC5392387B5E}", 0);
    for (int i = 0; (state_mask & 1 /* DEVICE_STATE_ACTIVE */) && i < state.endpoints_count; i++) {
        if (flow == 2 || state.endpoints[i].capture == flow) (*out)->numbers[(*out)->count++] = state.endpoints[i].number;
    }
    return 0;
}

static void *enumerator_vtable[] = { query_interface, add_ref, release, enum_audio_endpoints };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, DWORD context, const GUID *iid, void **out)
{
    *out = NULL;
    if (!is_guid(clsid, "{BCDE0395-E52F-467C-8E3D-C4579291692E}")) return REGDB_E_CLASSNOTREG;
    object_t *enumerator = new_object(enumerator_vtable, "{A95664D2-9614-4F35-A746-DE8DB63617E6}", 0);
    HRESULT result = query_interface(enumerator, iid, out);
    release(enumerator);
    return result;
}

HRESULT PropVariantClear(PROPVARIANT *value)
{
    if (value->vt == 31) free(value->pointer);
    memset(value, 0, sizeof *value);
    return 0;
}
