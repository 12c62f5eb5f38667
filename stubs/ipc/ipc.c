/*
 * Stand-in for ipc.dll, the GUI's link to the VPN client's policy-manager service (003_GUI PolicyManager.cs,
 * GuiCommon.sg_log_message). The real service is a Windows host that commands VPN gateways; it is not part of
 * this tree. This plain stand-in, loaded as libipc.so by Mono, keeps the state that the calls imply so the
 * GUI's code runs: active configuration, connection and its steps, authentication prompts, gateway
 * fingerprints, notifications, statistics that move with time, and the files and registry values the
 * service writes. No packet is ever sent; "gateways" are only names.
 *
 * Files, with ROOT = $ProgramData/Melteto/VPN Client/:
 *   ROOT/config/<id>/config.xml (+ gw-ca.pem)  written on ADD, deleted on REMOVE; ids are 1, 2, 3, ...
 *   ROOT/log/policy_manager_current.log        service events ("! dd/mm/yyyy hh:mm:ss.fff module text")
 *   ROOT/log/vpn_gui_current.log               the GUI's own lines (sg_log_message)
 *   ROOT/pm_stub/state, known_gateways         active configuration, last id; accepted gateway fingerprints
 *   ROOT/pm_stub/users (optional, "user:password" lines)  if present, only these credentials are accepted
 *   triggers, noticed on the next poll: ROOT/pm_stub/dead_peer (while present, the gateways it lists, or the
 *   current one if empty, do not answer), ROOT/pm_stub/backup_gw (consumed: asks the backup-gateway question
 *   with the listed backups, or the configuration's other end-points), ROOT/pm_stub/close_gui (consumed:
 *   sg_close_gui returns 1 from then on).
 * Registry (Mono's files: $MONO_REGISTRY_PATH/LocalMachine/<lowercase key path>/values.xml): the values the
 * GUI reads back, under SOFTWARE\Melteto\VPN Client\{Startup, Gateways\<id>, Certificates\<cert>}.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdarg.h>
#include <ctype.h>
#include <time.h>
#include <errno.h>
#include <dirent.h>
#include <ftw.h>
#include <unistd.h>
#include <pthread.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <sys/wait.h>

#define NAMELEN 128
#define REGKEY "software/melteto/vpn client/"

enum { NO_VPN, CONNECTED, DEAD_PEER, RECONNECTING };
enum { CR_INIT, CR_INIT_IKEV1, CR_INIT_IKEV2, CR_INIT_SSL, CR_STARTED, CR_OK, CR_FAIL, CR_FAIL_BALLOON, CR_FAIL_TIMEOUT };
enum { S_INIT, S_AUTH, S_CFG, S_VIP_GET, S_TUNNEL, S_VIP_UP, S_NONE, S_CURRENT };
enum { F_VIP = 0x2, F_SUCCESS = 0x4, F_IKEV1 = 0x10, F_IKEV2 = 0x20 };
enum { N_NONE, N_INFO, N_WARNING, N_ERROR };
enum { A_NONE, A_CONNECTIVITY, A_NEW_SITE, A_CONFIG_LOAD_FAIL };
enum { SET_SSL, SET_SSL_PORT, SET_EXT_CA, SET_DTLS, SET_LIMITED, SET_GW_AUTH, SET_RANDOM_PORTS, SET_VIP_MTU,
       SET_VPN_DISABLED, SET_SC_REMOVAL, SET_SC_DN, SET_AUTO_RETRY, SET_REMEMBER, SET_CRL, SET_COUNT };
static const char *set_names[SET_COUNT] = { "InitConnSsl", "InitConnSslPort", "InitConnExternalCA", "InitConnDTLS",
    "InitConnLimitedCrypto", "InitConnGwAuth", "RandomLocalIkePorts", "VirtualAdapterMTU", "VpnDisabled",
    "DisconnectOnSCRemoval", "UseDNWithSC", "AutoIkeRetry", "RememberUserNames", "CrlCheck" };
static const int64_t set_defaults[SET_COUNT] = { 0, 443, 0, 0, 0, 3, 0, 1390, 0, 0, 0, 0, 1, 0 };

/* ---- state (all under mu) ---- */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER, logmu = PTHREAD_MUTEX_INITIALIZER;
static char root[1024], regroot[1024];
static int inited, netcontrol, finished, close_gui, standby, capture;
static char capture_dir[1024];
static int64_t seq = 1, status_polls;
static double last_bump, last_trigger_check, resume_at;
static int connected;                       /* VpnConnectionStatus */
static char active[NAMELEN];                /* active configuration id, "" = No VPN */
static char conn_gw[256], conn_cfg[NAMELEN]; static int conn_port, conn_ike; /* live tunnel; conn_ike 0 = SSL */
static double conn_since, auth_at; static time_t conn_wall;
static uint32_t p1_done, p1_failed, qm_done, qm_failed, sa_id = 100;
static int64_t settings[SET_COUNT];
static struct { char id[NAMELEN], gw[256]; int port; } sel[32]; static int nsel;  /* sg_set_gateway */
static char dead_list[1024], dead_auto[256]; static int dead_file;
static int64_t next_auth_id = 1;

enum { K_CONNECT, K_ADD, K_REAUTH };
enum { P_START, P_DEADWAIT, P_FP, P_AUTH, P_AUTHWAIT, P_TUN };
enum { AU_NONE, AU_USER, AU_PASSPHRASE };
static struct neg {
    int active, kind, phase, step, ike, auth, attempts, prev_connected;
    double t;                                   /* next step, or deadline of a prompt */
    char gw[256], cfg[NAMELEN], ots[512], cert[256], subject[256], ep_id[256], name[NAMELEN], user[256];
    int port; char *cas; int64_t auth_id;
} ng;
static struct { int active; int64_t id; } up_req, pp_req;
static struct { int active; char msg[512], subject[256], sha1[60], sha256[96], gw[256]; int64_t warn; } fp_req;
static struct { int active; char primary[128], backups[1024]; } bk_req;

#define QN 64
static struct { int64_t state, result, flags; char msg[255]; } cq[QN]; static int cq_h, cq_n;
static struct { int64_t type, action, hold; char title[128], msg[255]; } nq[QN]; static int nq_n;
static struct { int64_t ok, id; } aq[16]; static int aq_n;
static struct { int done; int64_t result; } prv_res, csp_res;

/* ---- small helpers ---- */
static double now_s(void) { struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts); return ts.tv_sec + ts.tv_nsec / 1e9; }
static void cpy(char *d, const char *s, size_t n) { size_t k = 0; if (!d || !n) return; while (s && s[k] && k + 1 < n) { d[k] = s[k]; k++; } d[k] = 0; }
#define SET(p, v) do { if (p) *(p) = (v); } while (0)
static const char *nz(const char *s) { return s ? s : ""; }
static void slashes(char *s) { for (; *s; s++) if (*s == '\\') *s = '/'; }
static int safe_name(const char *s) { return s && *s && !strchr(s, '/') && !strchr(s, '\\') && strcmp(s, ".") && strcmp(s, "..") && strlen(s) < NAMELEN; }
static int exists(const char *p) { struct stat st; return stat(p, &st) == 0; }

static void u16_to_utf8(const uint16_t *s, char *o, size_t n) {
    size_t k = 0;
    for (; s && *s && k + 5 < n; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) o[k++] = c;
        else if (c < 0x800) { o[k++] = 0xC0 | c >> 6; o[k++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { o[k++] = 0xE0 | c >> 12; o[k++] = 0x80 | ((c >> 6) & 63); o[k++] = 0x80 | (c & 63); }
        else { o[k++] = 0xF0 | c >> 18; o[k++] = 0x80 | ((c >> 12) & 63); o[k++] = 0x80 | ((c >> 6) & 63); o[k++] = 0x80 | (c & 63); }
    }
    if (n) o[k] = 0;
}
static void utf8_to_u16(const char *s, uint16_t *o, size_t n) {   /* n = units including the NUL */
    const unsigned char *p = (const unsigned char *)nz(s); size_t k = 0;
    if (!o || !n) return;
    while (*p && k + 1 < n) {
        uint32_t c = *p++; int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (c >= 0x10000) { if (k + 2 >= n) break; c -= 0x10000; o[k++] = 0xD800 + (c >> 10); o[k++] = 0xDC00 + (c & 0x3FF); }
        else o[k++] = c;
    }
    o[k] = 0;
}

static char *read_file(const char *path, size_t *len) {
    FILE *f = fopen(path, "rb"); char *b; long n;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END); n = ftell(f); fseek(f, 0, SEEK_SET);
    if (n < 0 || !(b = malloc(n + 1))) { fclose(f); return NULL; }
    n = fread(b, 1, n, f); b[n] = 0; fclose(f);
    SET(len, n);
    return b;
}
static void mkdirs(const char *path) {
    char p[1024]; cpy(p, path, sizeof p);
    for (char *s = p + 1; *s; s++) if (*s == '/') { *s = 0; mkdir(p, 0755); *s = '/'; }
    mkdir(p, 0755);
}
static int write_file(const char *path, const char *data, size_t n) {   /* atomic: temp file + rename */
    char tmp[1100]; FILE *f; int ok;
    snprintf(tmp, sizeof tmp, "%s.tmp%d", path, (int)getpid());
    if (!(f = fopen(tmp, "wb"))) return -1;
    ok = fwrite(data, 1, n, f) == n; ok &= fclose(f) == 0;
    if (!ok || rename(tmp, path)) { unlink(tmp); return -1; }
    return 0;
}
static int rm_cb(const char *p, const struct stat *st, int fl, struct FTW *ftw) { (void)st; (void)fl; (void)ftw; return remove(p); }
static int rm_rf(const char *p) { return exists(p) ? nftw(p, rm_cb, 16, FTW_DEPTH | FTW_PHYS) : 0; }
static void rootpath(char *out, size_t n, const char *fmt, ...) {
    va_list ap; int k = snprintf(out, n, "%s", root);
    va_start(ap, fmt); vsnprintf(out + k, n - k, fmt, ap); va_end(ap);
}

