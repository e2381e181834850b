/*
 * windevices: a STAND-IN for Windows device installation (setupapi, newdev and the kernel32 device
 * calls) and for the two kernel drivers the installer sets up (virtual port host, GNSS location
 * driver). It is not Windows and not the drivers: it keeps a device list and the drivers'
 * configuration in a text state file, so the project's P/Invoke code runs here under Mono.
 *
 * State file: $WINDEVICES_STATE, else "windevices.state" in the current directory. One record a line:
 *   device <inst> <class-guid> <hwid[;hwid...]> <prop-fmtid>/<pid>|- <prop-guid>|- <inf path>|-
 *   group <guid> <source mode> <baud rate> <com index> <name>
 *   port <guid> <group guid> <writable 0|1>
 *   location <virtual port guid> <use virtual port 0|1> <baud rate> <parity> <data bits> <stop bits> <source path>|-
 * A device whose inf is "-" has no driver yet. Strings in the Windows calls are UTF-16.
 * Errors are reported through errno, which Mono and .NET hand back as the last Win32 error.
 */
#include <errno.h>
#include <pthread.h>
#include <unistd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef uint32_t DWORD;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { GUID fmtid; DWORD pid; } DEVPROPKEY;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_FUNCTION 1
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NOT_FOUND 1168
#define ERROR_NO_SUCH_DEVINST ((int)0xE000020B)
#define DIGCF_DEVICEINTERFACE 0x10
#define DIF_REGISTERDEVICE 0x19
#define SPDRP_HARDWAREID 1
#define REG_MULTI_SZ 7
#define DEVPROP_TYPE_GUID 0x0D
#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define HANDLE_TAG 0x5D000000u

#define MAX_DEV 64
#define MAX_GROUP 32
#define MAX_PORT 64

typedef struct {
    unsigned inst; GUID cls; char hwids[256]; int has_prop; DEVPROPKEY key; GUID val; char inf[512];
} device_t;
typedef struct { GUID guid; uint32_t mode; int32_t baud, com; char name[200]; } group_t;
typedef struct { GUID guid, group; int writable; } port_t;
/* The location driver's configuration; an empty source means it is off. */
typedef struct { GUID vguid; int use_virtual; int32_t baud; unsigned parity, databits, stopbits; char source[512]; } location_t;

static device_t devs[MAX_DEV];
static group_t groups[MAX_GROUP];
static port_t ports[MAX_PORT];
static int ndev, ngroup, nport;
static location_t location;

/* A device information set: a snapshot of the class's devices, plus the ones created in it. */
typedef struct { int iface; int n; device_t d[MAX_DEV]; } devset_t;

/* The drivers this stand-in plays: which hardware id starts them and the interface they expose. */
typedef BOOL (*ioctl_fn)(unsigned fn, const uint8_t *in, DWORD inSize, uint8_t *out, DWORD outSize, DWORD *ret);
static BOOL port_host_ioctl(unsigned fn, const uint8_t *in, DWORD inSize, uint8_t *out, DWORD outSize, DWORD *ret);
static BOOL location_ioctl(unsigned fn, const uint8_t *in, DWORD inSize, uint8_t *out, DWORD outSize, DWORD *ret);
static const struct { const char *hwid; GUID iface; ioctl_fn ioctl; } drivers[] = {
    { "Root\\VirtualPortHost", { 0x5f6c66c5, 0xba8c, 0x4162, { 0x8d, 0x04, 0x58, 0xe6, 0xf9, 0x1f, 0xa4, 0x92 } }, port_host_ioctl },
    { "Root\\GeodeGnss", { 0xE9D83404, 0x6367, 0x4F24, { 0x93, 0x9C, 0x34, 0xA5, 0xBC, 0x79, 0x17, 0xE2 } }, location_ioctl },
};
#define NDRIVERS (int)(sizeof drivers / sizeof drivers[0])
static const char *VirtualPortHwid = "Root\\VirtualPort";
static const DEVPROPKEY PortGuidKey = { { 0x168a8fe0, 0x2a1e, 0x426d, { 0x8d, 0x9f, 0xbb, 0x18, 0x94, 0xcf, 0x8c, 0x31 } }, 2 };

static BOOL fail(int error) { errno = error; return 0; }

static const char *state_path(void) { const char *p = getenv("WINDEVICES_STATE"); return p && *p ? p : "windevices.state"; }

