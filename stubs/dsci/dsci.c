/* Stand-in for DSCI.dll, the native device server search library that the project declares in
 * Selmeria/Device/TPEInformation/DSCI.cs. It exports only the functions that the search,
 * unlock and locate paths call, with the callers' signatures and struct layouts, and asks the
 * stand-in device (stubs/device) over UDP on loopback for everything it reports. */
#define LIBNAME "dsci"
#include "dscommon.h"

#define DSC_OK 1
#define DSC_FAIL -1
#define DSC_TOUT -2
#define DSC_SOCKET -3
#define DSC_USER_BREAK -4
#define DSC_PARAM -5
#define DSC_MAX_LIMIT -10
#define DSC_NOT_LOGIN -12
#define DSC_PASS_FAIL -13
#define DW_SEND_DATA 20

#pragma pack(push, 1)
typedef struct {
    uint32_t apid;
    uint16_t hwid, flag;
    uint32_t real_ip_addr, pseudo_ip_addr, real_ip_addr2, pseudo_ip_addr2;
    uint8_t from_ip_flag;
    uint32_t host_ip_addr, scope_id;
    char real_ip_addr_v6[32][40], pseudo_ip_addr_v6[32][40], host_ip_addr_v6[40];
    uint8_t mac[6], mac2[6];
    uint16_t reserved1;
    uint32_t serial_no_1g;
    int32_t socket_v4;
} DS_INFO;
#pragma pack(pop)

typedef struct { uint16_t tot_len; uint8_t capa_len; uint8_t capa_resv_data[512]; } DSINFO;
typedef struct { uint32_t firm_version, bios_version, serial_no; uint16_t flag, DSCI_Ver; } KERNELINFO;

_Static_assert(sizeof(DS_INFO) == 2655, "DS_INFO");
_Static_assert(sizeof(DSINFO) == 516, "DSINFO");
_Static_assert(sizeof(KERNELINFO) == 16, "KERNELINFO");

typedef int (*enum_proc)(DS_INFO *);
typedef int (*lib_proc)(int func, int step, int value, void *user);

static int g_tmo = 1000, g_retry = 3;

static int code(int x)
{
    return x == XR_OK ? DSC_OK : x == XR_TOUT ? DSC_TOUT : x == XR_BREAK ? DSC_USER_BREAK : DSC_SOCKET;
}

EXPORT int dsc_init(void)
{
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0) return 0;
    close(s);
    return 1;
}

EXPORT void dsc_SetSearchOpt(int timeout, int retrycnt)
{
    g_tmo = timeout;
    g_retry = retrycnt;
}

static int report(const struct dev *d, void *cb)
{
    DS_INFO info;
    memset(&info, 0, sizeof info);
    info.apid = d->apid;
    info.hwid = d->hwid;
    info.real_ip_addr = info.pseudo_ip_addr = d->ip;
    info.from_ip_flag = 1;
    info.host_ip_addr = host_ip();
    snprintf(info.real_ip_addr_v6[0], 40, "%s", d->ip6);
    snprintf(info.pseudo_ip_addr_v6[0], 40, "%s", d->ip6);
    memcpy(info.mac, d->mac, 6);
    info.socket_v4 = d->ip != 0;
    return ((enum_proc)cb)(&info);
}

EXPORT int dsc_EnumSearch(short family, const char *server_ip, enum_proc proc)
{
    unsigned char a[16];
    const char *t = server_ip;
    if (!proc) return DSC_PARAM;
    if (!t || !*t || !strcmp(t, "255.255.255.255")) t = NULL;
    else if (inet_pton(family == 23 ? AF_INET6 : AF_INET, t, a) != 1) return DSC_PARAM;
    return code(enum_search(t, NULL, 0, g_tmo, g_retry, report, (void *)proc));
}

EXPORT int dsc_EnumSearch_list(const uint32_t *server_ip, enum_proc proc, int count)
{
    if (!server_ip || !proc || count <= 0) return DSC_PARAM;
    return code(enum_search(NULL, server_ip, count, g_tmo, g_retry, report, (void *)proc));
}

EXPORT int dsc_Attach(DS_INFO *info, int *handle)
{
    if (!info || !handle) return DSC_PARAM;
    int lan2 = (info->from_ip_flag & 2) != 0;
    uint32_t ip = lan2 ? info->pseudo_ip_addr2 : info->pseudo_ip_addr ? info->pseudo_ip_addr : info->real_ip_addr;
    char ip6[40];
    snprintf(ip6, sizeof ip6, "%.39s", info->pseudo_ip_addr_v6[0][0] ? info->pseudo_ip_addr_v6[0] : info->real_ip_addr_v6[0]);
    if (!ip && !ip6[0]) return DSC_PARAM;
    int h = h_alloc(ip, ip6, lan2 ? info->mac2 : info->mac);
    if (h < 0) return DSC_MAX_LIMIT;
    *handle = h;
    return DSC_OK;
}

EXPORT int dsc_Detach(int dshandle)
{
    if (dshandle < 0 || dshandle >= MAXH) return DSC_PARAM;
    h_free(dshandle);
    return DSC_OK;
}

EXPORT int dsc_LibSetTimeout(int dshandle, int timeout, int retrycnt)
{
    int ok = 0;
    pthread_mutex_lock(&HL);
    if (dshandle >= 0 && dshandle < MAXH && H[dshandle].used) {
        H[dshandle].tmo = timeout;
        H[dshandle].retry = retrycnt;
        ok = 1;
    }
    pthread_mutex_unlock(&HL);
    return ok ? DSC_OK : DSC_PARAM;
}