/* ---- logs ---- */
static void stamp(char *o, size_t n) {
    struct timeval tv; struct tm tm; gettimeofday(&tv, NULL); localtime_r(&tv.tv_sec, &tm);
    snprintf(o, n, "%02d/%02d/%04d %02d:%02d:%02d.%03d", tm.tm_mday, tm.tm_mon + 1, tm.tm_year + 1900,
             tm.tm_hour, tm.tm_min, tm.tm_sec, (int)(tv.tv_usec / 1000));
}
static void append_line(const char *file, const char *line) {
    char p[1100], d[1100]; FILE *f;
    rootpath(d, sizeof d, "log"); rootpath(p, sizeof p, "log/%s", file);
    pthread_mutex_lock(&logmu);
    if (!(f = fopen(p, "a"))) { mkdirs(d); f = fopen(p, "a"); }
    if (f) { fputs(line, f); fclose(f); }
    if (capture && !strcmp(file, "policy_manager_current.log")) {
        snprintf(p, sizeof p, "%s/pm_capture.txt", capture_dir);
        if ((f = fopen(p, "a"))) { fputs(line, f); fclose(f); }
    }
    pthread_mutex_unlock(&logmu);
}
/* tag '!' = event, '*' = ordinary line; extra (may be NULL) = untagged extra-data lines */
static void pmlog(char tag, const char *module, const char *extra, const char *fmt, ...) {
    char msg[1024], ts[40], line[1400]; va_list ap;
    va_start(ap, fmt); vsnprintf(msg, sizeof msg, fmt, ap); va_end(ap);
    for (char *c = msg; *c; c++) if (*c == '\n' || *c == '\r') *c = ' ';
    stamp(ts, sizeof ts);
    snprintf(line, sizeof line, "%c %s %s %s\n%s%s", tag, ts, module, msg, extra ? extra : "", extra ? "\n" : "");
    append_line("policy_manager_current.log", line);
}

/* ---- Mono registry files: <regroot>/<lowercase key>/values.xml ---- */
typedef struct { char name[128], type[24]; char *body; } regval;
static void keydir(char *o, size_t n, const char *key) {
    int k = snprintf(o, n, "%s/", regroot);
    for (const char *s = key; *s && (size_t)k + 1 < n; s++) o[k++] = *s == '\\' ? '/' : tolower((unsigned char)*s);
    o[k] = 0;
}
static int reg_load(const char *key, regval *v, int max) {
    char p[1200], *b, *s; int n = 0;
    keydir(p, sizeof p, key); strcat(p, "/values.xml");
    if (!(s = b = read_file(p, NULL))) return 0;
    while (n < max && (s = strstr(s, "<value"))) {
        char *nm = strstr(s, "name=\""), *ty = strstr(s, "type=\""), *gt, *end;
        if (!nm || !ty) break;
        nm += 6; ty += 6; gt = strchr(ty, '>'); if (!gt) break;
        end = strstr(gt, "</value>"); if (!end) break;
        snprintf(v[n].name, sizeof v[n].name, "%.*s", (int)(strchr(nm, '"') - nm), nm);
        snprintf(v[n].type, sizeof v[n].type, "%.*s", (int)(strchr(ty, '"') - ty), ty);
        v[n].body = strndup(gt + 1, end - gt - 1); n++; s = end + 8;
    }
    free(b); return n;
}
static void reg_free(regval *v, int n) { for (int i = 0; i < n; i++) free(v[i].body); }
static void xml_esc(char *o, size_t n, const char *s) {
    size_t k = 0;
    for (; *s && k + 7 < n; s++) {
        const char *e = *s == '&' ? "&amp;" : *s == '<' ? "&lt;" : *s == '>' ? "&gt;" : *s == '"' ? "&quot;" : *s == '\'' ? "&apos;" : NULL;
        if (e) { strcpy(o + k, e); k += strlen(e); } else o[k++] = *s;
    }
    o[k] = 0;
}
static void xml_unesc(char *s) {
    static const char *e[] = { "&amp;", "&", "&lt;", "<", "&gt;", ">", "&quot;", "\"", "&apos;", "'" };
    char *o = s;
    while (*s) { int i; for (i = 0; i < 10; i += 2) if (!strncmp(s, e[i], strlen(e[i]))) break;
        if (i < 10) { *o++ = *e[i + 1]; s += strlen(e[i]); } else *o++ = *s++; }
    *o = 0;
}
static int reg_warned;
/* type NULL deletes the value; body is written as given (already escaped) */
static void reg_put(const char *key, const char *name, const char *type, const char *body) {
    regval v[64]; int n = reg_load(key, v, 64), i; char d[1200], p[1300]; size_t cap = 64, len = 0; char *out = malloc(cap);
    for (i = 0; i < n && strcmp(v[i].name, name); i++) ;
    if (type) { if (i == n && n < 64) { cpy(v[n].name, name, 128); v[n].body = NULL; n++; }
        if (i < n) { cpy(v[i].type, type, 24); free(v[i].body); v[i].body = strdup(body); } }
    else if (i < n) { free(v[i].body); v[i] = v[--n]; }
#define PUT(...) do { int m = snprintf(NULL, 0, __VA_ARGS__); while (len + m + 1 > cap) out = realloc(out, cap *= 2); sprintf(out + len, __VA_ARGS__); len += m; } while (0)
    PUT("<values>\n");
    for (i = 0; i < n; i++) PUT("<value name=\"%s\"\ntype=\"%s\">%s</value>\n", v[i].name, v[i].type, v[i].body);
    PUT("</values>\n");
    keydir(d, sizeof d, key); mkdirs(d); snprintf(p, sizeof p, "%s/values.xml", d);
    if (write_file(p, out, len) && !reg_warned++) pmlog('*', "registry", NULL, "Cannot write registry file %s: %s", p, strerror(errno));
    free(out); reg_free(v, n);
}
static void reg_set_int(const char *key, const char *name, int64_t val) { char b[32]; snprintf(b, sizeof b, "%d", (int)val); reg_put(key, name, "int", b); }
static void reg_set_str(const char *key, const char *name, const char *s) { char b[1024]; xml_esc(b, sizeof b, s); reg_put(key, name, "string", b); }
static int reg_get(const char *key, const char *name, char *out, size_t n) {   /* 1 if present; unescaped */
    regval v[64]; int c = reg_load(key, v, 64), found = 0;
    for (int i = 0; i < c; i++) if (!strcmp(v[i].name, name)) { cpy(out, v[i].body, n); xml_unesc(out); found = 1; }
    reg_free(v, c); return found;
}
static int64_t reg_get_int(const char *key, const char *name, int64_t def) { char b[64]; return reg_get(key, name, b, sizeof b) ? atoll(b) : def; }
static void gwkey(char *o, size_t n, const char *id) { snprintf(o, n, REGKEY "gateways/%s", id); }
static void certbase(char *o, size_t n, const char *cert) {
    size_t l; cpy(o, cert, n); l = strlen(o);
    if (l > 4 && !strcasecmp(o + l - 4, ".crt")) o[l - 4] = 0;
}

/* ---- SHA-1 / SHA-256 (for gateway fingerprints) ---- */
#define ROL(x, n) (((x) << (n)) | ((x) >> (32 - (n))))
#define ROR(x, n) (((x) >> (n)) | ((x) << (32 - (n))))
#define BE32(p) ((uint32_t)(p)[0] << 24 | (uint32_t)(p)[1] << 16 | (uint32_t)(p)[2] << 8 | (p)[3])
static void sha1_blk(uint32_t *h, const uint8_t *p) {
    uint32_t w[80], a = h[0], b = h[1], c = h[2], d = h[3], e = h[4], f, k, t; int i;
    for (i = 0; i < 16; i++) w[i] = BE32(p + 4 * i);
    for (; i < 80; i++) w[i] = ROL(w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16], 1);
    for (i = 0; i < 80; i++) {
        if (i < 20) { f = (b & c) | (~b & d); k = 0x5A827999; } else if (i < 40) { f = b ^ c ^ d; k = 0x6ED9EBA1; }
        else if (i < 60) { f = (b & c) | (b & d) | (c & d); k = 0x8F1BBCDC; } else { f = b ^ c ^ d; k = 0xCA62C1D6; }
        t = ROL(a, 5) + f + e + k + w[i]; e = d; d = c; c = ROL(b, 30); b = a; a = t;
    }
    h[0] += a; h[1] += b; h[2] += c; h[3] += d; h[4] += e;
}
static const uint32_t K256[64] = {
    0x428a2f98,0x71374491,0xb5c0fbcf,0xe9b5dba5,0x3956c25b,0x59f111f1,0x923f82a4,0xab1c5ed5,0xd807aa98,0x12835b01,
    0x243185be,0x550c7dc3,0x72be5d74,0x80deb1fe,0x9bdc06a7,0xc19bf174,0xe49b69c1,0xefbe4786,0x0fc19dc6,0x240ca1cc,
    0x2de92c6f,0x4a7484aa,0x5cb0a9dc,0x76f988da,0x983e5152,0xa831c66d,0xb00327c8,0xbf597fc7,0xc6e00bf3,0xd5a79147,
    0x06ca6351,0x14292967,0x27b70a85,0x2e1b2138,0x4d2c6dfc,0x53380d13,0x650a7354,0x766a0abb,0x81c2c92e,0x92722c85,
    0xa2bfe8a1,0xa81a664b,0xc24b8b70,0xc76c51a3,0xd192e819,0xd6990624,0xf40e3585,0x106aa070,0x19a4c116,0x1e376c08,
    0x2748774c,0x34b0bcb5,0x391c0cb3,0x4ed8aa4a,0x5b9cca4f,0x682e6ff3,0x748f82ee,0x78a5636f,0x84c87814,0x8cc70208,
    0x90befffa,0xa4506ceb,0xbef9a3f7,0xc67178f2 };
