/* Stand-in helper shared by the stand-ins for DSCI.dll and sdsci.dll (the native device search
 * libraries that the project calls with [DllImport]): UDP exchange with the stand-in device
 * (stubs/device) on 127.0.0.1:$DEVICE_DSCI_PORT (default 4800), reply parsing and the handle table.
 * A datagram is text, lines key=value; each reply starts with op=<op of the request>.
 * Included once by each library with LIBNAME set to "dsci" or "sdsci". */
#ifndef DSCOMMON_H
#define DSCOMMON_H
#include <arpa/inet.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define MAXH 512

/* results of an exchange, mapped to each library's codes by the caller */
enum { XR_OK = 1, XR_TOUT = 0, XR_BREAK = -1, XR_SOCK = -2 };

struct kv { char buf[4096]; int n; char *k[64], *v[64]; };

static const char *kv_get(const struct kv *r, const char *key)
{
    for (int i = 0; i < r->n; i++)
        if (!strcmp(r->k[i], key)) return r->v[i];
    return "";
}

static void kv_parse(struct kv *r, int len)
{
    r->buf[len] = 0;
    r->n = 0;
    for (char *line = r->buf; line && *line && r->n < 64;) {
        char *nl = strchr(line, '\n'), *eq;
        if (nl) *nl = 0;
        if (nl && nl > line && nl[-1] == '\r') nl[-1] = 0;
        if ((eq = strchr(line, '=')) != NULL) {
            *eq = 0;
            r->k[r->n] = line; r->v[r->n++] = eq + 1;
        }
        line = nl ? nl + 1 : NULL;
    }
}

/* one device server as the device describes it in a search reply */
struct dev {
    uint8_t mac[6];
    uint32_t ip;            /* network byte order */
    char ip6[40], model[40], name[40], productType[40], configProtocol[40];
    uint32_t serial, apid, cap, fw[3], build;   /* build: optional yymmddhh digits, read as BCD */
    uint16_t hwid;
    int newsetup, console, locked;
};

static int parse_mac(const char *s, uint8_t mac[6])
{
    unsigned m[6];
    if (sscanf(s, "%x:%x:%x:%x:%x:%x", &m[0], &m[1], &m[2], &m[3], &m[4], &m[5]) != 6) return 0;
    for (int i = 0; i < 6; i++) mac[i] = (uint8_t)m[i];
    return 1;
}

static void fmt_mac(const uint8_t mac[6], char out[18])
{
    snprintf(out, 18, "%02X:%02X:%02X:%02X:%02X:%02X", mac[0], mac[1], mac[2], mac[3], mac[4], mac[5]);
}

/* a search reply of this library's kind -> dev; 0 if it is not one */
static int dev_parse(const struct kv *r, struct dev *d)
{
    memset(d, 0, sizeof *d);
    if (strcmp(kv_get(r, "op"), "search") || strcmp(kv_get(r, "lib"), LIBNAME)) return 0;
    if (!parse_mac(kv_get(r, "mac"), d->mac)) return 0;
    struct in_addr a;
    if (inet_pton(AF_INET, kv_get(r, "ip"), &a) == 1) d->ip = a.s_addr;
    snprintf(d->ip6, sizeof d->ip6, "%s", kv_get(r, "ip6"));
    snprintf(d->model, sizeof d->model, "%s", kv_get(r, "model"));
    snprintf(d->name, sizeof d->name, "%s", kv_get(r, "name"));
    snprintf(d->productType, sizeof d->productType, "%s", kv_get(r, "productType"));
    snprintf(d->configProtocol, sizeof d->configProtocol, "%s", kv_get(r, "configProtocol"));
    d->serial = (uint32_t)strtoul(kv_get(r, "serial"), NULL, 10);
    d->apid = (uint32_t)strtoul(kv_get(r, "apid"), NULL, 16);
    d->hwid = (uint16_t)strtoul(kv_get(r, "hwid"), NULL, 16);
    d->cap = (uint32_t)strtoul(kv_get(r, "capability"), NULL, 16);
    d->build = (uint32_t)strtoul(kv_get(r, "build"), NULL, 16);
    sscanf(kv_get(r, "fw"), "%u.%u.%u", &d->fw[0], &d->fw[1], &d->fw[2]);
    d->newsetup = atoi(kv_get(r, "newsetup"));
    d->console = atoi(kv_get(r, "console"));
    d->locked = atoi(kv_get(r, "locked"));
    return 1;
}

/* same address? t is IPv4 or IPv6 text */
static int dev_has_ip(const struct dev *d, const char *t)
{
    unsigned char a[16], b[16];
    struct in_addr v4;
    if (inet_pton(AF_INET, t, &v4) == 1) return d->ip && d->ip == v4.s_addr;
    return inet_pton(AF_INET6, t, a) == 1 && inet_pton(AF_INET6, d->ip6, b) == 1 && !memcmp(a, b, 16);
}

