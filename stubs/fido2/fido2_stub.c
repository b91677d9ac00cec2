/*
 * STAND-IN for one FIDO2 security key, built as libfido2.so.1 and loaded ahead of the system
 * libfido2 through LD_LIBRARY_PATH. It exports the fido_* calls Fido2Interop.cs declares and
 * behaves as a single key with the hmac-secret extension; nothing is sent to any hardware.
 *
 *   BRARORA_FIDO2_STUB_SECRET  file holding the key's 32-byte device secret (made on first use);
 *                              unset means no key is plugged in. Wrong PIN tries are counted in
 *                              the file beside it, "<file>.retries".
 *   BRARORA_FIDO2_STUB_PIN     the key's PIN; unset or empty means the key has no PIN.
 *
 * Both are read at every call. Credential id = flags(1) | nonce(16) | HMAC(device, rp|flags|nonce),
 * so the key recognises its own credentials; hmac-secret output = HMAC(HMAC(device, id), salt).
 */
#include <fcntl.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <openssl/crypto.h>
#include <openssl/evp.h>
#include <openssl/hmac.h>
#include <openssl/rand.h>

#define EXPORT __attribute__((visibility("default")))
#define SECRET_ENV "BRARORA_FIDO2_STUB_SECRET"
#define PIN_ENV "BRARORA_FIDO2_STUB_PIN"
#define STUB_PATH "stub:brarora-fido2"
#define MAX_RETRIES 8
#define NONCE 16
#define ID_LEN (1 + NONCE + 32)

typedef struct { const char *path, *product, *manufacturer; } fido_dev_info_t;
typedef struct { int open; } fido_dev_t;
typedef struct {
    int type, ext, has_hash, has_user;
    char rp[256];
    unsigned char id[ID_LEN];
    size_t id_len;
} fido_cred_t;
typedef struct {
    int ext, has_hash, count;
    char rp[256];
    unsigned char allow[16][ID_LEN];
    size_t allow_n;
    unsigned char salt[64], out[64];
    size_t salt_len, out_len;
} fido_assert_t;

static const char *secret_path(void) {
    const char *p = getenv(SECRET_ENV);
    return p && *p ? p : NULL;
}

static const char *device_pin(void) {
    const char *p = getenv(PIN_ENV);
    return p && *p ? p : NULL;
}

/* Reads the device secret, making it on first use. */
static int device_secret(unsigned char out[32]) {
    const char *path = secret_path();
    if (!path) return 0;
    FILE *f = fopen(path, "rb");
    if (f) {
        size_t n = fread(out, 1, 32, f);
        fclose(f);
        return n == 32;
    }
    int fd;
    if (RAND_bytes(out, 32) != 1 || (fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600)) < 0) return 0;
    if (!(f = fdopen(fd, "wb"))) { close(fd); return 0; }
    size_t n = fwrite(out, 1, 32, f);
    return fclose(f) == 0 && n == 32;
}

static void retries_file(char *buf, size_t len) { snprintf(buf, len, "%s.retries", secret_path()); }

static int get_retries(void) {
    char name[4096];
    int n = MAX_RETRIES;
    retries_file(name, sizeof name);
    FILE *f = fopen(name, "r");
    if (f) {
        if (fscanf(f, "%d", &n) != 1) n = MAX_RETRIES;
        fclose(f);
    }
    return n;
}

static void set_retries(int n) {
    char name[4096];
    retries_file(name, sizeof name);
    FILE *f = fopen(name, "w");
    if (f) { fprintf(f, "%d\n", n); fclose(f); }
}

/* Checks the PIN the way a key does: blocked at zero tries, a right PIN restores them all. */
static int check_pin(const char *pin) {
    const char *want = device_pin();
    if (!want) return pin ? 0x35 /* PIN_NOT_SET */ : 0;
    if (!pin) return 0x36; /* PIN_REQUIRED */
    int left = get_retries();
    if (left <= 0) return 0x32; /* PIN_BLOCKED */
    if (strcmp(pin, want) != 0) {
        set_retries(left - 1);
        return left - 1 > 0 ? 0x31 /* PIN_INVALID */ : 0x32;
    }
    if (left != MAX_RETRIES) set_retries(MAX_RETRIES);
    return 0;
}