static void sha256_blk(uint32_t *h, const uint8_t *p) {
    uint32_t w[64], s[8], t1, t2; int i;
    for (i = 0; i < 16; i++) w[i] = BE32(p + 4 * i);
    for (; i < 64; i++) w[i] = w[i - 16] + (ROR(w[i - 15], 7) ^ ROR(w[i - 15], 18) ^ (w[i - 15] >> 3)) + w[i - 7]
                               + (ROR(w[i - 2], 17) ^ ROR(w[i - 2], 19) ^ (w[i - 2] >> 10));
    memcpy(s, h, sizeof s);
    for (i = 0; i < 64; i++) {
        t1 = s[7] + (ROR(s[4], 6) ^ ROR(s[4], 11) ^ ROR(s[4], 25)) + ((s[4] & s[5]) ^ (~s[4] & s[6])) + K256[i] + w[i];
        t2 = (ROR(s[0], 2) ^ ROR(s[0], 13) ^ ROR(s[0], 22)) + ((s[0] & s[1]) ^ (s[0] & s[2]) ^ (s[1] & s[2]));
        memmove(s + 1, s, 7 * sizeof *s); s[4] += t1; s[0] = t1 + t2;
    }
    for (i = 0; i < 8; i++) h[i] += s[i];
}
/* hex "AA:BB:..." of SHA-1 (words 5) or SHA-256 (words 8) */
static void sha_fp(const uint8_t *d, size_t len, int sha256, char *out) {
    uint32_t h1[5] = { 0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476, 0xC3D2E1F0 };
    uint32_t h2[8] = { 0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19 };
    uint32_t *h = sha256 ? h2 : h1; void (*blk)(uint32_t *, const uint8_t *) = sha256 ? sha256_blk : sha1_blk;
    uint8_t buf[128]; size_t i, r, tot; uint64_t bits = (uint64_t)len * 8; int words = sha256 ? 8 : 5, k;
    for (i = 0; i + 64 <= len; i += 64) blk(h, d + i);
    r = len - i; memcpy(buf, d + i, r); buf[r++] = 0x80; tot = r > 56 ? 128 : 64;
    memset(buf + r, 0, tot - r);
    for (k = 0; k < 8; k++) buf[tot - 1 - k] = bits >> (8 * k);
    blk(h, buf); if (tot == 128) blk(h, buf + 64);
    for (k = 0; k < words * 4; k++) sprintf(out + 3 * k, "%02X%s", (h[k / 4] >> (24 - 8 * (k % 4))) & 0xFF, k + 1 < words * 4 ? ":" : "");
}
/* first PEM certificate in text -> DER; returns length (0 if none) */
static size_t pem_der(const char *pem, uint8_t *out, size_t max) {
    const char *s = pem ? strstr(pem, "-----BEGIN CERTIFICATE-----") : NULL, *e; uint32_t acc = 0; int bits = 0; size_t n = 0;
    if (!s || !(e = strstr(s += 27, "-----END"))) return 0;
    for (; s < e && n < max; s++) {
        const char *t = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/", *q = *s ? strchr(t, *s) : NULL;
        if (!q) continue;
        acc = acc << 6 | (uint32_t)(q - t); bits += 6;
        if (bits >= 8) { bits -= 8; out[n++] = acc >> bits; }
    }
    return n;
}

/* ---- configuration files ---- */
typedef struct { char name[NAMELEN], ca[128]; int ssl, ikev2, xauth, tcp_port, npeers, ndst, nbk;
                 char peers[8][128]; int ports[8]; char dst[4][64], bk[8][128]; } cfginfo;
static int tag_text(const char *s, const char *end, const char *open, char *out, size_t n, const char **next) {
    const char *a = strstr(s, open), *b, *c;
    if (!a || (end && a >= end) || !(b = strchr(a, '>')) || !(c = strchr(b, '<'))) return 0;
    snprintf(out, n, "%.*s", (int)(c - b - 1), b + 1); *next = c; return 1;
}
static int attr(const char *s, const char *name, char *out, size_t n) {
    char pat[64]; const char *a, *b; snprintf(pat, sizeof pat, "%s=\"", name);
    if (!(a = strstr(s, pat))) return 0;
    a += strlen(pat); if (!(b = strchr(a, '"'))) return 0;
    snprintf(out, n, "%.*s", (int)(b - a), a); return 1;
}
static int cfg_load(const char *id, cfginfo *c) {
    char p[1200], *b, tmp[64]; const char *s, *t, *end;
    memset(c, 0, sizeof *c);
    if (!safe_name(id)) return 0;
    rootpath(p, sizeof p, "config/%s/config.xml", id);
    if (!(b = read_file(p, NULL))) return 0;
    if ((t = strstr(b, "<ca "))) attr(t, "file", c->ca, sizeof c->ca);
    if ((t = strstr(b, "<tcpencap")) && attr(t, "peer-port", tmp, sizeof tmp)) c->tcp_port = atoi(tmp);
    if ((t = strstr(b, "<tunnel ")) || (t = strstr(b, "<tunnel>"))) {
        char fl[256] = "";
        end = strstr(t, "</tunnel>"); attr(t, "name", c->name, sizeof c->name);
        if (attr(t, "flags", fl, sizeof fl)) { c->xauth = strstr(fl, "xauth-methods") != NULL; c->ikev2 = strstr(fl, "ikev2") != NULL; }
        for (s = t; c->npeers < 8 && tag_text(s, end, "<peer>", c->peers[c->npeers], 128, &s); ) c->npeers++;
    } else if ((t = strstr(b, "<ssl-tunnel"))) {
        c->ssl = 1; attr(t, "name", c->name, sizeof c->name); end = strstr(t, "</ssl-tunnel>");
        for (s = t; c->npeers < 8 && (s = strstr(s, "<ssl-peer")) && (!end || s < end); ) {
            c->ports[c->npeers] = attr(s, "port", tmp, sizeof tmp) ? atoi(tmp) : 443;
            if (!tag_text(s, end, "<ssl-peer", c->peers[c->npeers], 128, &s)) break;
            c->npeers++;
        }
    }
    for (s = b; c->ndst < 4 && tag_text(s, NULL, "<dst>", c->dst[c->ndst], 64, &s); c->ndst++) {
        char *q = c->dst[c->ndst]; if (!strncmp(q, "ipv4(", 5)) { memmove(q, q + 5, strlen(q + 4)); q[strcspn(q, ")")] = 0; }
    }
    for (s = b; c->nbk < 8 && (s = strstr(s, "<end-point")); s++) if (attr(s, "address", c->bk[c->nbk], 128)) c->nbk++;
    free(b);
    return c->npeers > 0;
}

/* ---- queues, status ---- */
static void bump(void) { seq++; last_bump = now_s(); }
static void cstate(int64_t st, int64_t res, int64_t flags, const char *fmt, ...) {
    va_list ap; int i = (cq_h + cq_n) % QN;
    if (cq_n == QN) { cq_h = (cq_h + 1) % QN; cq_n--; }
    cq[i].state = st; cq[i].result = res; cq[i].flags = flags;
    va_start(ap, fmt); vsnprintf(cq[i].msg, sizeof cq[i].msg, fmt, ap); va_end(ap); cq_n++;
}
static void notify(int64_t type, int64_t action, int hold, const char *title, const char *fmt, ...) {
    va_list ap;
    if (nq_n == QN) return;
    nq[nq_n].type = type; nq[nq_n].action = action; nq[nq_n].hold = hold ? status_polls : -1;
    cpy(nq[nq_n].title, title, sizeof nq[nq_n].title);
    va_start(ap, fmt); vsnprintf(nq[nq_n].msg, sizeof nq[nq_n].msg, fmt, ap); va_end(ap); nq_n++;
}
static void auth_note(int ok, int64_t id) { if (aq_n < 16) { aq[aq_n].ok = ok; aq[aq_n].id = id; aq_n++; } }

static void save_state(void) {
    char p[1100], b[400]; int last = 0;
    rootpath(p, sizeof p, "pm_stub/state");
    { char *old = read_file(p, NULL), *l; if (old && (l = strstr(old, "last_id="))) last = atoi(l + 8); free(old); }
    snprintf(b, sizeof b, "active=%s\nlast_id=%d\n", active, last);
    rootpath(p, sizeof p, "pm_stub"); mkdirs(p); strcat(p, "/state"); write_file(p, b, strlen(b));
}
static int next_id(void) {   /* 1 + the highest id ever given or present */
    char p[1100], b[400], *st, *l; int max = 0; DIR *d; struct dirent *e;
    rootpath(p, sizeof p, "pm_stub/state");
    if ((st = read_file(p, NULL)) && (l = strstr(st, "last_id="))) max = atoi(l + 8);
    free(st);
    rootpath(p, sizeof p, "config");
    if ((d = opendir(p))) { while ((e = readdir(d))) { char *x; long v = strtol(e->d_name, &x, 10); if (!*x && v > max) max = v; } closedir(d); }
    snprintf(b, sizeof b, "active=%s\nlast_id=%d\n", active, max + 1);
    rootpath(p, sizeof p, "pm_stub"); mkdirs(p); strcat(p, "/state"); write_file(p, b, strlen(b));
    return max + 1;
}
static const char *sel_of(const char *id, int *port) {
    for (int i = 0; i < nsel; i++) if (!strcmp(sel[i].id, id)) { *port = sel[i].port; return sel[i].gw; }
    return NULL;
}

