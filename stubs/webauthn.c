/*
 * Stand-in for Windows' webauthn.dll (Windows Hello), built as libwebauthn.dll.so.
 *
 * There is no Hello device here. The device and the user at it follow WEBAUTHN_STUB_DEVICE:
 *   unset     an authenticator is there and the user confirms every sheet
 *   cancel    the user cancels every sheet
 *   none      there is no authenticator, so a sheet can only be closed
 * The credentials are real all the same: one line each, "<rpId> <credIdHex>", in the file that
 * WEBAUTHN_STUB_STORE names, else in ~/.webauthn-stub-store, so that what one run registers the
 * next can assert, delete and clean up. The structs follow HelloHelper.cs's, up to the last field
 * that either side reads.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/random.h>

typedef uint16_t WCHAR; /* LPWStr and CharSet.Unicode strings arrive as UTF-16 */

#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)
#define E_CANCELLED ((int)0x800704C7) /* ERROR_CANCELLED as an HRESULT */
#define NTE_NOT_FOUND ((int)0x80090011)

typedef struct { uint32_t v; const WCHAR *id; } RP;
typedef struct { uint32_t v; uint32_t cbId; const uint8_t *pbId; const WCHAR *type; } CREDENTIAL;
typedef struct { uint32_t n; const CREDENTIAL *p; } CREDENTIALS;
typedef struct { uint32_t v; uint32_t timeout; CREDENTIALS allow; } GET_OPTS;
typedef struct { uint32_t v; const WCHAR *rpId; } GET_CRED_OPTS;
typedef struct { uint32_t v; uint32_t cbId; uint8_t *pbId; } CRED_DETAILS;
typedef struct { uint32_t n; CRED_DETAILS **pp; } CRED_DETAILS_LIST;

typedef struct
{
    uint32_t v;
    const WCHAR *format;
    uint32_t cbAuth; uint8_t *pbAuth;
    uint32_t cbAtt; uint8_t *pbAtt;
    uint32_t decodeType; void *pvDecode;
    uint32_t cbAttObj; uint8_t *pbAttObj;
    uint32_t cbCredId; uint8_t *pbCredId;
} ATTESTATION;

static const char *device(void)
{
    const char *d = getenv("WEBAUTHN_STUB_DEVICE");
    return d ? d : "";
}

/* The user's answer to a Hello sheet. */
static int sheet(void)
{
    return strcmp(device(), "cancel") == 0 || strcmp(device(), "none") == 0 ? E_CANCELLED : S_OK;
}

static const char *store(void)
{
    static char path[4096];
    const char *p = getenv("WEBAUTHN_STUB_STORE");
    if (p && *p) return p;
    snprintf(path, sizeof path, "%s/.webauthn-stub-store", getenv("HOME") ? getenv("HOME") : ".");
    return path;
}

/* UTF-16 to UTF-8, one code unit at a time. */
static void narrow(const WCHAR *w, char *out, size_t size)
{
    size_t o = 0;
    for (; *w && o + 4 < size; w++)
    {
        if (*w < 0x80) out[o++] = (char)*w;
        else if (*w < 0x800) { out[o++] = 0xC0 | *w >> 6; out[o++] = 0x80 | (*w & 0x3F); }
        else { out[o++] = 0xE0 | *w >> 12; out[o++] = 0x80 | (*w >> 6 & 0x3F); out[o++] = 0x80 | (*w & 0x3F); }
    }
    out[o] = 0;
}

static char *hex(const uint8_t *b, uint32_t n)
{
    char *s = malloc(2 * (size_t)n + 1);
    uint32_t i;
    for (i = 0; i < n; i++) sprintf(s + 2 * i, "%02x", b[i]);
    s[2 * (size_t)n] = 0;
    return s;
}

/* Reads the next "<rpId> <credIdHex>" line of the store; 0 at its end. */
static int next(FILE *f, char *rp, char *id)
{
    char line[600];
    while (fgets(line, sizeof line, f))
        if (sscanf(line, "%255s %255s", rp, id) == 2) return 1;
    return 0;
}

static int stored(const char *want_rp, const char *want_id)
{
    char rp[256], id[256];
    int found = 0;
    FILE *f = fopen(store(), "r");
    if (!f) return 0;
    while (!found && next(f, rp, id)) found = strcmp(rp, want_rp) == 0 && strcmp(id, want_id) == 0;
    fclose(f);
    return found;
}