/* the progress callback and its user data are handed back on every try; 0 from it aborts */
EXPORT int dsc_LibSetProc(int dshandle, lib_proc proc, void *user)
{
    int ok = 0;
    pthread_mutex_lock(&HL);
    if (dshandle >= 0 && dshandle < MAXH && H[dshandle].used) {
        H[dshandle].proc = (void *)proc;
        H[dshandle].user_data = user;
        ok = 1;
    }
    pthread_mutex_unlock(&HL);
    return ok ? DSC_OK : DSC_PARAM;
}

static int progress(void *c, int try)
{
    const struct handle *h = c;
    return !h->proc || ((lib_proc)h->proc)(0, DW_SEND_DATA, try, h->user_data);
}

/* the handle's device as it is now */
static int query(int dshandle, struct dev *d)
{
    struct handle c;
    if (!h_get(dshandle, &c)) return DSC_PARAM;
    return code(h_query(&c, d, progress, &c));
}

static uint32_t bcd(uint32_t v) { return ((v / 10) % 10) << 4 | v % 10; }

EXPORT int dsc_GetKernelInfo(int dshandle, KERNELINFO *info)
{
    struct dev d;
    int r = info ? query(dshandle, &d) : DSC_PARAM;
    if (r != DSC_OK) return r;
    memset(info, 0, sizeof *info);
    info->firm_version = bcd(d.fw[0]) << 24 | bcd(d.fw[1]) << 16 | bcd(d.fw[2]) << 8;
    info->serial_no = d.serial;
    /* 0x01 has a password, 0x10 build date known, 0x40 capability blob (op3) available */
    info->flag = (d.locked ? 0x01 : 0) | (d.build ? 0x10 : 0) | 0x40;
    return DSC_OK;
}

/* capability blob: 4 bytes capability, then "Key=value\n" text entries */
EXPORT int dsc_GetDSInfo_op3(int dshandle, DSINFO *dsinfo)
{
    struct dev d;
    int r = dsinfo ? query(dshandle, &d) : DSC_PARAM;
    if (r != DSC_OK) return r;
    memset(dsinfo, 0, sizeof *dsinfo);
    memcpy(dsinfo->capa_resv_data, &d.cap, 4);
    int n = snprintf((char *)dsinfo->capa_resv_data + 4, 508, "Model=%s\nFeature=%x\n%s", d.model,
                     d.newsetup ? 0x40 : 0, d.locked ? "UserAccount=1\n" : "");
    dsinfo->capa_len = 4;
    dsinfo->tot_len = (uint16_t)(4 + (n < 508 ? n : 507));
    return DSC_OK;
}

EXPORT int dsc_GetName(int dshandle, char *name)
{
    struct dev d;
    int r = name ? query(dshandle, &d) : DSC_PARAM;
    if (r == DSC_OK) snprintf(name, 40, "%s", d.name);
    return r;
}

EXPORT int dsc_GetConsole(int dshandle, int *settings)
{
    struct dev d;
    int r = settings ? query(dshandle, &d) : DSC_PARAM;
    if (r == DSC_OK) *settings = d.console;
    return r;
}

static int build_date(int dshandle, uint32_t *date)
{
    struct dev d;
    int r = date ? query(dshandle, &d) : DSC_PARAM;
    if (r != DSC_OK) return r;
    if (!d.build) return DSC_FAIL;
    *date = d.build;
    return DSC_OK;
}

EXPORT int dsc_GetBuildDate(int dshandle, uint32_t *build_date_out) { return build_date(dshandle, build_date_out); }
EXPORT int dsc_GetMGate_System_VersionBuildDate(int dshandle, uint32_t *d) { return build_date(dshandle, d); }

/* Static ARP entries and host routes towards a device's pseudo IP: the stand-in device is on
 * loopback, where none is needed, so these do nothing. */
EXPORT void DoSetIpNetEntry(uint32_t ip, const uint8_t *mac, uint32_t if_ip) { (void)ip; (void)mac; (void)if_ip; }
EXPORT void DoDeleteIpNetEntry(uint32_t ip, uint32_t if_ip, const uint8_t *mac) { (void)ip; (void)if_ip; (void)mac; }
EXPORT void DoSetIpForwardEntry(uint32_t dest, uint32_t mask, uint32_t gw, uint32_t if_ip, uint32_t metric)
{
    (void)dest; (void)mask; (void)gw; (void)if_ip; (void)metric;
}
EXPORT void DoDeleteIpForwardEntry(uint32_t dest) { (void)dest; }

EXPORT int dsc_Login_Express(int dshandle, const char *uid, const char *password)
{
    struct handle c;
    int ok;
    if (!h_get(dshandle, &c)) return DSC_PARAM;
    int r = dev_op(&c, "login", uid, password, NULL, &ok);
    if (r != XR_OK) return code(r);
    h_set_login(dshandle, uid ? uid : "", password ? password : "", ok);
    return ok ? DSC_OK : DSC_PASS_FAIL;
}

EXPORT int dsc_Logout(int dshandle)
{
    struct handle c;
    if (!h_get(dshandle, &c)) return DSC_PARAM;
    h_set_login(dshandle, "", "", 0);
    return DSC_OK;
}

EXPORT int dsc_Locate(int dshandle, int sw)
{
    struct handle c;
    int ok;
    if (!h_get(dshandle, &c)) return DSC_PARAM;
    if (!c.logged) return DSC_NOT_LOGIN;
    int r = dev_op(&c, "locate", c.user, c.pass, sw ? "on=1\n" : "on=0\n", &ok);
    if (r != XR_OK) return code(r);
    return ok ? DSC_OK : DSC_FAIL;
}