/* ---- connections ---- */
static void drop_requests(void) { up_req.active = pp_req.active = fp_req.active = 0; }
static void teardown(const char *why) {
    if (connected != NO_VPN) {
        pmlog('!', "connect", NULL, "Tunnel to gateway %s closed (%s)", conn_gw, why);
        cstate(S_NONE, CR_OK, 0, "Disconnected from %s", conn_gw);
        connected = NO_VPN; conn_gw[0] = conn_cfg[0] = 0; conn_port = 0; bump();
    }
}
static void neg_fail(int64_t res, const char *fmt, ...) {
    char m[255]; va_list ap;
    va_start(ap, fmt); vsnprintf(m, sizeof m, fmt, ap); va_end(ap);
    cstate(ng.phase >= P_AUTH ? S_AUTH : S_INIT, res, 0, "%s", m);
    pmlog('!', "connect", NULL, "Connection to gateway %s failed: %s", ng.gw, m);
    if (ng.kind != K_REAUTH) p1_failed++;
    drop_requests(); free(ng.cas); ng.cas = NULL; ng.active = 0;
    if (ng.kind == K_REAUTH) teardown("re-authentication failed");
    else if (connected) { connected = NO_VPN; conn_gw[0] = conn_cfg[0] = 0; }
    bump();
}
static int flags_ike(void) { return ng.ike == 1 ? F_IKEV1 : ng.ike == 2 ? F_IKEV2 : 0; }
static void neg_start(int kind, const char *gw, int port, const char *cfg) {
    if (ng.active) { pmlog('*', "connect", NULL, "Connection attempt to %s replaced", ng.gw); cstate(S_INIT, CR_FAIL, 0, "Connection attempt to %s canceled", ng.gw);
                     drop_requests(); free(ng.cas); }
    if (kind != K_REAUTH) teardown("new connection");
    memset(&ng, 0, sizeof ng);
    ng.active = 1; ng.kind = kind; ng.port = port; cpy(ng.gw, gw, sizeof ng.gw); cpy(ng.cfg, cfg, sizeof ng.cfg);
    ng.phase = kind == K_REAUTH ? P_AUTH : P_START; ng.t = now_s() + 0.3;
    if (port) ng.ike = 0;
    else { cfginfo c; ng.ike = (kind == K_ADD || (cfg_load(cfg, &c) && c.ikev2)) ? 2 : 1; }
    if (kind != K_REAUTH) {
        cstate(S_INIT, port ? CR_INIT_SSL : ng.ike == 2 ? CR_INIT_IKEV2 : CR_INIT_IKEV1, flags_ike(), "Connecting to gateway %s", gw);
        pmlog('!', "connect", NULL, "Connecting to gateway %s (%s)%s%s", gw, port ? "SSL" : ng.ike == 2 ? "IKEv2" : "IKEv1",
              *cfg ? ", configuration " : ", new configuration", cfg);
    } else pmlog('!', "auth", NULL, "Re-authenticating to gateway %s", gw);
    bump();
}
static int is_dead(const char *gw) {
    char b[1024], *t, *sv; if (!dead_file) return 0;
    if (!dead_list[0]) return dead_auto[0] && !strcmp(gw, dead_auto);
    cpy(b, dead_list, sizeof b);
    for (t = strtok_r(b, " \t\r\n,", &sv); t; t = strtok_r(NULL, " \t\r\n,", &sv)) if (!strcmp(t, gw)) return 1;
    return 0;
}
/* fingerprint of the CA certificate given on ADD or named by the configuration, else of the address */
static void gw_fingerprints(char *sha1, char *sha256) {
    uint8_t der[8192]; size_t n = 0; cfginfo c; char p[1200], *pem = NULL;
    if (ng.cas) n = pem_der(ng.cas, der, sizeof der);
    else if (cfg_load(ng.cfg, &c) && c.ca[0]) {
        rootpath(p, sizeof p, "config/%s/%s", ng.cfg, c.ca); slashes(p + strlen(root));
        pem = read_file(p, NULL); n = pem_der(pem, der, sizeof der); free(pem);
    }
    if (!n) { n = strlen(ng.gw); memcpy(der, ng.gw, n); }
    sha_fp(der, n, 0, sha1); sha_fp(der, n, 1, sha256);
}
static void remember_gateway(const char *gw, const char *sha256) {
    char p[1100], *old, *out, *l, *sv; size_t k = 0;
    rootpath(p, sizeof p, "pm_stub/known_gateways");
    old = read_file(p, NULL); out = malloc((old ? strlen(old) : 0) + 512); out[0] = 0;
    for (l = old ? strtok_r(old, "\n", &sv) : NULL; l; l = strtok_r(NULL, "\n", &sv))
        if (strncmp(l, gw, strlen(gw)) || l[strlen(gw)] != ' ') k += sprintf(out + k, "%s\n", l);
    k += sprintf(out + k, "%s %s\n", gw, sha256);
    rootpath(p, sizeof p, "pm_stub"); mkdirs(p); strcat(p, "/known_gateways"); write_file(p, out, k);
    free(old); free(out);
}
static int known_gateway(const char *gw, const char *sha256) {   /* 1 known, 0 unknown, -1 changed */
    char p[1100], *b, *l, *sv; int r = 0;
    rootpath(p, sizeof p, "pm_stub/known_gateways");
    if (!(b = read_file(p, NULL))) return 0;
    for (l = strtok_r(b, "\n", &sv); l; l = strtok_r(NULL, "\n", &sv))
        if (!strncmp(l, gw, strlen(gw)) && l[strlen(gw)] == ' ') r = strcmp(l + strlen(gw) + 1, sha256) ? -1 : 1;
    free(b); return r;
}
static void keyfile(char *o, size_t n, const char *cert, const char *ext) { char b[256]; certbase(b, sizeof b, cert); rootpath(o, n, "certificates/%s%s", b, ext); }
static void auth_done(void) {
    if (ng.auth && netcontrol) auth_note(1, ng.auth_id);
    auth_at = now_s();
    cstate(S_AUTH, CR_OK, flags_ike(), "Authentication succeeded");
    if (ng.kind == K_REAUTH) { pmlog('!', "auth", NULL, "Re-authentication to %s succeeded", ng.gw); ng.active = 0; bump(); return; }
    ng.phase = P_TUN; ng.step = 0; ng.t = now_s() + 0.25;
}
static void auth_begin(void) {
    char cert[256] = "", key[1200], crt[1200], *kb, gk[300];
    gwkey(gk, sizeof gk, ng.cfg);
    if (ng.kind == K_ADD) cpy(cert, ng.cert, sizeof cert); else reg_get(gk, "Certificate", cert, sizeof cert);
    cpy(ng.cert, cert, sizeof ng.cert);
    if (ng.port && ng.ots[0] && !cert[0]) {
        cstate(S_AUTH, CR_STARTED, 0, "Authenticating with one-time session id");
        pmlog('!', "auth", NULL, "Authenticated to %s with the portal's one-time session id", ng.gw); auth_done(); return;
    }
    if (cert[0]) {
        keyfile(key, sizeof key, cert, ".prv"); keyfile(crt, sizeof crt, cert, ".crt");
        cstate(S_AUTH, CR_STARTED, flags_ike(), "Authenticating with certificate %s", cert);
        if (!exists(crt) && !exists(key)) { neg_fail(CR_FAIL, "Certificate %s not found", cert); return; }
        kb = read_file(key, NULL);
        if (kb && strstr(kb, "ENCRYPTED")) {
            free(kb); ng.auth = AU_PASSPHRASE; ng.auth_id = next_auth_id++;
            if (!netcontrol) { pmlog('!', "auth", NULL, "Key of %s unlocked (the service's own passphrase dialog is not part of the stand-in)", cert); auth_done(); return; }
            pp_req.active = 1; pp_req.id = ng.auth_id; ng.phase = P_AUTHWAIT; ng.t = now_s() + 120;
            pmlog('*', "auth", NULL, "Passphrase requested for the key of certificate %s (auth id %lld)", cert, (long long)ng.auth_id);
            return;
        }
        free(kb);
        pmlog('!', "auth", NULL, "Authenticated to %s with certificate %s", ng.gw, cert); auth_done(); return;
    }
    cstate(S_AUTH, CR_STARTED, flags_ike(), "Authenticating with user name");
    ng.auth = AU_USER; ng.auth_id = next_auth_id++;
    if (!netcontrol) { pmlog('!', "auth", NULL, "User authenticated to %s (the service's own sign-in dialog is not part of the stand-in)", ng.gw); auth_done(); return; }
    up_req.active = 1; up_req.id = ng.auth_id; ng.phase = P_AUTHWAIT; ng.t = now_s() + 120;
    pmlog('*', "auth", NULL, "User name and password requested (auth id %lld)", (long long)ng.auth_id);
}
static void vip_of(const char *gw, char *o, size_t n) {
    uint32_t h = 2166136261u; for (const char *s = gw; *s; s++) h = (h ^ (uint8_t)*s) * 16777619u;
    snprintf(o, n, "10.%u.%u.%u", 128 + (h >> 24) % 120, (h >> 16) & 255, 2 + (h & 0xFF) % 250);
}
static void write_config(const char *id) {
    char d[1100], p[1200], esc_name[300], esc_gw[300], b[4096]; int k; int tcp = 8080;
    rootpath(d, sizeof d, "config/%s", id); mkdirs(d);
    xml_esc(esc_name, sizeof esc_name, ng.name); xml_esc(esc_gw, sizeof esc_gw, ng.gw);
    if (ng.port) {
        k = snprintf(b, sizeof b, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE policy SYSTEM \"policy.dtd\">\n<policy>\n"
            "  <ssl-tunnel name=\"%s\"><ssl-peer port=\"%d\">%s</ssl-peer></ssl-tunnel>\n</policy>\n", esc_name, ng.port, esc_gw);
    } else {
        int lim = settings[SET_LIMITED] != 0;
        k = snprintf(b, sizeof b, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE policy SYSTEM \"policy.dtd\">\n<policy>\n"
            "  <params>%s\n    <!--sg-extension-2><tcpencap peer-port=\"%d\"><peer>%s</peer></tcpencap></sg-extension-2--></params>\n"
            "  <tunnel name=\"%s\" flags=\"%sikev1 ikev2\" transform=\"esp %s sha2\">\n    <peer>%s</peer><ike-algorithms>%s sha2</ike-algorithms></tunnel>\n"
            "  <rule><local-stack direction=\"from\"/><dst>ipv4(10.0.0.0/8)</dst></rule>\n</policy>\n",
            ng.cas && *ng.cas ? "<ca file=\"gw-ca.pem\"/>" : "", tcp, esc_gw, esc_name, ng.cert[0] ? "" : "xauth-methods ",
            lim ? "aes128" : "aes", esc_gw, lim ? "aes128" : "aes");
        if (ng.cas && *ng.cas) { snprintf(p, sizeof p, "%s/gw-ca.pem", d); write_file(p, ng.cas, strlen(ng.cas)); }
    }
    snprintf(p, sizeof p, "%s/config.xml", d); write_file(p, b, k);
    rootpath(d, sizeof d, "temp/config"); mkdirs(d); strcat(d, "/config.xml"); write_file(d, b, k);   /* last policy received */
}
static void tunnel_up(void) {
    char vip[32], gk[300], extra[512];
    connected = CONNECTED; conn_port = ng.port; conn_ike = ng.ike; conn_since = now_s(); conn_wall = time(NULL);
    cpy(conn_gw, ng.gw, sizeof conn_gw); p1_done += ng.ike ? 1 : 0; qm_done += ng.ike ? 1 : 0; sa_id += 2;
    if (ng.kind == K_ADD) {
        char id[16]; snprintf(id, sizeof id, "%d", next_id());
        write_config(id); gwkey(gk, sizeof gk, id);
        reg_set_str(gk, "Certificate", ng.cert);
        reg_set_int(gk, "ExternalCA", settings[SET_EXT_CA]); reg_set_int(gk, "DTLS", ng.port ? settings[SET_DTLS] : 0);
        reg_set_int(gk, "PlapDisabled", 0);
        cpy(ng.cfg, id, sizeof ng.cfg); cpy(active, id, sizeof active); save_state();
        pmlog('!', "config", NULL, "Configuration %s (\"%s\") added for gateway %s, %s authentication", id, ng.name, ng.gw, ng.cert[0] ? ng.cert : "user name");
        notify(N_INFO, A_NEW_SITE, 1, "New gateway", "Gateway \"%s\" (configuration %s) is ready to use.", ng.name, id);
    }
    cpy(conn_cfg, ng.cfg, sizeof conn_cfg);
    vip_of(ng.gw, vip, sizeof vip);
    snprintf(extra, sizeof extra, "  %s, virtual IP %s, MTU %d", ng.port ? "SSL/TLS" : ng.ike == 2 ? "IKEv2, ESP AES/SHA2" : "IKEv1, ESP AES/SHA2", vip, (int)settings[SET_VIP_MTU]);
    pmlog('!', "connect", extra, "Tunnel to gateway %s established (configuration %s)", ng.gw, ng.cfg);
    ng.active = 0; bump();
}
static void neg_advance(void) {
    double t = now_s();
    while (ng.active && t >= ng.t) {
        switch (ng.phase) {
        case P_START:
            if (is_dead(ng.gw)) { ng.phase = P_DEADWAIT; ng.t = t + 3; break; }
            {   char s1[60], s2[96]; int k; gw_fingerprints(s1, s2); k = known_gateway(ng.gw, s2);
                if (k == 1) { ng.phase = P_AUTH; break; }
                if (!netcontrol) { remember_gateway(ng.gw, s2); pmlog('!', "auth", NULL, "Gateway %s fingerprint %s accepted (no one to ask in GUI mode)", ng.gw, s1); ng.phase = P_AUTH; break; }
                memset(&fp_req, 0, sizeof fp_req); fp_req.active = 1; fp_req.warn = k < 0;
                cpy(fp_req.sha1, s1, 60); cpy(fp_req.sha256, s2, 96); cpy(fp_req.gw, ng.gw, sizeof fp_req.gw);
                if (ng.ep_id[0]) cpy(fp_req.subject, ng.ep_id, sizeof fp_req.subject); else snprintf(fp_req.subject, sizeof fp_req.subject, "CN=%s", ng.gw);
                snprintf(fp_req.msg, sizeof fp_req.msg, k < 0 ? "The certificate of gateway %s has changed since the last connection."
                         : "Gateway %s is not known yet. Check its fingerprint with the gateway's administrator.", ng.gw);
                pmlog('*', "auth", NULL, "Gateway %s fingerprint confirmation requested (SHA-1 %s)", ng.gw, s1);
                ng.phase = P_FP; ng.t = t + 120; }
            break;
        case P_DEADWAIT: neg_fail(CR_FAIL_TIMEOUT, "No response from gateway %s", ng.gw); break;
        case P_FP: neg_fail(CR_FAIL_TIMEOUT, "Gateway fingerprint not confirmed in time"); break;
        case P_AUTHWAIT: auth_note(0, ng.auth_id); neg_fail(CR_FAIL_TIMEOUT, "Authentication timed out"); break;
        case P_AUTH: auth_begin(); break;
        case P_TUN: {
            char vip[32]; int f = flags_ike(); vip_of(ng.gw, vip, sizeof vip);
            switch (ng.step++) {
            case 0: cstate(S_CFG, CR_STARTED, f, "Getting configuration from %s", ng.gw); break;
            case 1: cstate(S_VIP_GET, CR_STARTED, f, "Getting virtual IP address"); break;
            case 2: cstate(S_TUNNEL, CR_OK, f, "Tunnel to %s established", ng.gw); break;
            default: cstate(S_VIP_UP, CR_OK, f | F_VIP | F_SUCCESS, "Virtual IP address %s is up", vip); tunnel_up(); break;
            }
            ng.t = t + 0.25; break; }
        default: return;
        }
    }
}

