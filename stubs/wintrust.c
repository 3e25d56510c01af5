/*
 * Stand-in for wintrust.dll's WinVerifyTrust, Windows' Authenticode check, which Linux lacks.
 * Not Windows' trust provider: it serves the one call MelroRex makes, a file checked with
 * WTD_HASH_ONLY_FLAG. It reads the PE file's certificate table and checks, with OpenSSL's
 * libcrypto, that the digest signed there is the file's own Authenticode digest and that the
 * signer's signature over it holds; the chain's trust is left to the caller, as that flag does.
 * Mono finds it as libwintrust.so on LD_LIBRARY_PATH.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/pkcs7.h>
#include <openssl/x509.h>

#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003
#define TRUST_E_NOSIGNATURE 0x800B0100
#define TRUST_E_BAD_DIGEST 0x80096010
#define NTE_BAD_SIGNATURE 0x80090006

/* The layouts of MelroRex.WinTrustFileInfo and the first fields of MelroRex.WinTrustData (MelroRex.cs). */
struct WinTrustFileInfo {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
};

struct WinTrustData {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    struct WinTrustFileInfo *pFile;
};

static uint32_t le32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

/* The UTF-16 path that Mono hands over, as the UTF-8 that the file system takes. */
static char *utf8(const uint16_t *path)
{
    size_t n = 0;
    while (path[n])
        n++;
    size_t in_left = 2 * n, out_left = 4 * n + 1;
    char *in = (char *)path, *text = calloc(out_left, 1), *out = text;
    iconv_t utf16 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf16, &in, &in_left, &out, &out_left);
    iconv_close(utf16);
    return text;
}

static unsigned char *read_file(const uint16_t *path, size_t *length)
{
    char *name = utf8(path);
    FILE *file = fopen(name, "rb");
    free(name);
    if (!file)
        return NULL;
    unsigned char *data = NULL;
    if (fseek(file, 0, SEEK_END) == 0 && (*length = ftell(file)) > 0 && fseek(file, 0, SEEK_SET) == 0) {
        data = malloc(*length);
        if (fread(data, 1, *length, file) != *length) {
            free(data);
            data = NULL;
        }
    }
    fclose(file);
    return data;
}

/* The PE file's digest and its signature in the PKCS#7 SignedData of its certificate table. */
static uint32_t verify(const unsigned char *file, size_t length)
{
    if (length < 0x40 || memcmp(file, "MZ", 2) != 0)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    uint64_t pe = le32(file + 0x3C), optional = pe + 24;
    if (optional + 2 > length || memcmp(file + pe, "PE\0\0", 4) != 0)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    /* the checksum and the certificate table's entry, the 5th data directory, are left out of the digest */
    uint64_t checksum = optional + 64;
    uint64_t entry = optional + (file[optional] == 0x0B && file[optional + 1] == 0x02 ? 112 : 96) + 4 * 8;
    if (entry + 8 > length)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    uint64_t table = le32(file + entry), size = le32(file + entry + 4);
    if (table == 0 || size < 8 || table < entry + 8 || table + size > length || le32(file + table) > size)
        return TRUST_E_NOSIGNATURE;

    /* WIN_CERTIFICATE: dwLength, wRevision, wCertificateType, then the SignedData */
    const unsigned char *p = file + table + 8;
    PKCS7 *p7 = d2i_PKCS7(NULL, &p, le32(file + table) - 8);
    if (!p7 || !PKCS7_type_is_signed(p7) || !p7->d.sign->contents->d.other
        || p7->d.sign->contents->d.other->type != V_ASN1_SEQUENCE) {
        PKCS7_free(p7);
        return TRUST_E_NOSIGNATURE;
    }
    /* SpcIndirectDataContent: SEQUENCE { data, messageDigest DigestInfo }; the signature covers its value */
    ASN1_STRING *content = p7->d.sign->contents->d.other->value.sequence;
    const unsigned char *value = content->data, *next;
    long value_length, skipped;
    int tag, class;
    X509_SIG *digest_info = NULL;
    uint32_t result = TRUST_E_NOSIGNATURE;
    if (!(ASN1_get_object(&value, &value_length, &tag, &class, content->length) & 0x80)) {
        next = value;
        if (!(ASN1_get_object(&next, &skipped, &tag, &class, value_length) & 0x80)) {
            next += skipped;
            digest_info = d2i_X509_SIG(NULL, &next, value + value_length - next);
        }
    }
    const X509_ALGOR *algorithm;
    const ASN1_OCTET_STRING *signed_digest;
    const ASN1_OBJECT *algorithm_id;
    const EVP_MD *md = NULL;
    if (digest_info) {
        X509_SIG_get0(digest_info, &algorithm, &signed_digest);
        X509_ALGOR_get0(&algorithm_id, NULL, NULL, algorithm);
        md = EVP_get_digestbyobj(algorithm_id);
    }
    if (md) {
        unsigned char digest[EVP_MAX_MD_SIZE];
        unsigned int digest_length;
        EVP_MD_CTX *context = EVP_MD_CTX_new();
        EVP_DigestInit_ex(context, md, NULL);
        EVP_DigestUpdate(context, file, checksum);
        EVP_DigestUpdate(context, file + checksum + 4, entry - checksum - 4);
        EVP_DigestUpdate(context, file + entry + 8, table - entry - 8);
        EVP_DigestFinal_ex(context, digest, &digest_length);
        EVP_MD_CTX_free(context);
        if (digest_length != (unsigned int)signed_digest->length || memcmp(digest, signed_digest->data, digest_length) != 0) {
            result = TRUST_E_BAD_DIGEST;
        } else {
            BIO *signed_content = BIO_new_mem_buf(value, value_length);
            X509_STORE *store = X509_STORE_new();
            result = PKCS7_verify(p7, NULL, store, signed_content, NULL, PKCS7_NOVERIFY) == 1 ? 0 : NTE_BAD_SIGNATURE;
            X509_STORE_free(store);
            BIO_free(signed_content);
        }
    }
    X509_SIG_free(digest_info);
    PKCS7_free(p7);
    return result;
}

uint32_t WinVerifyTrust(void *hwnd, const void *action, struct WinTrustData *data)
{
    (void)hwnd;
    (void)action;
    size_t length;
    unsigned char *file = read_file(data->pFile->pcwszFilePath, &length);
    if (!file)
        return TRUST_E_NOSIGNATURE;
    uint32_t result = verify(file, length);
    free(file);
    return result;
}