static void guid_str(const GUID *g, char *s)
{
    sprintf(s, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", g->d1, g->d2, g->d3,
        g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

static int guid_parse(const char *s, GUID *g)
{
    unsigned b[8];
    if (sscanf(s, "{%8x-%4hx-%4hx-%2x%2x-%2x%2x%2x%2x%2x%2x}", &g->d1, &g->d2, &g->d3,
            &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11) return 0;
    for (int i = 0; i < 8; i++) g->d4[i] = (uint8_t)b[i];
    return 1;
}

static int guid_eq(const GUID *a, const GUID *b) { return memcmp(a, b, sizeof(GUID)) == 0; }

static void load(void)
{
    char line[1024], a[64], b[64], c[256], d[64], e[64];
    ndev = ngroup = nport = 0;
    memset(&location, 0, sizeof location);
    FILE *f = fopen(state_path(), "r");
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        int n = 0;
        if (!strncmp(line, "device ", 7) && ndev < MAX_DEV) {
            device_t *v = &devs[ndev];
            memset(v, 0, sizeof *v);
            if (sscanf(line, "device %u %63s %255s %63s %63s %n", &v->inst, a, c, d, e, &n) < 5) continue;
            guid_parse(a, &v->cls);
            snprintf(v->hwids, sizeof v->hwids, "%s", c);
            char *slash = strchr(d, '/');
            if (slash && guid_parse(e, &v->val)) {
                *slash = 0;
                v->has_prop = guid_parse(d, &v->key.fmtid);
                v->key.pid = (DWORD)strtoul(slash + 1, NULL, 10);
            }
            snprintf(v->inf, sizeof v->inf, "%s", strcmp(line + n, "-") ? line + n : "");
            ndev++;
        } else if (!strncmp(line, "group ", 6) && ngroup < MAX_GROUP) {
            group_t *g = &groups[ngroup];
            memset(g, 0, sizeof *g);
            if (sscanf(line, "group %63s %u %d %d %n", a, &g->mode, &g->baud, &g->com, &n) < 4) continue;
            guid_parse(a, &g->guid);
            snprintf(g->name, sizeof g->name, "%s", line + n);
            ngroup++;
        } else if (!strncmp(line, "location ", 9)) {
            location_t *l = &location;
            if (sscanf(line, "location %63s %d %d %u %u %u %n", a, &l->use_virtual, &l->baud, &l->parity, &l->databits, &l->stopbits, &n) < 6) continue;
            guid_parse(a, &l->vguid);
            snprintf(l->source, sizeof l->source, "%s", strcmp(line + n, "-") ? line + n : "");
        } else if (!strncmp(line, "port ", 5) && nport < MAX_PORT) {
            port_t *p = &ports[nport];
            if (sscanf(line, "port %63s %63s %d", a, b, &p->writable) == 3 && guid_parse(a, &p->guid) && guid_parse(b, &p->group))
                nport++;
        }
    }
    fclose(f);
}

/* Written to a file of its own and renamed over the state, so that a reader (the other copy of this
 * library, loaded under another name) sees the old state or the new one, never half of it. */
static void save(void)
{
    char a[40], b[40], tmp[600];
    snprintf(tmp, sizeof tmp, "%s.%d.%lu", state_path(), (int)getpid(), (unsigned long)pthread_self());
    FILE *f = fopen(tmp, "w");
    if (!f) return;
    for (int i = 0; i < ndev; i++) {
        device_t *v = &devs[i];
        guid_str(&v->cls, a);
        fprintf(f, "device %u %s %s ", v->inst, a, v->hwids);
        if (v->has_prop) { guid_str(&v->key.fmtid, a); guid_str(&v->val, b); fprintf(f, "%s/%u %s ", a, v->key.pid, b); }
        else fprintf(f, "- - ");
        fprintf(f, "%s\n", *v->inf ? v->inf : "-");
    }
    for (int i = 0; i < ngroup; i++) {
        guid_str(&groups[i].guid, a);
        fprintf(f, "group %s %u %d %d %s\n", a, groups[i].mode, groups[i].baud, groups[i].com, groups[i].name);
    }
    for (int i = 0; i < nport; i++) {
        guid_str(&ports[i].guid, a); guid_str(&ports[i].group, b);
        fprintf(f, "port %s %s %d\n", a, b, ports[i].writable);
    }
    guid_str(&location.vguid, a);
    if (*location.source || location.baud) fprintf(f, "location %s %d %d %u %u %u %s\n", a, location.use_virtual, location.baud, location.parity, location.databits,
            location.stopbits, *location.source ? location.source : "-");
    fclose(f);
    rename(tmp, state_path());
}

static device_t *find_dev(unsigned inst)
{
    for (int i = 0; i < ndev; i++) if (devs[i].inst == inst) return &devs[i];
    return NULL;
}

/* UTF-16 to UTF-8 (BMP only) and back; both stop at the destination's size. */
static void narrow(const WCHAR *w, char *s, size_t size)
{
    size_t o = 0;
    for (; w && *w && o + 4 < size; w++) {
        if (*w < 0x80) s[o++] = (char)*w;
        else if (*w < 0x800) { s[o++] = (char)(0xC0 | *w >> 6); s[o++] = (char)(0x80 | (*w & 0x3F)); }
        else { s[o++] = (char)(0xE0 | *w >> 12); s[o++] = (char)(0x80 | (*w >> 6 & 0x3F)); s[o++] = (char)(0x80 | (*w & 0x3F)); }
    }
    s[o] = 0;
}

static size_t widen(const char *s, WCHAR *w, size_t count)
{
    size_t o = 0;
    const unsigned char *u = (const unsigned char *)s;
    while (*u && o + 1 < count) {
        if (*u < 0x80) w[o++] = *u++;
        else if ((*u & 0xE0) == 0xC0 && u[1]) { w[o++] = (WCHAR)((*u & 0x1F) << 6 | (u[1] & 0x3F)); u += 2; }
        else if (u[1] && u[2]) { w[o++] = (WCHAR)((*u & 0x0F) << 12 | (u[1] & 0x3F) << 6 | (u[2] & 0x3F)); u += 3; }
        else break;
    }
    w[o] = 0;
    return o;
}

/* Windows paths reach the host file system with forward slashes. */
static void host_path(const WCHAR *w, char *s, size_t size)
{
    narrow(w, s, size);
    for (char *c = s; *c; c++) if (*c == '\\') *c = '/';
}

static int has_hwid(const device_t *v, const char *hwid)
{
    char ids[256], *save_ptr;
    snprintf(ids, sizeof ids, "%s", v->hwids);
    for (char *t = strtok_r(ids, ";", &save_ptr); t; t = strtok_r(NULL, ";", &save_ptr))
        if (!strcasecmp(t, hwid)) return 1;
    return 0;
}

/* The driver started for a device with a driver installed, or -1. */
static int driver_of(const device_t *v)
{
    if (!*v->inf) return -1;
    for (int i = 0; i < NDRIVERS; i++) if (has_hwid(v, drivers[i].hwid)) return i;
    return -1;
}

static void interface_path(const device_t *v, char *s)
{
    char g[40];
    guid_str(&drivers[driver_of(v)].iface, g);
    sprintf(s, "\\\\?\\ROOT#GEODE#%04u#%s", v->inst, g);
}

static devset_t *new_set(void) { devset_t *set = calloc(1, sizeof(devset_t)); if (!set) errno = ERROR_INVALID_PARAMETER; return set; }

static device_t *set_dev(devset_t *set, const SP_DEVINFO_DATA *info)
{
    if (!set || set == INVALID_HANDLE || !info) return NULL;
    for (int i = 0; i < set->n; i++) if (set->d[i].inst == info->DevInst) return &set->d[i];
    return NULL;
}

/* ---- setupapi ---- */

static void *get_class_devs(const GUID *cls, DWORD flags)
{
    devset_t *set = new_set();
    if (!set) return INVALID_HANDLE;
    load();
    set->iface = (flags & DIGCF_DEVICEINTERFACE) != 0;
    for (int i = 0; i < ndev; i++) {
        int d = driver_of(&devs[i]);
        if (cls && (set->iface ? d < 0 || !guid_eq(&drivers[d].iface, cls) : !guid_eq(&devs[i].cls, cls))) continue;
        set->d[set->n++] = devs[i];
    }
    return set;
}

void *SetupDiCreateDeviceInfoList(const GUID *cls, void *hwnd)
{
    devset_t *set = new_set();
    return set ? set : INVALID_HANDLE;
}

BOOL SetupDiDestroyDeviceInfoList(void *set)
{
    if (!set || set == INVALID_HANDLE) return fail(ERROR_INVALID_HANDLE);
    free(set);
    return 1;
}

static void fill_info(const device_t *v, SP_DEVINFO_DATA *info)
{
    info->ClassGuid = v->cls;
    info->DevInst = v->inst;
    info->Reserved = 0;
}

BOOL SetupDiEnumDeviceInfo(devset_t *set, DWORD index, SP_DEVINFO_DATA *info)
{
    if (!set || set == INVALID_HANDLE || !info) return fail(ERROR_INVALID_PARAMETER);
    if (index >= (DWORD)set->n) return fail(ERROR_NO_MORE_ITEMS);
    fill_info(&set->d[index], info);
    return 1;
}

BOOL SetupDiCreateDeviceInfoW(devset_t *set, const WCHAR *name, const GUID *cls, const WCHAR *desc, void *hwnd, DWORD flags, SP_DEVINFO_DATA *info)
{
    if (!set || set == INVALID_HANDLE || !cls || set->n >= MAX_DEV) return fail(ERROR_INVALID_PARAMETER);
    device_t *v = &set->d[set->n];
    memset(v, 0, sizeof *v);
    v->cls = *cls;
    v->inst = 0x80000000u | (unsigned)set->n++; /* not registered yet */
    if (info) fill_info(v, info);
    return 1;
}

BOOL SetupDiGetDeviceRegistryPropertyW(devset_t *set, SP_DEVINFO_DATA *info, DWORD prop, DWORD *type, uint8_t *buf, DWORD size, DWORD *required)
{
    device_t *v = set_dev(set, info);
    if (!v || prop != SPDRP_HARDWAREID) return fail(ERROR_INVALID_PARAMETER);
    if (!*v->hwids) return fail(ERROR_INVALID_DATA);
    WCHAR w[260];
    size_t len = widen(v->hwids, w, 259);
    for (size_t i = 0; i < len; i++) if (w[i] == ';') w[i] = 0;
    w[len + 1] = 0;
    DWORD need = (DWORD)((len + 2) * sizeof(WCHAR));
    if (required) *required = need;
    if (type) *type = REG_MULTI_SZ;
    if (!buf || size < need) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buf, w, need);
    return 1;
}

BOOL SetupDiSetDeviceRegistryPropertyW(devset_t *set, SP_DEVINFO_DATA *info, DWORD prop, const uint8_t *buf, DWORD size)
{
    device_t *v = set_dev(set, info);
    if (!v || prop != SPDRP_HARDWAREID || !buf) return fail(ERROR_INVALID_PARAMETER);
    WCHAR w[260] = { 0 };
    memcpy(w, buf, size < sizeof w - 4 ? size : sizeof w - 4);
    char *o = v->hwids, *end = v->hwids + sizeof v->hwids;
    *o = 0;
    for (const WCHAR *p = w; *p && o < end - 2; p++) {
        char one[128];
        narrow(p, one, sizeof one);
        o += snprintf(o, (size_t)(end - o), "%s%s", o == v->hwids ? "" : ";", one);
        while (*p) p++;
    }
    return 1;
}

BOOL SetupDiGetDevicePropertyW(devset_t *set, SP_DEVINFO_DATA *info, const DEVPROPKEY *key, DWORD *type, uint8_t *buf, DWORD size, DWORD *required, DWORD flags)
{
    device_t *v = set_dev(set, info);
    if (!v || !key) return fail(ERROR_INVALID_PARAMETER);
    if (!v->has_prop || !guid_eq(&v->key.fmtid, &key->fmtid) || v->key.pid != key->pid) return fail(ERROR_NOT_FOUND);
    if (type) *type = DEVPROP_TYPE_GUID;
    if (required) *required = sizeof(GUID);
    if (!buf || size < sizeof(GUID)) return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buf, &v->val, sizeof(GUID));
    return 1;
}