/* ---- init and triggers ---- */
static void init_paths(void) {
    const char *pd = getenv("ProgramData"), *rp = getenv("MONO_REGISTRY_PATH");
    snprintf(root, sizeof root, "%s/Melteto/VPN Client/", pd ? pd : "");
    if (rp && *rp) snprintf(regroot, sizeof regroot, "%s/LocalMachine", rp); else cpy(regroot, "/etc/mono/registry/LocalMachine", sizeof regroot);
}
static void ensure_init(void) {
    char p[1100], *st, *l; cfginfo c;
    if (inited) return;
    inited = 1; init_paths(); last_bump = now_s();
    for (int i = 0; i < SET_COUNT; i++)
        settings[i] = reg_get_int(i == SET_VIP_MTU ? "system/currentcontrolset/services/sgravnic" : REGKEY "startup", set_names[i], set_defaults[i]);
    rootpath(p, sizeof p, "pm_stub/state");
    if ((st = read_file(p, NULL)) && (l = strstr(st, "active="))) { l[7 + strcspn(l + 7, "\n")] = 0; if (cfg_load(l + 7, &c)) cpy(active, l + 7, sizeof active); }
    free(st);
    rootpath(p, sizeof p, "log/policy_manager_current.log");
    { struct stat sb; char o[1100]; if (!stat(p, &sb) && sb.st_size > 4 << 20) { rootpath(o, sizeof o, "log/policy_manager_old.log"); rename(p, o); } }
}
static void check_triggers(void) {
    char p[1100], *b; double t = now_s();
    if (t - last_trigger_check < 0.3) return;
    last_trigger_check = t;
    rootpath(p, sizeof p, "pm_stub/close_gui");
    if (exists(p)) { unlink(p); if (!close_gui) pmlog('!', "service", NULL, "Service asks the GUI to close"); close_gui = 1; }
    rootpath(p, sizeof p, "pm_stub/dead_peer");
    if ((b = read_file(p, NULL))) {
        char *q = b; while (isspace((unsigned char)*q)) q++;
        cpy(dead_list, q, sizeof dead_list); free(b);
        if (!dead_list[0] && !dead_auto[0]) cpy(dead_auto, connected ? conn_gw : "", sizeof dead_auto);
        dead_file = 1;
    } else dead_file = 0, dead_auto[0] = dead_list[0] = 0;
    if (connected == CONNECTED && is_dead(conn_gw)) {
        connected = DEAD_PEER; bump();
        pmlog('!', "connect", NULL, "Dead peer detected: gateway %s does not answer", conn_gw);
        notify(N_WARNING, A_CONNECTIVITY, 0, "Connectivity", "Gateway %s does not respond (dead peer detected).", conn_gw);
    } else if (connected == DEAD_PEER && !is_dead(conn_gw)) {
        connected = CONNECTED; bump();
        pmlog('!', "connect", NULL, "Gateway %s answers again", conn_gw); cstate(S_CURRENT, CR_OK, 0, "Gateway %s responds again", conn_gw);
    }
    rootpath(p, sizeof p, "pm_stub/backup_gw");
    if (!bk_req.active && (b = read_file(p, NULL))) {
        char *tok, *sv, list[1024] = ""; int n = 0; cfginfo c; const char *prim = connected ? conn_gw : "";
        unlink(p);
        if (cfg_load(active, &c) && !*prim) { int port; prim = sel_of(active, &port); if (!prim) prim = c.peers[0]; }
        for (tok = strtok_r(b, " \t\r\n,", &sv); tok && n < 8; tok = strtok_r(NULL, " \t\r\n,", &sv), n++)
            snprintf(list + strlen(list), sizeof list - strlen(list), "%s%s", n ? "\n" : "", tok);
        for (int i = 0; !n && i < c.npeers + c.nbk; i++) {   /* empty file: the configuration's other end-points */
            const char *a = i < c.npeers ? c.peers[i] : c.bk[i - c.npeers];
            if (strcmp(a, prim) && strlen(list) + strlen(a) + 2 < sizeof list) { if (*list) strcat(list, "\n"); strcat(list, a); }
        }
        free(b);
        if (!*list) pmlog('*', "connect", NULL, "Backup gateway question skipped: no backup gateways");
        else if (!netcontrol) pmlog('*', "connect", NULL, "Backup gateway question skipped: no one to ask in GUI mode");
        else { bk_req.active = 1; cpy(bk_req.primary, prim, sizeof bk_req.primary); cpy(bk_req.backups, list, sizeof bk_req.backups);
               pmlog('!', "connect", NULL, "Gateway %s unreachable: asking whether to use a backup gateway", prim); }
    }
    if (resume_at > 0 && t >= resume_at) {
        resume_at = 0;
        if (connected == RECONNECTING) { connected = CONNECTED; conn_since = t; conn_wall = time(NULL); sa_id += 2; p1_done++; bump();
            cstate(S_CURRENT, CR_OK, F_SUCCESS, "Reconnected to %s", conn_gw); pmlog('!', "connect", NULL, "Tunnel to %s re-established after standby", conn_gw); }
    }
}
/* every exported call starts with this */
static void enter(void) { pthread_mutex_lock(&mu); ensure_init(); check_triggers(); neg_advance(); }
static void leave(void) { pthread_mutex_unlock(&mu); }

/* ================= exported interface ================= */
void sg_gui_rpc_init(uint8_t netcontrol_mode) {
    enter(); netcontrol = netcontrol_mode != 0; finished = 0; close_gui = 0; bump();
    pmlog('!', "service", NULL, "GUI connected (%s mode), active configuration %s", netcontrol ? "netcontrol" : "GUI", *active ? active : "none (No VPN)");
    leave();
}
void sg_gui_rpc_finish(void) { enter(); if (!finished) pmlog('*', "service", NULL, "GUI disconnected"); finished = 1; leave(); }
void sg_log_message(const char *msg) {
    char ts[40], *line; size_t n;
    pthread_mutex_lock(&mu); ensure_init(); pthread_mutex_unlock(&mu);
    stamp(ts, sizeof ts); n = strlen(nz(msg)) + 64;
    if (!(line = malloc(n))) return;
    snprintf(line, n, "%s %s\n", ts, nz(msg)); append_line("vpn_gui_current.log", line); free(line);
}