static void hmac(const unsigned char *key, size_t key_len, const unsigned char *data, size_t len,
                 unsigned char out[32]) {
    unsigned int n = 32;
    HMAC(EVP_sha256(), key, (int)key_len, data, len, out, &n);
}

/* The tag that proves an id was made by this key for this relying party. */
static void id_tag(const unsigned char dev[32], const char *rp, const unsigned char *head,
                   unsigned char out[32]) {
    unsigned char buf[256 + 1 + NONCE];
    size_t rl = strlen(rp);
    memcpy(buf, rp, rl);
    memcpy(buf + rl, head, 1 + NONCE);
    hmac(dev, 32, buf, rl + 1 + NONCE, out);
}

EXPORT void fido_init(int flags) { (void)flags; }

EXPORT fido_dev_info_t *fido_dev_info_new(size_t n) { return calloc(n ? n : 1, sizeof(fido_dev_info_t)); }

EXPORT void fido_dev_info_free(fido_dev_info_t **list, size_t n) {
    (void)n;
    if (list) { free(*list); *list = NULL; }
}

EXPORT int fido_dev_info_manifest(fido_dev_info_t *list, size_t ilen, size_t *olen) {
    *olen = 0;
    if (!list) return -5;
    if (ilen > 0 && secret_path()) {
        list[0] = (fido_dev_info_t){STUB_PATH, "BraroRa stand-in key", "BraroRa"};
        *olen = 1;
    }
    return 0;
}

EXPORT const fido_dev_info_t *fido_dev_info_ptr(const fido_dev_info_t *list, size_t i) { return &list[i]; }
EXPORT const char *fido_dev_info_path(const fido_dev_info_t *di) { return di->path; }
EXPORT const char *fido_dev_info_product_string(const fido_dev_info_t *di) { return di->product; }
EXPORT const char *fido_dev_info_manufacturer_string(const fido_dev_info_t *di) { return di->manufacturer; }

EXPORT fido_dev_t *fido_dev_new(void) { return calloc(1, sizeof(fido_dev_t)); }

EXPORT void fido_dev_free(fido_dev_t **dev) {
    if (dev) { free(*dev); *dev = NULL; }
}

EXPORT int fido_dev_open(fido_dev_t *dev, const char *path) {
    if (!dev || !path) return -7;
    if (strcmp(path, STUB_PATH) != 0 || !secret_path()) return -10; /* NOTFOUND */
    dev->open = 1;
    return 0;
}

EXPORT int fido_dev_close(fido_dev_t *dev) { if (dev) dev->open = 0; return 0; }
EXPORT int fido_dev_cancel(fido_dev_t *dev) { (void)dev; return 0; }
EXPORT int fido_dev_set_timeout(fido_dev_t *dev, int ms) { (void)dev; (void)ms; return 0; }

EXPORT int fido_dev_get_retry_count(fido_dev_t *dev, int *retries) {
    if (!dev || !dev->open) return -7;
    if (!device_pin()) return 0x35;
    *retries = get_retries();
    return 0;
}

EXPORT bool fido_dev_has_pin(const fido_dev_t *dev) { (void)dev; return device_pin() != NULL; }
EXPORT bool fido_dev_has_uv(const fido_dev_t *dev) { (void)dev; return false; }
EXPORT bool fido_dev_is_fido2(const fido_dev_t *dev) { (void)dev; return true; }

EXPORT fido_cred_t *fido_cred_new(void) { return calloc(1, sizeof(fido_cred_t)); }

EXPORT void fido_cred_free(fido_cred_t **cred) {
    if (cred && *cred) { OPENSSL_cleanse(*cred, sizeof(fido_cred_t)); free(*cred); *cred = NULL; }
}

EXPORT int fido_cred_set_type(fido_cred_t *cred, int alg) {
    if (alg != -7) return -7;
    cred->type = alg;
    return 0;
}

EXPORT int fido_cred_set_clientdata_hash(fido_cred_t *cred, const unsigned char *hash, size_t len) {
    if (!hash || len != 32) return -7;
    cred->has_hash = 1;
    return 0;
}

