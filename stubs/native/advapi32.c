/* Stand-in for the Windows Credential Manager part of advapi32.dll (an OS part, not on Linux).
 * Mono loads libadvapi32.so from beside the exe for [DllImport("advapi32.dll")].
 * Each credential is a file in $SYMEREN_CREDENTIAL_DIR (default ~/.symeren-credentials), named by the
 * hex of the UTF-16 target name and holding the blob as given. The CREDENTIAL layout and the UTF-16
 * strings follow CredentialManager's declaration (CharSet.Unicode). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar16;
typedef struct {
    uint32_t Flags, Type;
    wchar16 *TargetName, *Comment;
    uint32_t LastWrittenLow, LastWrittenHigh;
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    wchar16 *TargetAlias, *UserName;
} CREDENTIAL;

static size_t wlen(const wchar16 *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static void path_of(const wchar16 *target, char *out, size_t size)
{
    const char *dir = getenv("SYMEREN_CREDENTIAL_DIR");
    char def[1024];
    if (!dir || !*dir) { snprintf(def, sizeof def, "%s/.symeren-credentials", getenv("HOME") ? getenv("HOME") : "/tmp"); dir = def; }
    mkdir(dir, 0700);
    size_t n = (size_t)snprintf(out, size, "%s/", dir);
    for (size_t i = 0; i < wlen(target) && n + 5 < size; i++) n += (size_t)snprintf(out + n, size - n, "%04x", target[i]);
}

int CredWriteW(const CREDENTIAL *cred, uint32_t flags)
{
    char path[4096];
    (void)flags;
    if (!cred || !cred->TargetName) return 0;
    path_of(cred->TargetName, path, sizeof path);
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    size_t ok = cred->CredentialBlobSize == 0 || fwrite(cred->CredentialBlob, 1, cred->CredentialBlobSize, f) == cred->CredentialBlobSize;
    return fclose(f) == 0 && ok;
}

int CredReadW(const wchar16 *target, uint32_t type, int flags, CREDENTIAL **out)
{
    char path[4096];
    (void)flags;
    *out = NULL;
    path_of(target, path, sizeof path);
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    size_t tlen = (wlen(target) + 1) * sizeof(wchar16);
    CREDENTIAL *c = calloc(1, sizeof *c + tlen + (size_t)size);
    if (!c) { fclose(f); return 0; }
    c->Type = type;
    c->TargetName = (wchar16 *)(c + 1);
    memcpy(c->TargetName, target, tlen);
    c->CredentialBlob = (uint8_t *)(c + 1) + tlen;
    c->CredentialBlobSize = (uint32_t)fread(c->CredentialBlob, 1, (size_t)size, f);
    fclose(f);
    *out = c;
    return 1;
}

void CredFree(void *buffer) { free(buffer); }
int CredWrite(const CREDENTIAL *cred, uint32_t flags) { return CredWriteW(cred, flags); }
int CredRead(const wchar16 *target, uint32_t type, int flags, CREDENTIAL **out) { return CredReadW(target, type, flags, out); }