int32_t sg_add_config(const char *gw, int32_t ssl_port, const char *ssl_ots, const char *certificate, const uint16_t *cert_subject,
                      const char *ep_id_type, const char *ep_id, const char *cas) {
    const char *g;
    enter();
    if (!gw || !*gw) { pmlog('*', "config", NULL, "Add configuration refused: no gateway address"); leave(); return 0; }
    neg_start(K_ADD, gw, ssl_port, "");
    cpy(ng.ots, ssl_ots, sizeof ng.ots); cpy(ng.cert, certificate, sizeof ng.cert); u16_to_utf8(cert_subject, ng.subject, sizeof ng.subject);
    if (ep_id && *ep_id) snprintf(ng.ep_id, sizeof ng.ep_id, "%s", ep_id);
    ng.cas = cas && *cas ? strdup(cas) : NULL;
    cpy(ng.name, gw, sizeof ng.name);
    if (ssl_ots && (g = strstr(ssl_ots, "<gateway")) ) attr(g, "name", ng.name, sizeof ng.name);
    pmlog('*', "config", NULL, "Add configuration: gateway %s, port %d, certificate \"%s\", id type \"%s\", id \"%s\", %s CA",
          gw, ssl_port, nz(certificate), nz(ep_id_type), nz(ep_id), ng.cas ? "with" : "no");
    leave(); return 1;
}
int32_t sg_change_config(const char *config, int32_t connect, int32_t logoff) {
    cfginfo c; int r = 1, port = 0; const char *gw;
    enter();
    config = nz(config);
    if (!*config) {
        if (ng.active) { drop_requests(); free(ng.cas); ng.cas = NULL; ng.active = 0; cstate(S_NONE, CR_FAIL, 0, "Connection attempt canceled"); }
        teardown(logoff ? "user logged off" : "No VPN selected");
        if (*active) pmlog('!', "config", NULL, "Active configuration %s -> No VPN%s", active, logoff ? " (logoff)" : "");
        active[0] = 0; save_state(); bump();
    } else if (!cfg_load(config, &c)) {
        pmlog('!', "config", NULL, "Loading configuration %s failed: no usable config.xml", config);
        notify(N_ERROR, A_CONFIG_LOAD_FAIL, 0, "Configuration", "Loading configuration %s failed.", config); r = 0;
    } else {
        if (strcmp(active, config)) {
            if (ng.active) { drop_requests(); free(ng.cas); ng.cas = NULL; ng.active = 0; }
            teardown("configuration changed");
            pmlog('!', "config", NULL, "Active configuration %s -> %s (\"%s\")", *active ? active : "No VPN", config, c.name);
            cpy(active, config, sizeof active); save_state();
        }
        bump();
        if (connect && !(connected && !strcmp(conn_cfg, config))) { if (!(gw = sel_of(config, &port))) { gw = c.peers[0]; port = c.ports[0]; } neg_start(K_CONNECT, gw, port, config); }
    }
    leave(); return r;
}
int32_t sg_connect(const char *gw, int32_t ssl_port, const char *ots) {
    cfginfo c; int r = 1;
    enter();
    if (!*active || !cfg_load(active, &c)) { cstate(S_INIT, CR_FAIL, 0, "No gateway configuration selected"); pmlog('*', "connect", NULL, "Connect refused: no active configuration"); r = 0; }
    else {
        if (!gw || !*gw) { int port; const char *s = sel_of(active, &port); gw = s ? s : c.peers[0]; ssl_port = s ? port : c.ports[0]; }
        neg_start(K_CONNECT, gw, ssl_port, active); cpy(ng.ots, ots, sizeof ng.ots);
    }
    leave(); return r;
}
int32_t sg_disconnect(void) {
    enter();
    if (ng.active) { drop_requests(); free(ng.cas); ng.cas = NULL; ng.active = 0; cstate(S_NONE, CR_FAIL, 0, "Connection attempt to %s canceled", ng.gw);
                     pmlog('!', "connect", NULL, "Connection attempt to %s canceled by user", ng.gw); bump(); }
    teardown("disconnected by user");
    leave(); return 1;
}
int32_t sg_reauthenticate(void) {
    int r = 1;
    enter();
    if (connected && !ng.active) { char gw[256], cfg[NAMELEN]; int port = conn_port; cpy(gw, conn_gw, sizeof gw); cpy(cfg, conn_cfg, sizeof cfg); neg_start(K_REAUTH, gw, port, cfg); ng.ike = conn_ike; }
    else { pmlog('*', "auth", NULL, "Re-authentication ignored: %s", ng.active ? "negotiation in progress" : "not connected"); r = 0; }
    leave(); return r;
}
int32_t sg_delete_conf_dir(const char *config) {
    char p[1100], gk[300]; int r = 0;
    enter();
    if (!safe_name(config)) pmlog('*', "config", NULL, "Delete configuration refused: bad name \"%s\"", nz(config));
    else {
        if (!strcmp(active, config)) {
            if (ng.active) { drop_requests(); free(ng.cas); ng.cas = NULL; ng.active = 0; }
            teardown("configuration removed"); active[0] = 0; save_state(); bump();
        }
        rootpath(p, sizeof p, "config/%s", config); r = rm_rf(p) == 0;
        gwkey(gk, sizeof gk, config); keydir(p, sizeof p, gk); rm_rf(p);
        pmlog('!', "config", NULL, "Configuration %s removed%s", config, r ? "" : " (folder could not be deleted)");
    }
    leave(); return r;
}
int32_t sg_delete_certificate(const char *cert) {
    char b[256], p[1200]; int r = 0;
    enter();
    certbase(b, sizeof b, nz(cert));
    if (safe_name(b)) {
        keyfile(p, sizeof p, b, ".crt"); unlink(p); keyfile(p, sizeof p, b, ".prv"); unlink(p);
        snprintf(p, sizeof p, REGKEY "certificates/%s", b); { char d[1300]; keydir(d, sizeof d, p); rm_rf(d); }
        pmlog('!', "config", NULL, "Certificate %s deleted", b); r = 1;
    }
    leave(); return r;
}
static int config_ok(const char *config, const char *what) {
    char p[1200];
    if (safe_name(config)) { rootpath(p, sizeof p, "config/%s", config); if (exists(p)) return 1; }
    pmlog('*', "settings", NULL, "%s ignored: unknown configuration \"%s\"", what, nz(config)); return 0;
}
int32_t sg_set_certificate(const char *config, const char *cert) {
    char gk[300]; int r = 0;
    enter();
    if (config_ok(config, "Set certificate")) {
        gwkey(gk, sizeof gk, config); reg_set_str(gk, "Certificate", nz(cert));
        pmlog('!', "settings", NULL, "Configuration %s authenticates with %s%s", config, cert && *cert ? "certificate " : "user name", nz(cert)); r = 1;
    }
    leave(); return r;
}
int32_t sg_set_certificate_id_type(const char *cert, int32_t id_type) {
    char b[256], k[400]; int r = 0;
    enter(); certbase(b, sizeof b, nz(cert));
    if (!safe_name(b) || (id_type != 0 && id_type != 1 && id_type != 2 && id_type != 3 && id_type != 9))
        pmlog('*', "settings", NULL, "Certificate id type %d for \"%s\" refused", id_type, nz(cert));
    else { snprintf(k, sizeof k, REGKEY "certificates/%s", b); reg_set_int(k, "Id", id_type);
           pmlog('!', "settings", NULL, "Certificate %s identifies with id type %d", b, id_type); r = 1; }
    leave(); return r;
}
int32_t sg_set_gateway(const char *config, const char *gw, int32_t port) {
    int i, r = 0;
    enter();
    if (safe_name(config) && gw && *gw) {
        for (i = 0; i < nsel && strcmp(sel[i].id, config); i++) ;
        if (i < 32) { if (i == nsel) nsel++; cpy(sel[i].id, config, NAMELEN); cpy(sel[i].gw, gw, 256); sel[i].port = port; r = 1; }
        pmlog('*', "settings", NULL, "Configuration %s end-point %s%s%d", config, gw, port ? ":" : " port ", port);
        if (!strcmp(config, active)) bump();
    }
    leave(); return r;
}
int32_t sg_set_setting(int32_t setting, int64_t value) {
    enter();
    if (setting < 0 || setting >= SET_COUNT) { pmlog('*', "settings", NULL, "Unknown setting %d", setting); leave(); return 0; }
    if (setting == SET_VIP_MTU && (value < 600 || value > 1390)) { pmlog('*', "settings", NULL, "Virtual adapter MTU %lld refused (600..1390)", (long long)value); leave(); return 0; }
    settings[setting] = value;
    reg_set_int(setting == SET_VIP_MTU ? "system/currentcontrolset/services/sgravnic" : REGKEY "startup", set_names[setting], value);
    if (setting == SET_REMEMBER && !value) reg_put(REGKEY "startup", "UserNames", NULL, NULL);
    if (setting == SET_VPN_DISABLED && value) { if (ng.active) { drop_requests(); free(ng.cas); ng.cas = NULL; ng.active = 0; bump(); } teardown("VPN disabled"); }
    pmlog('!', "settings", NULL, "%s = %lld", set_names[setting], (long long)value);
    leave(); return 1;
}
static int32_t per_config(const char *config, const char *value, int64_t v, const char *what) {
    char gk[300]; int r = 0;
    enter();
    if (config_ok(config, what)) { gwkey(gk, sizeof gk, config); reg_set_int(gk, value, v); int on = strcmp(value, "PlapDisabled") ? v != 0 : v == 0;
                                       pmlog('!', "settings", NULL, "Configuration %s: %s %s", config, what, on ? "enabled" : "disabled"); r = 1; }
    leave(); return r;
}
int32_t sg_set_tcp_encaps(const char *config, int32_t en) { return per_config(config, "TcpEncaps", en != 0, "TCP tunneling"); }
int32_t sg_set_external_ca(const char *config, int32_t en) { return per_config(config, "ExternalCA", en != 0, "external CA"); }
int32_t sg_set_dtls(const char *config, int32_t en) { return per_config(config, "DTLS", en != 0, "DTLS"); }
int32_t sg_enable_plap(const char *config, int32_t en) { return per_config(config, "PlapDisabled", en == 0, "PLAP"); }
int32_t sg_gui_startup(const char *config, int32_t disabled) {
    enter(); pmlog('*', "service", NULL, "GUI startup: configuration \"%s\", VPN %s", nz(config), disabled ? "disabled" : "enabled"); leave(); return 1;
}
int32_t sg_gui_running(int32_t running) { enter(); pmlog('*', "service", NULL, "GUI %s", running ? "running" : "stopped"); leave(); return 1; }
int32_t sg_start_traffic_capture(const uint16_t *dir) {
    char d[1024], p[1100]; FILE *f; int r = 0;
    enter(); u16_to_utf8(dir, d, sizeof d); slashes(d);
    mkdirs(d); snprintf(p, sizeof p, "%s/pm_capture.txt", d);
    if ((f = fopen(p, "a"))) { fclose(f); pthread_mutex_lock(&logmu); cpy(capture_dir, d, sizeof capture_dir); capture = 1; pthread_mutex_unlock(&logmu);
        reg_set_str(REGKEY "startup", "CaptureDirectory", d); bump(); r = 1; pmlog('!', "service", NULL, "Traffic capture started into %s", d); }
    else pmlog('!', "service", NULL, "Traffic capture into %s failed: %s", d, strerror(errno));
    leave(); return r;
}
int32_t sg_stop_traffic_capture(void) {
    enter(); if (capture) { pmlog('!', "service", NULL, "Traffic capture stopped"); pthread_mutex_lock(&logmu); capture = 0; pthread_mutex_unlock(&logmu); bump(); }
    leave(); return 1;
}
int32_t sg_import_csp_container(const char *container, const uint16_t *pp) {
    (void)pp; enter(); csp_res.done = 1; csp_res.result = 2;
    pmlog('!', "service", NULL, "CSP container %s cannot be imported: no CSP on this system", nz(container)); leave(); return 0;
}
int32_t sg_get_csp_container_import_result(int64_t *result) {
    int r; enter(); r = csp_res.done; if (r && result) *result = csp_res.result; csp_res.done = 0; leave(); return r;
}
/* 1 key opens with pp, 0 it does not, -1 cannot tell (no openssl) */
static int key_opens(const char *key, const char *pp) {
    char tmp[] = "/tmp/pmstubXXXXXX", cmd[3000], q[2200]; int fd, st; size_t k = 0;
    for (const char *s = key; *s && k + 5 < sizeof q; s++) { if (*s == '\'') { strcpy(q + k, "'\\''"); k += 4; } else q[k++] = *s; }
    q[k] = 0;
    if ((fd = mkstemp(tmp)) < 0) return -1;
    if (write(fd, pp, strlen(pp)) < 0 || write(fd, "\n", 1) < 0) { close(fd); unlink(tmp); return -1; }
    close(fd);
    snprintf(cmd, sizeof cmd, "openssl pkey -in '%s' -passin file:%s -noout >/dev/null 2>&1", q, tmp);
    st = system(cmd); unlink(tmp);
    if (st == -1 || !WIFEXITED(st) || WEXITSTATUS(st) == 127) return -1;
    return WEXITSTATUS(st) == 0;
}
int32_t sg_refresh_prv_key(const char *file, const uint16_t *old_pp, const uint16_t *new_pp) {
    char f[1024], np[512], *b; int64_t res; int ok;
    (void)old_pp;
    enter(); cpy(f, file, sizeof f); slashes(f); u16_to_utf8(new_pp, np, sizeof np); leave();
    if (!(b = read_file(f, NULL))) res = 2;                       /* no key file: would be a CSP container */
    else {
        int enc = strstr(b, "ENCRYPTED") != NULL; free(b);
        ok = key_opens(f, np);
        res = ok == 1 ? 0 : ok == 0 ? 1 : (enc == (np[0] != 0) ? 0 : 3);
    }
    enter(); prv_res.done = 1; prv_res.result = res;
    pmlog('!', "auth", NULL, "Private key %s reloaded: %s", f, res == 0 ? "ok" : res == 1 ? "invalid passphrase" : res == 2 ? "no such key file or CSP container" : "unknown error");
    leave(); return res == 0;
}
int32_t sg_get_prv_key_refresh_result(int64_t *result) {
    int r; enter(); r = prv_res.done; if (r && result) *result = prv_res.result; prv_res.done = 0; leave(); return r;
}
int32_t sg_refresh_software_keys_in_pm(void) {
    char p[1100]; DIR *d; struct dirent *e; int n = 0;
    enter(); rootpath(p, sizeof p, "certificates");
    if ((d = opendir(p))) { while ((e = readdir(d))) { size_t l = strlen(e->d_name); if (l > 4 && !strcasecmp(e->d_name + l - 4, ".prv")) n++; } closedir(d); }
    pmlog('!', "auth", NULL, "Software keys reloaded: %d key file(s)", n); leave(); return 1;
}
int32_t sg_set_system_standby(int32_t sb) {
    enter();
    if (sb && !standby) { pmlog('!', "service", NULL, "System goes to standby"); if (connected) { connected = RECONNECTING; bump(); } }
    else if (!sb && standby) { pmlog('!', "service", NULL, "System resumed from standby"); if (connected == RECONNECTING) resume_at = now_s() + 2; }
    standby = sb != 0; leave(); return 1;
}
int32_t sg_close_gui(void) { int r; enter(); r = close_gui; leave(); return r; }
int32_t sg_disconnected(void) { int r; enter(); r = connected == NO_VPN && !ng.active; leave(); return r; }

