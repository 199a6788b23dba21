/* Stand-in for sdsci.dll, the native search library for the newer (web-managed) device servers
 * that the project declares in Selmeria/Device/TPEInformation/SDSCI.cs. It exports only the
 * functions that the search, unlock and locate paths call, with the callers' signatures and struct
 * layouts, and asks the stand-in device (stubs/device) over UDP on loopback for what it reports. */
#define LIBNAME "sdsci"
#include "dscommon.h"

#define SDSC_OK 1
#define SDSC_FAIL -1
#define SDSC_CURL_INIT -3
#define SDSC_CURL_PERFORM -4
#define SDSC_PARAM -6
#define SDSC_NOT_LOGIN -7
#define SDSC_MAX_LIMIT -9

#pragma pack(push, 1)
typedef struct {
    uint32_t apid;
    uint16_t hwid, flag;
    uint32_t real_ip_addr, pseudo_ip_addr, real_ip_addr2, pseudo_ip_addr2;
    char real_ip_addr_v6[32][40], pseudo_ip_addr_v6[32][40], host_ip_addr_v6[40];
    uint8_t mac[6], mac2[6];
    uint8_t from_ip_flag;
    uint32_t host_ip_addr;
    char model[40], configProtocol[40], productType[40], api_prefix[256];
} SDS_INFO;

typedef struct {
    uint8_t should_set_default_account;
    char login_message[257], login_failure_message[257], server_name[129];
    uint8_t reach_max_session;
} LOGIN_PAGE;

typedef struct {
    char modelName[41];
    uint8_t configImport, configExport, certImport, fwrUpgrade, allowList, httpIpv4Console, httpsIpv4Console,
        httpsIpv6Console, assignIpv4IpAddr, assignIpv6IpAddr, deviceRestart, deviceResetToDefault, supp3GDriver;
    int32_t serialPortNum;
} DEVICE_SERVICE_INFO_RESPONSE;

typedef struct { int32_t code; char message[257]; } ERROR_INFO;
typedef struct { char username[33], password[257]; } LOGIN;
typedef struct { char time[33], ip[40]; } LOGIN_TIME;
typedef struct {
    int32_t account_id;
    char account_name[33];
    uint8_t should_mandatory_change_password, is_lifetime_expired, is_password_changed_by_me, is_authenticated_by_remote;
    char changed_password_time[33], successful_login_time[33], failure_login_time[3][33];
    LOGIN_TIME successful_login, failure_login[3];
    char x_xsrf_token[65];
    int32_t product_permissions, permissions[7];
    struct { int32_t id; char name[32]; } groups;
    struct { int32_t code; char error_messgae[257], login_failure_message[257]; int32_t reach_max_session; } error;
} LOGIN_RESPONSE;

typedef struct { int32_t locate_option, duration; } SET_LOCATE;
typedef struct { char message[257]; ERROR_INFO error; } SET_LOCATE_RESPONSE;
typedef struct { int32_t password_min_len, enable_one_digit, enable_mixed_case_letters, enable_special_character; } PASSWORD_STRENGTH;
typedef struct { char username[33], password[257], timeZoneId[41]; } DEFAULT_ACCOUNT;
typedef struct { int32_t account_id; ERROR_INFO error; } DEFAULT_ACCOUNT_RESPONSE;
#pragma pack(pop)

_Static_assert(sizeof(SDS_INFO) == 3017, "SDS_INFO");
_Static_assert(sizeof(LOGIN_PAGE) == 645, "LOGIN_PAGE");
_Static_assert(sizeof(DEVICE_SERVICE_INFO_RESPONSE) == 58, "DEVICE_SERVICE_INFO_RESPONSE");
_Static_assert(sizeof(LOGIN) == 290, "LOGIN");
_Static_assert(sizeof(LOGIN_RESPONSE) == 1153, "LOGIN_RESPONSE");
_Static_assert(sizeof(SET_LOCATE_RESPONSE) == 518, "SET_LOCATE_RESPONSE");
_Static_assert(sizeof(PASSWORD_STRENGTH) == 16, "PASSWORD_STRENGTH");
_Static_assert(sizeof(DEFAULT_ACCOUNT) == 331, "DEFAULT_ACCOUNT");
_Static_assert(sizeof(DEFAULT_ACCOUNT_RESPONSE) == 265, "DEFAULT_ACCOUNT_RESPONSE");

typedef int (*enum_proc)(SDS_INFO *);