EXPORT int fido_cred_set_rp(fido_cred_t *cred, const char *id, const char *name) {
    (void)name;
    if (!id || strlen(id) >= sizeof cred->rp) return -7;
    strcpy(cred->rp, id);
    return 0;
}

EXPORT int fido_cred_set_user(fido_cred_t *cred, const unsigned char *user_id, size_t len,
                              const char *name, const char *display_name, const char *icon) {
    (void)name; (void)display_name; (void)icon;
    if (!user_id || len == 0) return -7;
    cred->has_user = 1;
    return 0;
}

EXPORT int fido_cred_set_extensions(fido_cred_t *cred, int flags) { cred->ext = flags; return 0; }
EXPORT int fido_cred_set_rk(fido_cred_t *cred, int opt) { (void)cred; (void)opt; return 0; }
EXPORT int fido_cred_set_uv(fido_cred_t *cred, int opt) { (void)cred; (void)opt; return 0; }
EXPORT const unsigned char *fido_cred_id_ptr(const fido_cred_t *cred) { return cred->id_len ? cred->id : NULL; }
EXPORT size_t fido_cred_id_len(const fido_cred_t *cred) { return cred->id_len; }

EXPORT int fido_dev_make_cred(fido_dev_t *dev, fido_cred_t *cred, const char *pin) {
    unsigned char secret[32];
    if (!dev || !dev->open) return -7;
    if (!cred->type || !cred->has_hash || !cred->has_user || !cred->rp[0]) return -7;
    int rc = check_pin(pin);
    if (rc) return rc;
    if (!device_secret(secret)) return -9;
    cred->id[0] = (unsigned char)(cred->ext & 0x01);
    if (RAND_bytes(cred->id + 1, NONCE) != 1) return -9;
    id_tag(secret, cred->rp, cred->id, cred->id + 1 + NONCE);
    cred->id_len = ID_LEN;
    OPENSSL_cleanse(secret, sizeof secret);
    return 0;
}

EXPORT fido_assert_t *fido_assert_new(void) { return calloc(1, sizeof(fido_assert_t)); }

EXPORT void fido_assert_free(fido_assert_t **a) {
    if (a && *a) { OPENSSL_cleanse(*a, sizeof(fido_assert_t)); free(*a); *a = NULL; }
}

EXPORT int fido_assert_set_clientdata_hash(fido_assert_t *a, const unsigned char *hash, size_t len) {
    if (!hash || len != 32) return -7;
    a->has_hash = 1;
    return 0;
}

EXPORT int fido_assert_set_rp(fido_assert_t *a, const char *id) {
    if (!id || strlen(id) >= sizeof a->rp) return -7;
    strcpy(a->rp, id);
    return 0;
}

/* Ids of another length cannot be this key's; they are taken and simply never match. */
EXPORT int fido_assert_allow_cred(fido_assert_t *a, const unsigned char *id, size_t len) {
    if (!id || len == 0 || a->allow_n == 16) return -7;
    if (len == ID_LEN) memcpy(a->allow[a->allow_n], id, ID_LEN);
    else memset(a->allow[a->allow_n], 0xff, ID_LEN);
    a->allow_n++;
    return 0;
}

EXPORT int fido_assert_set_extensions(fido_assert_t *a, int flags) { a->ext = flags; return 0; }

EXPORT int fido_assert_set_hmac_salt(fido_assert_t *a, const unsigned char *salt, size_t len) {
    if (!salt || (len != 32 && len != 64)) return -7;
    memcpy(a->salt, salt, len);
    a->salt_len = len;
    return 0;
}

EXPORT int fido_assert_set_up(fido_assert_t *a, int opt) { (void)a; (void)opt; return 0; }
EXPORT int fido_assert_set_uv(fido_assert_t *a, int opt) { (void)a; (void)opt; return 0; }
EXPORT size_t fido_assert_count(const fido_assert_t *a) { return (size_t)a->count; }

EXPORT const unsigned char *fido_assert_hmac_secret_ptr(const fido_assert_t *a, size_t idx) {
    return idx < (size_t)a->count && a->out_len ? a->out : NULL;
}