void sg_get_pm_status(int64_t *conn, int64_t *automated, int64_t *tc, int64_t *neg, int64_t *reauth, char *configuration,
                      char *gateway, int32_t *ssl_port, uint64_t *reauth_in_s, int64_t *sq) {
    const char *gw = ""; int port = 0; cfginfo c; double t;
    enter(); t = now_s(); status_polls++;
    if (t - last_bump >= 1.0) bump();
    if (connected) { gw = conn_gw; port = conn_port; }
    else if (ng.active && ng.kind != K_ADD) { gw = ng.gw; port = ng.port; }
    else if (*active) { const char *s = sel_of(active, &port); if (s) gw = s; else if (cfg_load(active, &c)) { gw = c.peers[0]; port = c.ports[0]; } }
    SET(conn, connected);
    SET(automated, 0);
    SET(tc, capture);
    SET(neg, ng.active);
    SET(reauth, 0);
    cpy(configuration, active, 128);
    cpy(gateway, gw, 46);
    SET(ssl_port, port);
    SET(reauth_in_s, connected && t - auth_at < 28800 ? (uint64_t)(28800 - (t - auth_at)) : 0);
    SET(sq, seq);
    leave();
}
int32_t sg_get_connection_state(int64_t *state, int64_t *result, int64_t *flags, uint16_t *message) {
    int r = 0;
    enter();
    if (cq_n) { SET(state, cq[cq_h].state); SET(result, cq[cq_h].result); SET(flags, cq[cq_h].flags);
                utf8_to_u16(cq[cq_h].msg, message, 255); cq_h = (cq_h + 1) % QN; cq_n--; r = 1; }
    else { SET(state, S_NONE); SET(result, CR_INIT); SET(flags, 0); if (message) message[0] = 0; }
    leave(); return r;
}
int32_t sg_get_notification(int64_t *type, uint16_t *title, uint16_t *message, int64_t *action) {
    int i, r = 0;
    enter();
    for (i = 0; i < nq_n && nq[i].hold >= status_polls; i++) ;   /* held items wait for a later status poll */
    if (i < nq_n) {
        SET(type, nq[i].type); SET(action, nq[i].action);
        utf8_to_u16(nq[i].title, title, 128); utf8_to_u16(nq[i].msg, message, 255);
        memmove(nq + i, nq + i + 1, (nq_n - i - 1) * sizeof *nq); nq_n--; r = 1;
    } else { SET(type, N_NONE); SET(action, A_NONE); if (title) title[0] = 0; if (message) message[0] = 0; }
    leave(); return r;
}

/* ---- statistics: counters derived from the time the tunnel has been up ---- */
static double up_s(void) { return connected ? now_s() - conn_since : 0; }
static uint32_t hash32(const char *s, uint32_t seed) { uint32_t h = 2166136261u ^ seed; for (; *s; s++) h = (h ^ (uint8_t)*s) * 16777619u; return h; }
static void hms(char *o, int n, long s) { if (o && n > 0) snprintf(o, n, "%02ld:%02ld:%02ld", s / 3600, s / 60 % 60, s % 60); }
static void put(char *o, int n, const char *s) { if (o && n > 0) cpy(o, s, n); }
static int num_sas(cfginfo *c) { return connected && conn_ike ? (c->ndst ? c->ndst : 1) : 0; }
void sg_get_general_vpn_stats(uint32_t *p1d, uint32_t *p1f, uint32_t *qmd, uint32_t *qmf, uint32_t *ikes, uint32_t *ipsecs, uint32_t *ssls) {
    cfginfo c; long rekeys;
    enter(); cfg_load(conn_cfg, &c); rekeys = connected && conn_ike ? (long)(up_s() / 3600) : 0;
    SET(p1d, p1_done + rekeys / 8); SET(p1f, p1_failed); SET(qmd, qm_done + rekeys * num_sas(&c)); SET(qmf, qm_failed);
    SET(ikes, connected && conn_ike ? 1 : 0); SET(ipsecs, num_sas(&c)); SET(ssls, connected && !conn_ike ? 1 : 0);
    leave();
}
void sg_get_ssl_vpn_stats(char *gw, int32_t gwn, uint32_t *port, char *cipher, int32_t cn, char *ver, int32_t vn, uint64_t *pin,
                          uint64_t *pout, uint64_t *bin, uint64_t *bout, double *rin, double *rout) {
    double u; int ssl; char gk[300];
    enter(); ssl = connected && !conn_ike; u = ssl ? up_s() : 0; gwkey(gk, sizeof gk, conn_cfg);
    put(gw, gwn, ssl ? conn_gw : ""); SET(port, ssl ? conn_port : 0);
    put(cipher, cn, !ssl ? "" : settings[SET_LIMITED] ? "TLS_AES_128_GCM_SHA256" : "TLS_AES_256_GCM_SHA384");
    put(ver, vn, !ssl ? "" : reg_get_int(gk, "DTLS", 0) ? "DTLS 1.2" : "TLS 1.3");
    SET(pin, (uint64_t)(u * 9.5)); SET(pout, (uint64_t)(u * 7.25));
    SET(bin, (uint64_t)(u * 9.5 * 820)); SET(bout, (uint64_t)(u * 7.25 * 260));
    SET(rin, ssl ? 9.5 * 820 : 0); SET(rout, ssl ? 7.25 * 260 : 0);
    leave();
}
int32_t sg_get_ike_vpn_stats(uint32_t idx, uint32_t *id, uint32_t *version, char *created, int32_t cn, char *gw, int32_t gn,
        char *auth, int32_t an, char *expires, int32_t en, char *enc, int32_t encn, char *mac, int32_t mn, char *prf, int32_t pn,
        char *port, int32_t portn, uint32_t *port_is_local) {
    char gk[300], cert[256] = "", b[64]; int r = 0; long life; cfginfo c; time_t made; struct tm tm;
    enter();
    if (connected && conn_ike && idx == 0) {
        int lim = settings[SET_LIMITED] != 0, tcp; gwkey(gk, sizeof gk, conn_cfg); reg_get(gk, "Certificate", cert, sizeof cert);
        cfg_load(conn_cfg, &c); tcp = reg_get_int(gk, "TcpEncaps", 0) && c.tcp_port;
        life = 28800 - (long)up_s() % 28800; made = conn_wall + (time_t)(up_s() / 28800) * 28800; localtime_r(&made, &tm);
        SET(id, sa_id); SET(version, conn_ike);
        if (created && cn > 0) snprintf(created, cn, "%02d:%02d:%02d", tm.tm_hour, tm.tm_min, tm.tm_sec);
        put(gw, gn, conn_gw); hms(expires, en, life);
        snprintf(b, sizeof b, "%s%s signatures", cert[0] ? "" : "XAuth + ", settings[SET_GW_AUTH] == 2 ? "DSS" : settings[SET_GW_AUTH] == 9 ? "ECDSA" : "RSA");
        put(auth, an, b); put(enc, encn, lim ? "AES-128" : "AES-256"); put(mac, mn, "SHA2-256"); put(prf, pn, "HMAC-SHA2-256");
        snprintf(b, sizeof b, "%u", tcp ? (unsigned)c.tcp_port : settings[SET_RANDOM_PORTS] ? 49152 + hash32(conn_gw, sa_id) % 16000 : 500);
        put(port, portn, b); SET(port_is_local, !tcp);
        r = 1;
    }
    leave(); return r;
}
int32_t sg_get_ipsec_vpn_stats(uint32_t idx, uint32_t *id, char *lsel, int32_t ln, char *rsel, int32_t rn, char *exp_s, int32_t en,
        uint64_t *exp_bytes, char *spi_in, int32_t sin, char *spi_out, int32_t son, uint32_t *rekeys, char *gw, int32_t gn,
        char *ipcomp, int32_t icn, char *enc, int32_t encn, char *mac, int32_t mn, uint64_t *in_pk, uint64_t *out_pk,
        uint64_t *drop_pk, uint32_t *pmtu_dis, uint32_t *pmtu) {
    cfginfo c; int r = 0; char b[64], vip[32]; double u;
    enter(); cfg_load(conn_cfg, &c);
    if ((int)idx < num_sas(&c)) {
        u = up_s(); vip_of(conn_gw, vip, sizeof vip);
        long n = (long)(u / 3600); uint32_t seed = sa_id + idx * 7 + n * 131;
        SET(id, sa_id + 1 + idx); snprintf(b, sizeof b, "%s/32", vip); put(lsel, ln, b);
        put(rsel, rn, c.ndst ? c.dst[idx] : "0.0.0.0/0"); hms(exp_s, en, 3600 - (long)u % 3600);
        SET(exp_bytes, UINT64_MAX);
        snprintf(b, sizeof b, "0x%08x", hash32(conn_gw, seed)); put(spi_in, sin, b);
        snprintf(b, sizeof b, "0x%08x", hash32(conn_gw, seed ^ 0x5bd1e995)); put(spi_out, son, b);
        SET(rekeys, n); put(gw, gn, conn_gw); put(ipcomp, icn, "None");
        put(enc, encn, settings[SET_LIMITED] ? "AES-128" : "AES-256"); put(mac, mn, "SHA2-256");
        SET(in_pk, (uint64_t)(u * 11.0 / (idx + 1))); SET(out_pk, (uint64_t)(u * 8.0 / (idx + 1)));
        SET(drop_pk, (uint64_t)(u / 600)); SET(pmtu_dis, 0); SET(pmtu, settings[SET_VIP_MTU] + 10);
        r = 1;
    }
    leave(); return r;
}
int32_t sg_get_vip_vpn_stats(uint32_t *configured, char *vip, int32_t vn, uint32_t *mtu, uint32_t *n_dhcp, uint32_t *n_dns, uint32_t *n_wins) {
    char v[32] = "";
    enter(); if (connected) vip_of(conn_gw, v, sizeof v);
    SET(configured, connected ? 1 : 0); put(vip, vn, v); SET(mtu, connected ? settings[SET_VIP_MTU] : 0);
    SET(n_dhcp, connected ? 1 : 0); SET(n_dns, connected ? 2 : 0); SET(n_wins, 0);
    leave(); return connected ? 1 : 0;
}
static int32_t vip_server(uint32_t i, char *a, int32_t n, uint32_t count, int base) {
    char v[32], b[32]; int r = 0; unsigned x, y, z;
    enter();
    if (connected && i < count) { vip_of(conn_gw, v, sizeof v); sscanf(v, "10.%u.%u.%u", &x, &y, &z); snprintf(b, sizeof b, "10.%u.0.%d", x, base + (int)i); put(a, n, b); r = 1; }
    else put(a, n, "");
    leave(); return r;
}
int32_t sg_get_vip_dhcp(uint32_t i, char *a, int32_t n) { return vip_server(i, a, n, 1, 1); }
int32_t sg_get_vip_dns(uint32_t i, char *a, int32_t n) { return vip_server(i, a, n, 2, 53); }
int32_t sg_get_vip_wins(uint32_t i, char *a, int32_t n) { return vip_server(i, a, n, 0, 137); }