BOOL SetupDiSetDevicePropertyW(devset_t *set, SP_DEVINFO_DATA *info, const DEVPROPKEY *key, DWORD type, const uint8_t *buf, DWORD size, DWORD flags)
{
    device_t *v = set_dev(set, info);
    if (!v || !key || type != DEVPROP_TYPE_GUID || !buf || size != sizeof(GUID)) return fail(ERROR_INVALID_PARAMETER);
    v->has_prop = 1;
    v->key = *key;
    memcpy(&v->val, buf, sizeof(GUID));
    if (v->inst & 0x80000000u) return 1;
    load();
    device_t *stored = find_dev(v->inst);
    if (!stored) return fail(ERROR_NO_SUCH_DEVINST);
    stored->has_prop = 1; stored->key = v->key; stored->val = v->val;
    save();
    return 1;
}

BOOL SetupDiCallClassInstaller(DWORD dif, devset_t *set, SP_DEVINFO_DATA *info)
{
    device_t *v = set_dev(set, info);
    if (!v || dif != DIF_REGISTERDEVICE || !(v->inst & 0x80000000u)) return fail(ERROR_INVALID_PARAMETER);
    load();
    if (ndev >= MAX_DEV) return fail(ERROR_INVALID_PARAMETER);
    unsigned inst = 0;
    for (int i = 0; i < ndev; i++) if (devs[i].inst >= inst) inst = devs[i].inst + 1;
    v->inst = inst;
    devs[ndev++] = *v;
    save();
    fill_info(v, info);
    return 1;
}