/* capability bits (as in the project's model table): 0x10000 SSL/https, 0x100000 IPv6, 0x260000 no allow-list */
#define CAP_SSL 0x10000u
#define CAP_IPV6 0x100000u
#define CAP_NOACL 0x260000u

static int g_tmo = 1000, g_retry = 3;

static int code(int x)
{
    return x == XR_OK ? SDSC_OK : x == XR_TOUT ? SDSC_CURL_PERFORM : x == XR_BREAK ? SDSC_FAIL : SDSC_CURL_INIT;
}

EXPORT int sdsc_init(void)
{
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0) return SDSC_FAIL;
    close(s);
    return SDSC_OK;
}

EXPORT void sdsc_SetSearchOpt(int timeout, int retrycnt)
{
    g_tmo = timeout;
    g_retry = retrycnt;
}

static int report(const struct dev *d, void *cb)
{
    SDS_INFO info;
    memset(&info, 0, sizeof info);
    info.apid = d->apid;
    info.hwid = d->hwid;
    info.real_ip_addr = info.pseudo_ip_addr = d->ip;
    snprintf(info.real_ip_addr_v6[0], 40, "%s", d->ip6);
    snprintf(info.pseudo_ip_addr_v6[0], 40, "%s", d->ip6);
    memcpy(info.mac, d->mac, 6);
    info.from_ip_flag = 1;
    info.host_ip_addr = host_ip();
    snprintf(info.model, sizeof info.model, "%s", d->model);
    snprintf(info.productType, sizeof info.productType, "%s", d->productType);
    snprintf(info.configProtocol, sizeof info.configProtocol, "%s", d->configProtocol);
    return ((enum_proc)cb)(&info);
}

/* the service name is what the device advertises; the stand-in device answers the same
 * query over its search port, so this is the broadcast search of this library's devices */
EXPORT int sdsc_MdnsEnumSearch(const char *server_name, enum_proc proc)
{
    if (!server_name || !*server_name || !proc) return SDSC_PARAM;
    return code(enum_search(NULL, NULL, 0, g_tmo, g_retry, report, (void *)proc));
}

EXPORT int sdsc_EnumSearch(short family, const char *server_ip, enum_proc proc)
{
    unsigned char a[16];
    const char *t = server_ip;
    if (!proc) return SDSC_PARAM;
    if (!t || !*t || !strcmp(t, "255.255.255.255")) t = NULL;
    else if (inet_pton(family == 23 ? AF_INET6 : AF_INET, t, a) != 1) return SDSC_PARAM;
    return code(enum_search(t, NULL, 0, g_tmo, g_retry, report, (void *)proc));
}

EXPORT int sdsc_EnumSearch_list(const uint32_t *server_ip, enum_proc proc, int count)
{
    if (!server_ip || !proc || count <= 0) return SDSC_PARAM;
    return code(enum_search(NULL, server_ip, count, g_tmo, g_retry, report, (void *)proc));
}

EXPORT int sdsc_Attach(SDS_INFO *info, int *handle)
{
    if (!info || !handle) return SDSC_PARAM;
    int lan2 = (info->from_ip_flag & 2) != 0;
    uint32_t ip = lan2 ? info->pseudo_ip_addr2 : info->pseudo_ip_addr ? info->pseudo_ip_addr : info->real_ip_addr;
    char ip6[40];
    snprintf(ip6, sizeof ip6, "%.39s", info->pseudo_ip_addr_v6[0][0] ? info->pseudo_ip_addr_v6[0] : info->real_ip_addr_v6[0]);
    if (!ip && !ip6[0]) return SDSC_PARAM;
    int h = h_alloc(ip, ip6, lan2 ? info->mac2 : info->mac);
    if (h < 0) return SDSC_MAX_LIMIT;
    *handle = h;
    return SDSC_OK;
}

EXPORT int sdsc_Detach(int handle)
{
    if (handle < 0 || handle >= MAXH) return SDSC_PARAM;
    h_free(handle);
    return SDSC_OK;
}

static int query(int handle, struct dev *d)
{
    struct handle c;
    if (!h_get(handle, &c)) return SDSC_PARAM;
    return code(h_query(&c, d, NULL, NULL));
}

EXPORT int sdsc_GetLoginInfo(int handle, LOGIN_PAGE *page)
{
    struct dev d;
    int r = page ? query(handle, &d) : SDSC_PARAM;
    if (r != SDSC_OK) return r;
    memset(page, 0, sizeof *page);
    page->should_set_default_account = d.newsetup ? 1 : 0;
    snprintf(page->server_name, sizeof page->server_name, "%s", d.name);
    return SDSC_OK;
}