/* ---- netcontrol prompts ---- */
int32_t nc_user_pass_requested(int64_t *auth_id) { int r; enter(); r = up_req.active; if (r && auth_id) *auth_id = up_req.id; leave(); return r; }
int32_t nc_passphrase_requested(int64_t *auth_id) { int r; enter(); r = pp_req.active; if (r && auth_id) *auth_id = pp_req.id; leave(); return r; }
int32_t nc_get_auth_notification(int64_t *success, int64_t *auth_id) {
    int r = 0; enter();
    if (aq_n) { SET(success, aq[0].ok); SET(auth_id, aq[0].id); memmove(aq, aq + 1, --aq_n * sizeof *aq); r = 1; }
    leave(); return r;
}
/* 1 if "user:password" matches ROOT/pm_stub/users, or (no such file) the password is not empty */
static int credentials_ok(const char *u, const char *p) {
    char path[1100], *b, *l, *sv, want[600]; int ok = 0;
    rootpath(path, sizeof path, "pm_stub/users");
    if (!(b = read_file(path, NULL))) return *p != 0;
    snprintf(want, sizeof want, "%s:%s", u, p);
    for (l = strtok_r(b, "\r\n", &sv); l; l = strtok_r(NULL, "\r\n", &sv)) if (!strcmp(l, want)) ok = 1;
    free(b); return ok && *p;
}
static void remember_user(const char *u) {
    char body[4096] = "\n", esc[300], item[320], cur[4096];
    regval v[64]; int n, i;
    if (!settings[SET_REMEMBER] || !*u) return;
    xml_esc(esc, sizeof esc, u); snprintf(item, sizeof item, "<string>%s</string>", esc);
    snprintf(body + 1, sizeof body - 1, "%s\n", item);
    n = reg_load(REGKEY "startup", v, 64);
    for (i = 0; i < n; i++) if (!strcmp(v[i].name, "UserNames")) {
        char *s = v[i].body, *e;
        while ((s = strstr(s, "<string>")) && (e = strstr(s, "</string>"))) {
            snprintf(cur, sizeof cur, "%.*s", (int)(e - s + 9), s);
            if (strcmp(cur, item) && strlen(body) + strlen(cur) + 2 < sizeof body) { strcat(body, cur); strcat(body, "\n"); }
            s = e + 9;
        }
    }
    reg_free(v, n); reg_put(REGKEY "startup", "UserNames", "string-array", body);
}
void nc_send_user_pass(int32_t r, const char *u, const char *p) {
    enter();
    if (up_req.active && ng.active && ng.auth == AU_USER) {
        up_req.active = 0;
        if (!r) { auth_note(0, ng.auth_id); neg_fail(CR_FAIL, "Authentication canceled by user"); }
        else if (credentials_ok(nz(u), nz(p))) {
            cpy(ng.user, u, sizeof ng.user); remember_user(ng.user);
            pmlog('!', "auth", NULL, "User %s authenticated to %s", ng.user, ng.gw); auth_done();
        } else if (++ng.attempts >= 3) { pmlog('!', "auth", NULL, "User %s: authentication failed 3 times", nz(u)); auth_note(0, ng.auth_id); neg_fail(CR_FAIL, "Authentication failed"); }
        else { pmlog('!', "auth", NULL, "User %s: wrong user name or password (attempt %d)", nz(u), ng.attempts); up_req.active = 1; ng.t = now_s() + 120; }
    }
    leave();
}
void nc_send_passphrase(int32_t r, const char *pp) {
    char key[1200]; int64_t id; int ok;
    enter();
    if (!(pp_req.active && ng.active && ng.auth == AU_PASSPHRASE)) { leave(); return; }
    pp_req.active = 0; id = ng.auth_id;
    if (!r) { auth_note(0, id); neg_fail(CR_FAIL, "Authentication canceled by user"); leave(); return; }
    keyfile(key, sizeof key, ng.cert, ".prv");
    leave();
    ok = *nz(pp) ? key_opens(key, pp) : 0;                        /* -1 (no openssl): any non-empty passphrase */
    enter();
    if (ng.active && ng.auth_id == id && ng.phase == P_AUTHWAIT) {
        if (ok) { pmlog('!', "auth", NULL, "Key of certificate %s unlocked", ng.cert); auth_done(); }
        else if (++ng.attempts >= 3) { auth_note(0, id); neg_fail(CR_FAIL, "Wrong passphrase"); }
        else { pmlog('!', "auth", NULL, "Wrong passphrase for certificate %s (attempt %d)", ng.cert, ng.attempts); pp_req.active = 1; ng.t = now_s() + 120; }
    }
    leave();
}
int32_t nc_gw_fp_confirmation_requested(void) { int r; enter(); r = fp_req.active; leave(); return r; }
void nc_read_gw_fingerprint(char *msg, char *subject, char *sha1, char *sha256, int64_t *is_warning) {
    enter();
    cpy(msg, fp_req.msg, 512); cpy(subject, fp_req.subject, 256);
    cpy(sha1, fp_req.sha1, 60); cpy(sha256, fp_req.sha256, 96); SET(is_warning, fp_req.warn);
    leave();
}
void nc_send_gw_fp_confirmation_answer(int64_t a) {
    enter();
    if (fp_req.active) {
        fp_req.active = 0;
        if (ng.active && ng.phase == P_FP && !strcmp(ng.gw, fp_req.gw)) {
            if (a == 1) { remember_gateway(fp_req.gw, fp_req.sha256); pmlog('!', "auth", NULL, "Gateway %s fingerprint accepted by user", fp_req.gw); ng.phase = P_AUTH; ng.t = now_s(); neg_advance(); }
            else neg_fail(CR_FAIL, a == 2 ? "Gateway fingerprint rejected by user" : "Gateway fingerprint not confirmed: no one to ask");
        }
    }
    leave();
}
int32_t nc_backup_gw_question_requested(void) { int r; enter(); r = bk_req.active; leave(); return r; }
void nc_read_backup_gw_info(char *primary, char *backups) {
    enter(); cpy(primary, bk_req.primary, 128); cpy(backups, bk_req.backups, 1024); leave();
}
void nc_send_backup_gw_answer(int64_t a) {
    char first[128]; cfginfo c;
    enter();
    if (bk_req.active) {
        bk_req.active = 0; cpy(first, bk_req.backups, sizeof first); first[strcspn(first, "\n")] = 0;
        if (a == 1 && *active && cfg_load(active, &c)) { pmlog('!', "connect", NULL, "Switching to backup gateway %s", first); neg_start(K_CONNECT, first, c.ports[0], active); }
        else pmlog('!', "connect", NULL, "Backup gateway not used (%s)", a == 1 ? "no active configuration" : a == 2 ? "declined by user" : "no one to ask");
    }
    leave();
}