static struct sockaddr_in dev_addr(void)
{
    struct sockaddr_in sa = { .sin_family = AF_INET };
    const char *p = getenv("DEVICE_DSCI_PORT");
    sa.sin_port = htons(p && *p ? (uint16_t)atoi(p) : 4800);
    sa.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    return sa;
}

/* the local address this host uses towards the device (DS_INFO.host_ip_addr) */
static uint32_t host_ip(void)
{
    struct sockaddr_in sa = dev_addr(), me = { 0 };
    socklen_t len = sizeof me;
    int s = socket(AF_INET, SOCK_DGRAM, 0);
    if (s < 0) return 0;
    if (connect(s, (struct sockaddr *)&sa, sizeof sa) || getsockname(s, (struct sockaddr *)&me, &len)) me.sin_addr.s_addr = 0;
    close(s);
    return me.sin_addr.s_addr;
}

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* Sends the requests, then hands every reply from the device to fn for timeout_ms; repeats
 * `tries` times. fn returns 0 to keep waiting, 1 when it has its answer, -1 to stop.
 * With `all`, every try waits its full time (enumeration); else the first answer ends it.
 * before(ctx, try) may veto a try (progress callback); it returns 0 to stop. */
typedef int (*reply_fn)(struct kv *r, void *ctx);
static int dev_exchange(const char *const *reqs, int nreq, int timeout_ms, int tries, int all,
                        reply_fn fn, void *ctx, int (*before)(void *, int), void *bctx)
{
    struct sockaddr_in sa = dev_addr();
    int s = socket(AF_INET, SOCK_DGRAM, 0), res = XR_TOUT;
    if (s < 0) return XR_SOCK;
    if (tries < 1) tries = 1;
    if (timeout_ms < 1) timeout_ms = 1;
    struct kv r;   /* on the stack: fn may re-enter this function */
    for (int t = 0; t < tries && res == XR_TOUT; t++) {
        if (before && !before(bctx, t)) { res = XR_BREAK; break; }
        for (int i = 0; i < nreq; i++)
            if (sendto(s, reqs[i], strlen(reqs[i]), 0, (struct sockaddr *)&sa, sizeof sa) < 0) { res = XR_SOCK; break; }
        long long end = now_ms() + timeout_ms;
        for (long long left; res == XR_TOUT && (left = end - now_ms()) > 0;) {
            struct pollfd pf = { .fd = s, .events = POLLIN };
            if (poll(&pf, 1, (int)left) <= 0) continue;
            struct sockaddr_in from;
            socklen_t fl = sizeof from;
            int n = (int)recvfrom(s, r.buf, sizeof r.buf - 1, 0, (struct sockaddr *)&from, &fl);
            if (n <= 0 || from.sin_addr.s_addr != sa.sin_addr.s_addr || from.sin_port != sa.sin_port) continue;
            kv_parse(&r, n);
            int f = fn(&r, ctx);   /* no lock is held here: fn may re-enter the library */
            if (f < 0) res = XR_BREAK;
            else if (f > 0 && !all) res = XR_OK;
        }
    }
    close(s);
    return all && res == XR_TOUT ? XR_OK : res;
}

/* ---- enumeration: op=search, once per device (by MAC) ---- */
struct enum_ctx {
    const char *target;           /* NULL: every device; else one IPv4/IPv6 address */
    const uint32_t *list; int nlist;
    uint8_t seen[MAXH][6]; int nseen;
    int (*report)(const struct dev *, void *); void *rctx;
};

static int enum_reply(struct kv *r, void *p)
{
    struct enum_ctx *c = p;
    struct dev d;
    if (!dev_parse(r, &d)) return 0;
    if (c->target && !dev_has_ip(&d, c->target)) return 0;
    if (c->list) {
        int i = 0;
        while (i < c->nlist && c->list[i] != d.ip) i++;
        if (i == c->nlist) return 0;
    }
    for (int i = 0; i < c->nseen; i++)
        if (!memcmp(c->seen[i], d.mac, 6)) return 0;
    if (c->nseen < MAXH) memcpy(c->seen[c->nseen++], d.mac, 6);
    return c->report(&d, c->rctx) ? 0 : -1;
}

/* broadcast when target is NULL, else unicast to target; or a list of IPv4 addresses */
static int enum_search(const char *target, const uint32_t *list, int nlist, int timeout_ms, int tries,
                       int (*report)(const struct dev *, void *), void *rctx)
{
    struct enum_ctx *c = calloc(1, sizeof *c);
    int n = list ? nlist : 1, res;
    char (*req)[80] = calloc(n > 0 ? n : 1, 80);
    const char **reqs = calloc(n > 0 ? n : 1, sizeof *reqs);
    if (!c || !req || !reqs) { free(c); free(req); free(reqs); return XR_SOCK; }
    c->target = target; c->list = list; c->nlist = nlist; c->report = report; c->rctx = rctx;
    for (int i = 0; i < n; i++) {
        char ip[INET_ADDRSTRLEN];
        if (list) inet_ntop(AF_INET, &list[i], ip, sizeof ip);
        if (list || target) snprintf(req[i], 80, "op=search\nip=%s\n", list ? ip : target);
        else snprintf(req[i], 80, "op=search\n");
        reqs[i] = req[i];
    }
    res = dev_exchange(reqs, n, timeout_ms, tries, 1, enum_reply, c, NULL, NULL);
    free(c); free(req); free(reqs);
    return res;
}