EXPORT int sdsc_GetDeviceServiceInfo(int handle, DEVICE_SERVICE_INFO_RESPONSE *resp)
{
    struct dev d;
    int r = resp ? query(handle, &d) : SDSC_PARAM;
    if (r != SDSC_OK) return r;
    memset(resp, 0, sizeof *resp);
    snprintf(resp->modelName, sizeof resp->modelName, "%s", d.model);
    resp->httpIpv4Console = (d.console & 1) != 0;
    resp->httpsIpv4Console = (d.console & 16) != 0;
    resp->httpsIpv6Console = (d.console & 16) && (d.cap & CAP_IPV6) && d.ip6[0];
    resp->assignIpv4IpAddr = 1;
    resp->assignIpv6IpAddr = (d.cap & CAP_IPV6) != 0;
    resp->certImport = (d.cap & CAP_SSL) != 0;
    resp->allowList = (d.cap & CAP_NOACL) == 0;
    resp->configImport = resp->configExport = resp->fwrUpgrade = resp->deviceRestart = resp->deviceResetToDefault = 1;
    return SDSC_OK;
}

EXPORT int sdsc_Login(int handle, LOGIN login, LOGIN_RESPONSE *resp)
{
    struct handle c;
    char user[33], pass[257];
    int ok;
    if (!h_get(handle, &c) || !resp) return SDSC_PARAM;
    snprintf(user, sizeof user, "%.32s", login.username);
    snprintf(pass, sizeof pass, "%.256s", login.password);
    int r = dev_op(&c, "login", user, pass, NULL, &ok);
    if (r != XR_OK) return code(r);
    h_set_login(handle, user, pass, ok);
    memset(resp, 0, sizeof *resp);
    if (!ok) {
        resp->error.code = SDSC_FAIL;
        snprintf(resp->error.error_messgae, sizeof resp->error.error_messgae, "login failed");
        return SDSC_FAIL;
    }
    snprintf(resp->account_name, sizeof resp->account_name, "%s", user);
    return SDSC_OK;
}

/* locate_option 0 turns the locate LEDs off, any other value turns them on; duration is not used */
EXPORT int sdsc_SetLocate(int handle, SET_LOCATE locate, SET_LOCATE_RESPONSE *resp)
{
    struct handle c;
    int ok;
    if (!h_get(handle, &c) || !resp) return SDSC_PARAM;
    memset(resp, 0, sizeof *resp);
    if (!c.logged) { resp->error.code = SDSC_NOT_LOGIN; return SDSC_NOT_LOGIN; }
    int r = dev_op(&c, "locate", c.user, c.pass, locate.locate_option ? "on=1\n" : "on=0\n", &ok);
    if (r != XR_OK) return code(r);
    if (!ok) {
        resp->error.code = SDSC_FAIL;
        snprintf(resp->error.message, sizeof resp->error.message, "locate refused");
        return SDSC_FAIL;
    }
    snprintf(resp->message, sizeof resp->message, "locate %s", locate.locate_option ? "on" : "off");
    return SDSC_OK;
}

/* The device protocol carries no password policy: this library's default applies (at least
 * 4 characters), after checking that the device still answers. */
EXPORT int sdsc_GetDefaultPasswordStrength(int handle, PASSWORD_STRENGTH *strength)
{
    struct dev d;
    int r = strength ? query(handle, &d) : SDSC_PARAM;
    if (r != SDSC_OK) return r;
    memset(strength, 0, sizeof *strength);
    strength->password_min_len = 4;
    return SDSC_OK;
}

EXPORT int sdsc_SetDefaultAccount(int handle, DEFAULT_ACCOUNT account, DEFAULT_ACCOUNT_RESPONSE *resp)
{
    struct handle c;
    char user[33], pass[257], tz[64];
    int ok;
    if (!h_get(handle, &c) || !resp) return SDSC_PARAM;
    snprintf(user, sizeof user, "%.32s", account.username);
    snprintf(pass, sizeof pass, "%.256s", account.password);
    snprintf(tz, sizeof tz, "tz=%.40s\n", account.timeZoneId);
    if (strchr(tz + 3, '\n') != tz + strlen(tz) - 1) return SDSC_PARAM;
    int r = dev_op(&c, "setdefault", user, pass, tz, &ok);
    if (r != XR_OK) return code(r);
    memset(resp, 0, sizeof *resp);
    if (!ok) {
        resp->error.code = SDSC_FAIL;
        snprintf(resp->error.message, sizeof resp->error.message, "default account refused");
        return SDSC_FAIL;
    }
    return SDSC_OK;
}