EXPORT size_t fido_assert_hmac_secret_len(const fido_assert_t *a, size_t idx) {
    return idx < (size_t)a->count ? a->out_len : 0;
}

EXPORT int fido_dev_get_assert(fido_dev_t *dev, fido_assert_t *a, const char *pin) {
    unsigned char secret[32], tag[32], cred_secret[32];
    if (!dev || !dev->open) return -7;
    if (!a->has_hash || !a->rp[0] || ((a->ext & 0x01) && !a->salt_len)) return -7;
    int rc = check_pin(pin);
    if (rc) return rc;
    if (!device_secret(secret)) return -9;
    const unsigned char *found = NULL;
    for (size_t i = 0; i < a->allow_n && !found; i++) {
        id_tag(secret, a->rp, a->allow[i], tag);
        if (CRYPTO_memcmp(tag, a->allow[i] + 1 + NONCE, 32) == 0) found = a->allow[i];
    }
    if (!found) { OPENSSL_cleanse(secret, sizeof secret); return 0x2e; /* NO_CREDENTIALS */ }
    a->count = 1;
    a->out_len = 0;
    if ((a->ext & 0x01) && (found[0] & 0x01)) {
        hmac(secret, 32, found, ID_LEN, cred_secret);
        for (size_t off = 0; off < a->salt_len; off += 32)
            hmac(cred_secret, 32, a->salt + off, 32, a->out + off);
        a->out_len = a->salt_len;
    }
    OPENSSL_cleanse(secret, sizeof secret);
    OPENSSL_cleanse(cred_secret, sizeof cred_secret);
    return 0;
}

EXPORT const char *fido_strerr(int n) {
    switch (n) {
    case 0x00: return "FIDO_ERR_SUCCESS";
    case 0x16: return "FIDO_ERR_UNSUPPORTED_EXTENSION";
    case 0x19: return "FIDO_ERR_CREDENTIAL_EXCLUDED";
    case 0x22: return "FIDO_ERR_INVALID_CREDENTIAL";
    case 0x26: return "FIDO_ERR_UNSUPPORTED_ALGORITHM";
    case 0x27: return "FIDO_ERR_OPERATION_DENIED";
    case 0x28: return "FIDO_ERR_KEY_STORE_FULL";
    case 0x2b: return "FIDO_ERR_UNSUPPORTED_OPTION";
    case 0x2c: return "FIDO_ERR_INVALID_OPTION";
    case 0x2d: return "FIDO_ERR_KEEPALIVE_CANCEL";
    case 0x2e: return "FIDO_ERR_NO_CREDENTIALS";
    case 0x2f: return "FIDO_ERR_USER_ACTION_TIMEOUT";
    case 0x30: return "FIDO_ERR_NOT_ALLOWED";
    case 0x31: return "FIDO_ERR_PIN_INVALID";
    case 0x32: return "FIDO_ERR_PIN_BLOCKED";
    case 0x33: return "FIDO_ERR_PIN_AUTH_INVALID";
    case 0x34: return "FIDO_ERR_PIN_AUTH_BLOCKED";
    case 0x35: return "FIDO_ERR_PIN_NOT_SET";
    case 0x36: return "FIDO_ERR_PIN_REQUIRED";
    case 0x37: return "FIDO_ERR_PIN_POLICY_VIOLATION";
    case 0x3a: return "FIDO_ERR_ACTION_TIMEOUT";
    case 0x3b: return "FIDO_ERR_UP_REQUIRED";
    case 0x3c: return "FIDO_ERR_UV_BLOCKED";
    case 0x3f: return "FIDO_ERR_UV_INVALID";
    case -1: return "FIDO_ERR_TX";
    case -2: return "FIDO_ERR_RX";
    case -5: return "FIDO_ERR_INVALID_PARAM";
    case -7: return "FIDO_ERR_INVALID_ARGUMENT";
    case -8: return "FIDO_ERR_USER_PRESENCE_REQUIRED";
    case -9: return "FIDO_ERR_INTERNAL";
    case -10: return "FIDO_ERR_NOTFOUND";
    default: return "FIDO_ERR_UNKNOWN_SPEC_CODE";
    }
}