/* ---- handles ---- */
struct handle {
    int used, tmo, retry;
    uint32_t ip; char ip6[40]; uint8_t mac[6];
    char user[64], pass[320]; int logged;
    void *proc, *user_data;   /* DSCI progress callback */
};
static struct handle H[MAXH];
static pthread_mutex_t HL = PTHREAD_MUTEX_INITIALIZER;

static int h_alloc(uint32_t ip, const char *ip6, const uint8_t mac[6])
{
    int h = -1;
    pthread_mutex_lock(&HL);
    for (int i = 0; i < MAXH && h < 0; i++)
        if (!H[i].used) {
            memset(&H[i], 0, sizeof H[i]);
            H[i].used = 1; H[i].tmo = 1000; H[i].retry = 3; H[i].ip = ip;
            snprintf(H[i].ip6, sizeof H[i].ip6, "%.39s", ip6);
            memcpy(H[i].mac, mac, 6);
            h = i;
        }
    pthread_mutex_unlock(&HL);
    return h;
}

/* copy of a handle (so no lock is held while talking to the device); 0 if unused */
static int h_get(int h, struct handle *out)
{
    int ok = 0;
    if (h < 0 || h >= MAXH) return 0;
    pthread_mutex_lock(&HL);
    if (H[h].used) { *out = H[h]; ok = 1; }
    pthread_mutex_unlock(&HL);
    return ok;
}

static void h_free(int h)
{
    if (h < 0 || h >= MAXH) return;
    pthread_mutex_lock(&HL);
    memset(&H[h], 0, sizeof H[h]);
    pthread_mutex_unlock(&HL);
}

static void h_set_login(int h, const char *user, const char *pass, int logged)
{
    pthread_mutex_lock(&HL);
    if (h >= 0 && h < MAXH && H[h].used) {
        snprintf(H[h].user, sizeof H[h].user, "%s", logged ? user : "");
        snprintf(H[h].pass, sizeof H[h].pass, "%s", logged ? pass : "");
        H[h].logged = logged;
    }
    pthread_mutex_unlock(&HL);
}

static void h_target(const struct handle *c, char *out, size_t n)
{
    if (c->ip) inet_ntop(AF_INET, &c->ip, out, (socklen_t)n);
    else snprintf(out, n, "%s", c->ip6);
}

/* current description of the handle's device (op=search to its address, matched by MAC) */
struct q_ctx { const uint8_t *mac; struct dev *d; };
static int q_reply(struct kv *r, void *p)
{
    struct q_ctx *q = p;
    return dev_parse(r, q->d) && !memcmp(q->d->mac, q->mac, 6);
}

static int h_query(const struct handle *c, struct dev *d, int (*before)(void *, int), void *bctx)
{
    char ip[64], req[96];
    h_target(c, ip, sizeof ip);
    snprintf(req, sizeof req, "op=search\nip=%s\n", ip);
    const char *reqs[1] = { req };
    struct q_ctx q = { c->mac, d };
    return dev_exchange(reqs, 1, c->tmo, c->retry, 0, q_reply, &q, before, bctx);
}

/* op=login / setdefault / locate: one request about the handle's device, answer ok=1|0 */
static int op_reply(struct kv *r, void *p)
{
    const char **op = p;
    if (strcmp(kv_get(r, "op"), op[0])) return 0;
    op[1] = strcmp(kv_get(r, "ok"), "1") ? "0" : "1";
    return 1;
}

/* XR_OK and *ok set from the device's answer, or XR_TOUT / XR_SOCK */
static int dev_op(const struct handle *c, const char *op, const char *user, const char *pass,
                  const char *extra, int *ok)
{
    char mac[18], req[1024];
    if (!user) user = "";
    if (!pass) pass = "";
    if (strchr(user, '\n') || strchr(pass, '\n')) { *ok = 0; return XR_OK; }
    fmt_mac(c->mac, mac);
    snprintf(req, sizeof req, "op=%s\nmac=%s\nuser=%s\npassword=%s\n%s", op, mac, user, pass, extra ? extra : "");
    const char *reqs[1] = { req }, *st[2] = { op, "0" };
    int res = dev_exchange(reqs, 1, c->tmo, c->retry, 0, op_reply, st, NULL, NULL);
    *ok = st[1][0] == '1';
    return res;
}
#endif
