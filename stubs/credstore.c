/* Stand-in for the Windows Credential Manager calls that CredentialStore makes (advapi32's CredReadW, CredWriteW,
 * CredDeleteW and CredFree), an OS secret store that does not exist here. Each target's secret is kept in a file
 * of its own that only its owner may read, under $XDG_DATA_HOME (else ~/.local/share)/windows-credentials.
 * Mono maps advapi32.dll to this library (dllmap in the exe's config). */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef struct {
    uint32_t Flags;
    uint32_t Type;
    uint16_t *TargetName;
    uint16_t *Comment;
    uint32_t LastWritten[2];
    uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob;
    uint32_t Persist;
    uint32_t AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias;
    uint16_t *UserName;
} CREDENTIALW;

static size_t wide_length(const uint16_t *s) {
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* The file for a target and type: the target's UTF-16 units in hex, so any name is a safe file name. */
static int credential_path(const uint16_t *target, uint32_t type, char *path, size_t size) {
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    char dir[3072];
    if (data && *data) snprintf(dir, sizeof dir, "%s/windows-credentials", data);
    else if (home && *home) snprintf(dir, sizeof dir, "%s/.local/share/windows-credentials", home);
    else return 0;
    size_t n = wide_length(target);
    if (n > 256) return 0;
    int used = snprintf(path, size, "%s/%u-", dir, type);
    for (size_t i = 0; i < n; i++) used += snprintf(path + used, size - used, "%04x", target[i]);
    /* The folders are made on the way, readable by the owner only. */
    for (char *p = path + 1; *p; p++) {
        if (*p != '/') continue;
        *p = 0;
        if (mkdir(path, 0700) != 0 && errno != EEXIST) return 0;
        *p = '/';
    }
    return 1;
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags) {
    char path[4096];
    if (!credential || !credential->TargetName || !credential_path(credential->TargetName, credential->Type, path, sizeof path)) return 0;
    char temp[4200];
    snprintf(temp, sizeof temp, "%s.tmp", path);
    int fd = open(temp, O_WRONLY | O_CREAT | O_TRUNC, 0600);
    if (fd < 0) return 0;
    ssize_t wrote = credential->CredentialBlobSize ? write(fd, credential->CredentialBlob, credential->CredentialBlobSize) : 0;
    int ok = close(fd) == 0 && wrote == (ssize_t)credential->CredentialBlobSize;
    if (!ok || rename(temp, path) != 0) {
        unlink(temp);
        return 0;
    }
    return 1;
}

int CredReadW(const uint16_t *target, uint32_t type, uint32_t flags, CREDENTIALW **credential) {
    char path[4096];
    *credential = NULL;
    if (!target || !credential_path(target, type, path, sizeof path)) return 0;
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    size_t name_bytes = (wide_length(target) + 1) * sizeof(uint16_t);
    /* One block holds the record, the secret and the target name, so CredFree frees it all. */
    CREDENTIALW *c = size < 0 ? NULL : calloc(1, sizeof(CREDENTIALW) + name_bytes + (size_t)size);
    if (!c || fread((uint8_t *)(c + 1) + name_bytes, 1, (size_t)size, f) != (size_t)size) {
        free(c);
        fclose(f);
        return 0;
    }
    fclose(f);
    c->Type = type;
    c->TargetName = (uint16_t *)(c + 1);
    memcpy(c->TargetName, target, name_bytes);
    c->CredentialBlobSize = (uint32_t)size;
    c->CredentialBlob = (uint8_t *)(c + 1) + name_bytes;
    *credential = c;
    return 1;
}

int CredDeleteW(const uint16_t *target, uint32_t type, uint32_t flags) {
    char path[4096];
    return target && credential_path(target, type, path, sizeof path) && unlink(path) == 0;
}

void CredFree(void *buffer) {
    free(buffer);
}