BOOL SetupDiGetINFClassW(const WCHAR *inf, GUID *cls, WCHAR *name, DWORD size, DWORD *required)
{
    char path[1024], line[512], cname[128] = "";
    int have_guid = 0;
    host_path(inf, path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return fail(ERROR_FILE_NOT_FOUND);
    while (fgets(line, sizeof line, f)) {
        char *eq = strchr(line, '='), *k = line, *val;
        if (!eq) continue;
        *eq = 0;
        while (*k == ' ' || *k == '\t') k++;
        for (char *e = eq - 1; e >= k && (*e == ' ' || *e == '\t'); e--) *e = 0;
        val = eq + 1 + strspn(eq + 1, " \t");
        val[strcspn(val, " \t\r\n;")] = 0;
        if (!strcasecmp(k, "Class")) snprintf(cname, sizeof cname, "%s", val);
        else if (!strcasecmp(k, "ClassGuid")) have_guid = guid_parse(val, cls);
    }
    fclose(f);
    if (!have_guid || !*cname) return fail(ERROR_INVALID_DATA);
    if (required) *required = (DWORD)strlen(cname) + 1;
    if (!name || size < strlen(cname) + 1) return fail(ERROR_INSUFFICIENT_BUFFER);
    widen(cname, name, size);
    return 1;
}

BOOL SetupDiEnumDeviceInterfaces(devset_t *set, SP_DEVINFO_DATA *info, const GUID *iface, DWORD index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (!set || set == INVALID_HANDLE || !set->iface || !iface || !data) return fail(ERROR_INVALID_PARAMETER);
    if (index >= (DWORD)set->n) return fail(ERROR_NO_MORE_ITEMS);
    data->InterfaceClassGuid = *iface;
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = set->d[index].inst;
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetailW(devset_t *set, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail, DWORD size, DWORD *required, SP_DEVINFO_DATA *info)
{
    SP_DEVINFO_DATA key = { 0 };
    if (!data) return fail(ERROR_INVALID_PARAMETER);
    key.DevInst = (DWORD)data->Reserved;
    device_t *v = set_dev(set, &key);
    if (!v || driver_of(v) < 0) return fail(ERROR_INVALID_PARAMETER);
    char path[128];
    interface_path(v, path);
    DWORD need = (DWORD)(4 + (strlen(path) + 1) * sizeof(WCHAR));
    if (required) *required = need;
    if (!detail || size < need) return fail(ERROR_INSUFFICIENT_BUFFER);
    widen(path, (WCHAR *)(detail + 4), strlen(path) + 1);
    if (info) fill_info(v, info);
    return 1;
}

/* ---- newdev ---- */

/* What a driver does when it starts: the port driver gives its device a port GUID unless one was
 * set before. */
static void start_driver(device_t *v)
{
    if (!has_hwid(v, VirtualPortHwid) || v->has_prop) return;
    FILE *r = fopen("/dev/urandom", "rb");
    if (!r || fread(&v->val, sizeof(GUID), 1, r) != 1) memset(&v->val, 0x5A, sizeof(GUID));
    if (r) fclose(r);
    v->val.d3 = (uint16_t)((v->val.d3 & 0x0FFF) | 0x4000);
    v->val.d4[0] = (uint8_t)((v->val.d4[0] & 0x3F) | 0x80);
    v->key = PortGuidKey;
    v->has_prop = 1;
}

BOOL UpdateDriverForPlugAndPlayDevicesW(void *hwnd, const WCHAR *hwid, const WCHAR *inf, DWORD flags, BOOL *reboot)
{
    char id[128], path[512];
    if (!hwid || !inf) return fail(ERROR_INVALID_PARAMETER);
    narrow(hwid, id, sizeof id);
    host_path(inf, path, sizeof path);
    FILE *f = fopen(path, "r");
    if (!f) return fail(ERROR_FILE_NOT_FOUND);
    fclose(f);
    load();
    int found = 0;
    for (int i = 0; i < ndev; i++) {
        if (!has_hwid(&devs[i], id)) continue;
        snprintf(devs[i].inf, sizeof devs[i].inf, "%s", path);
        start_driver(&devs[i]);
        found = 1;
    }
    if (!found) return fail(ERROR_NO_SUCH_DEVINST);
    save();
    if (reboot) *reboot = 0;
    return 1;
}

BOOL DiUninstallDevice(void *hwnd, devset_t *set, SP_DEVINFO_DATA *info, DWORD flags, BOOL *reboot)
{
    device_t *v = set_dev(set, info);
    if (!v || (v->inst & 0x80000000u)) return fail(ERROR_INVALID_PARAMETER);
    load();
    device_t *stored = find_dev(v->inst);
    if (!stored) return fail(ERROR_NO_SUCH_DEVINST);
    memmove(stored, stored + 1, (size_t)(devs + --ndev - stored) * sizeof *stored);
    save();
    if (reboot) *reboot = 0;
    return 1;
}

/* ---- kernel32: device handles and IOCTLs ---- */

static void *create_file(const WCHAR *name)
{
    char want[256], path[128];
    narrow(name, want, sizeof want);
    load();
    for (int i = 0; i < ndev; i++) {
        if (driver_of(&devs[i]) < 0) continue;
        interface_path(&devs[i], path);
        if (!strcasecmp(path, want)) return (void *)(uintptr_t)(HANDLE_TAG | devs[i].inst);
    }
    errno = ERROR_FILE_NOT_FOUND;
    return INVALID_HANDLE;
}

static BOOL device_io_control(void *h, DWORD code, const uint8_t *in, DWORD inSize, uint8_t *out, DWORD outSize, DWORD *ret)
{
    uintptr_t v = (uintptr_t)h;
    if ((v & 0xFF000000u) != HANDLE_TAG) return fail(ERROR_INVALID_HANDLE);
    load();
    device_t *d = find_dev((unsigned)(v & 0xFFFFFF));
    int drv = d ? driver_of(d) : -1;
    if (drv < 0) return fail(ERROR_INVALID_HANDLE);
    DWORD n = 0;
    BOOL ok = drivers[drv].ioctl((code >> 2) & 0xFFF, in, inSize, out, outSize, &n);
    if (ret) *ret = n;
    return ok;
}

/* ---- the virtual port host driver, with its structs as VirtualPortDriverConfigurator lays them out ---- */

#pragma pack(push, 4)
typedef struct { uint32_t source_mode; int32_t baud_rate, com_index; WCHAR name[100]; uint8_t pad[724 - 212]; } port_group_config_t;
typedef struct { GUID port_group; BOOL writable; } port_config_t;
typedef struct { GUID guid; port_group_config_t config; } set_group_config_params_t;
typedef struct { GUID guid; port_config_t config; } set_port_config_params_t;
typedef struct { BOOL active; uint32_t com_index; GUID port_guid; BOOL present; } port_status_t;
typedef struct { port_status_t status; port_config_t config; } port_info_t;
#pragma pack(pop)

static group_t *find_group(const GUID *g) { for (int i = 0; i < ngroup; i++) if (guid_eq(&groups[i].guid, g)) return &groups[i]; return NULL; }
static port_t *find_port(const GUID *g) { for (int i = 0; i < nport; i++) if (guid_eq(&ports[i].guid, g)) return &ports[i]; return NULL; }

static BOOL port_host_ioctl(unsigned fn, const uint8_t *in, DWORD inSize, uint8_t *out, DWORD outSize, DWORD *ret)
{
    switch (fn) {
    case 0x802: { /* get port config */
        port_t *p = inSize >= sizeof(GUID) ? find_port((const GUID *)in) : NULL;
        if (!p) return fail(ERROR_NOT_FOUND);
        if (outSize < sizeof(port_config_t)) return fail(ERROR_INSUFFICIENT_BUFFER);
        port_config_t c = { p->group, p->writable };
        memcpy(out, &c, sizeof c);
        *ret = sizeof c;
        return 1;
    }
    case 0x803: { /* get group config */
        group_t *g = inSize >= sizeof(GUID) ? find_group((const GUID *)in) : NULL;
        if (!g) return fail(ERROR_NOT_FOUND);
        if (outSize < sizeof(port_group_config_t)) return fail(ERROR_INSUFFICIENT_BUFFER);
        port_group_config_t c = { g->mode, g->baud, g->com, { 0 }, { 0 } };
        widen(g->name, c.name, 100);
        memcpy(out, &c, sizeof c);
        *ret = sizeof c;
        return 1;
    }
    case 0x804: { /* set port config */
        if (inSize < sizeof(set_port_config_params_t)) return fail(ERROR_INVALID_PARAMETER);
        const set_port_config_params_t *s = (const void *)in;
        port_t *p = find_port(&s->guid);
        if (!p) { if (nport >= MAX_PORT) return fail(ERROR_INVALID_PARAMETER); p = &ports[nport++]; p->guid = s->guid; }
        p->group = s->config.port_group;
        p->writable = s->config.writable != 0;
        save();
        return 1;
    }
    case 0x805: { /* set group config */
        if (inSize < sizeof(set_group_config_params_t)) return fail(ERROR_INVALID_PARAMETER);
        const set_group_config_params_t *s = (const void *)in;
        group_t *g = find_group(&s->guid);
        if (!g) { if (ngroup >= MAX_GROUP) return fail(ERROR_INVALID_PARAMETER); g = &groups[ngroup++]; g->guid = s->guid; }
        WCHAR name[100];
        memcpy(name, s->config.name, sizeof name);
        name[99] = 0;
        g->mode = s->config.source_mode;
        g->baud = s->config.baud_rate;
        g->com = s->config.com_index;
        narrow(name, g->name, sizeof g->name);
        save();
        return 1;
    }
    case 0x808: /* port count */
    case 0x809: { /* all ports: a count, then one port_info_t a port */
        uint32_t count = 0;
        for (int i = 0; i < ndev; i++) {
            const device_t *v = &devs[i];
            if (!has_hwid(v, VirtualPortHwid) || !*v->inf || !v->has_prop) continue;
            if (fn == 0x809) {
                if (outSize < 4 + (count + 1) * sizeof(port_info_t)) return fail(ERROR_INSUFFICIENT_BUFFER);
                port_t *p = find_port(&v->val);
                /* A port is COMn with n its device instance. */
                port_info_t info = { { 0, v->inst, v->val, 1 }, { { 0 }, 0 } };
                if (p) { info.config.port_group = p->group; info.config.writable = p->writable; }
                memcpy(out + 4 + count * sizeof info, &info, sizeof info);
            }
            count++;
        }
        if (outSize < 4) return fail(ERROR_INSUFFICIENT_BUFFER);
        memcpy(out, &count, 4);
        *ret = fn == 0x808 ? 4 : 4 + count * (DWORD)sizeof(port_info_t);
        return 1;
    }
    default:
        return fail(ERROR_INVALID_FUNCTION);
    }
}

/* Events for overlapped calls: every call here completes at once, so an event is only a handle. */
void *CreateEventW(void *security, BOOL manual, BOOL initial, const WCHAR *name)
{
    static unsigned next;
    return (void *)(uintptr_t)(0x5E000000u | (++next & 0xFFFFFF));
}

/* ---- the GNSS location driver, with its structs as LocationDriverConfigurator lays them out ---- */

typedef struct { WCHAR port_name[260]; int32_t baud_rate; uint8_t parity, data_bits, stop_bits; BOOL use_virtual_port; GUID virtual_port_guid; } gnss_config_t;
typedef struct { BOOL active; uint32_t error, inner_error, reader_state; } gnss_status_t;
enum { GNSS_NONE = 0, GNSS_SOURCE_OPEN_FAILED = 3 };
enum { READER_ACTIVE = 1, READER_FAILED = 2, READER_IDLE = 3 };

/* The driver reads its source when it has one: the port host's interface when it reads a virtual
 * port, else the path it was given ("\\.\" dropped), which must exist on this machine. */
static gnss_status_t location_status(void)
{
    gnss_status_t st = { 0, GNSS_NONE, 0, READER_IDLE };
    if (!*location.source) return st;
    int found = 0;
    if (location.use_virtual) {
        char path[128];
        for (int i = 0; i < ndev && !found; i++) {
            if (driver_of(&devs[i]) < 0 || drivers[driver_of(&devs[i])].ioctl != port_host_ioctl) continue;
            interface_path(&devs[i], path);
            found = !strcasecmp(path, location.source);
        }
    } else {
        const char *path = strncmp(location.source, "\\\\.\\", 4) ? location.source : location.source + 4;
        FILE *f = fopen(path, "rb");
        if (f) { found = 1; fclose(f); }
    }
    if (found) { st.active = 1; st.reader_state = READER_ACTIVE; }
    else { st.error = GNSS_SOURCE_OPEN_FAILED; st.inner_error = ERROR_FILE_NOT_FOUND; st.reader_state = READER_FAILED; }
    return st;
}

static BOOL location_ioctl(unsigned fn, const uint8_t *in, DWORD inSize, uint8_t *out, DWORD outSize, DWORD *ret)
{
    switch (fn) {
    case 0x801: { /* get config */
        if (outSize < sizeof(gnss_config_t)) return fail(ERROR_INSUFFICIENT_BUFFER);
        gnss_config_t c;
        memset(&c, 0, sizeof c);
        widen(location.source, c.port_name, 260);
        c.baud_rate = location.baud;
        c.parity = (uint8_t)location.parity;
        c.data_bits = (uint8_t)location.databits;
        c.stop_bits = (uint8_t)location.stopbits;
        c.use_virtual_port = location.use_virtual;
        c.virtual_port_guid = location.vguid;
        memcpy(out, &c, sizeof c);
        *ret = sizeof c;
        return 1;
    }
    case 0x802: { /* get status */
        if (outSize < sizeof(gnss_status_t)) return fail(ERROR_INSUFFICIENT_BUFFER);
        gnss_status_t st = location_status();
        memcpy(out, &st, sizeof st);
        *ret = sizeof st;
        return 1;
    }
    case 0x803: { /* set config */
        if (inSize < sizeof(gnss_config_t)) return fail(ERROR_INVALID_PARAMETER);
        gnss_config_t c;
        memcpy(&c, in, sizeof c);
        c.port_name[259] = 0;
        narrow(c.port_name, location.source, sizeof location.source);
        if (strchr(location.source, '\n')) return fail(ERROR_INVALID_PARAMETER);
        location.baud = c.baud_rate;
        location.parity = c.parity;
        location.databits = c.data_bits;
        location.stopbits = c.stop_bits;
        location.use_virtual = c.use_virtual_port != 0;
        location.vguid = c.virtual_port_guid;
        save();
        return 1;
    }
    default:
        return fail(ERROR_INVALID_FUNCTION);
    }
}

/* The calls a program makes from several threads at once (the app's monitor and its screens) take
 * turns: each loads the state, works on it and saves it. */
static pthread_mutex_t state_lock = PTHREAD_MUTEX_INITIALIZER;

void *SetupDiGetClassDevsW(const GUID *cls, const WCHAR *enumerator, void *hwnd, DWORD flags)
{
    pthread_mutex_lock(&state_lock);
    void *set = get_class_devs(cls, flags);
    int error = errno;
    pthread_mutex_unlock(&state_lock);
    errno = error;
    return set;
}

void *CreateFileW(const WCHAR *name, DWORD access, DWORD share, void *security, DWORD disposition, DWORD flags, void *tmpl)
{
    pthread_mutex_lock(&state_lock);
    void *h = create_file(name);
    int error = errno;
    pthread_mutex_unlock(&state_lock);
    errno = error;
    return h;
}

BOOL DeviceIoControl(void *h, DWORD code, const uint8_t *in, DWORD inSize, uint8_t *out, DWORD outSize, DWORD *ret, void *overlapped)
{
    pthread_mutex_lock(&state_lock);
    BOOL ok = device_io_control(h, code, in, inSize, out, outSize, ret);
    int error = errno;
    pthread_mutex_unlock(&state_lock);
    errno = error;
    return ok;
}