static int forget(const char *want_id)
{
    char rp[256], id[256], *rest = NULL;
    size_t size = 0;
    int found = 0, hr;
    FILE *f = fopen(store(), "r"), *out;
    if (!f) return NTE_NOT_FOUND;
    out = open_memstream(&rest, &size);
    while (next(f, rp, id))
        if (strcmp(id, want_id) == 0) found = 1;
        else fprintf(out, "%s %s\n", rp, id);
    fclose(f);
    fclose(out);
    hr = !found ? NTE_NOT_FOUND : (f = fopen(store(), "w")) != NULL ? S_OK : E_FAIL;
    if (hr == S_OK) { fwrite(rest, 1, size, f); fclose(f); }
    free(rest);
    return hr;
}

int WebAuthNIsUserVerifyingPlatformAuthenticatorAvailable(int *available)
{
    *available = strcmp(device(), "none") != 0;
    return S_OK;
}

int WebAuthNAuthenticatorMakeCredential(void *hwnd, const RP *rp, const void *user, const void *algs,
    const void *cd, const void *opts, ATTESTATION **ppAttest)
{
    char rpId[256], *h;
    uint8_t id[16];
    ATTESTATION *a;
    FILE *f;
    int hr;

    if (!hwnd) return E_INVALIDARG;
    if ((hr = sheet()) != S_OK) return hr;
    if (getrandom(id, sizeof id, 0) != sizeof id || !(f = fopen(store(), "a"))) return E_FAIL;
    narrow(rp->id, rpId, sizeof rpId);
    h = hex(id, sizeof id);
    fprintf(f, "%s %s\n", rpId, h);
    fclose(f);
    free(h);

    a = calloc(1, sizeof *a + sizeof id);
    a->v = 1;
    a->cbCredId = sizeof id;
    a->pbCredId = (uint8_t *)(a + 1);
    memcpy(a->pbCredId, id, sizeof id);
    *ppAttest = a;
    return S_OK;
}

int WebAuthNAuthenticatorGetAssertion(void *hwnd, const WCHAR *rpId, const void *cd,
    const GET_OPTS *opts, void **ppAssert)
{
    char rp[256], *h;
    uint32_t i;
    int found = 0, hr;

    if (!hwnd) return E_INVALIDARG;
    narrow(rpId, rp, sizeof rp);
    for (i = 0; i < opts->allow.n && !found; i++)
    {
        h = hex(opts->allow.p[i].pbId, opts->allow.p[i].cbId);
        found = stored(rp, h);
        free(h);
    }
    if (!found) return NTE_NOT_FOUND;
    if ((hr = sheet()) != S_OK) return hr;
    /* The helper reads nothing of the assertion: it gets its version alone. */
    *ppAssert = calloc(1, sizeof(uint32_t));
    *(uint32_t *)*ppAssert = 1;
    return S_OK;
}

void WebAuthNFreeCredentialAttestation(ATTESTATION *p) { free(p); }

void WebAuthNFreeAssertion(void *p) { free(p); }

int WebAuthNDeletePlatformCredential(uint32_t cbId, const uint8_t *pbId)
{
    char *h = hex(pbId, cbId);
    int hr = forget(h);
    free(h);
    return hr;
}

int WebAuthNGetPlatformCredentialList(const GET_CRED_OPTS *opts, CRED_DETAILS_LIST **ppList)
{
    char want[256], rp[256], id[256];
    CRED_DETAILS_LIST *list = NULL;
    CRED_DETAILS *d;
    uint32_t i, n;
    FILE *f = fopen(store(), "r");

    *ppList = NULL;
    if (!f) return S_OK;
    narrow(opts->rpId, want, sizeof want);
    while (next(f, rp, id))
    {
        if (strcmp(rp, want) != 0) continue;
        if (!list) list = calloc(1, sizeof *list);
        list->pp = realloc(list->pp, (list->n + 1) * sizeof *list->pp);
        n = (uint32_t)strlen(id) / 2;
        d = calloc(1, sizeof *d + n);
        d->v = 1;
        d->cbId = n;
        d->pbId = (uint8_t *)(d + 1);
        for (i = 0; i < n; i++) sscanf(id + 2 * i, "%2hhx", &d->pbId[i]);
        list->pp[list->n++] = d;
    }
    fclose(f);
    *ppList = list;
    return S_OK;
}

void WebAuthNFreePlatformCredentialList(CRED_DETAILS_LIST *list)
{
    uint32_t i;
    for (i = 0; i < list->n; i++) free(list->pp[i]);
    free(list->pp);
    free(list);
}
