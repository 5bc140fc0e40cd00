/* Stand-in for the Windows DLL functions the service P/Invokes, with their Win32 signatures.
 * Built by stubs/build as bin/native.so and linked as each of these names:
 *   crypt32.dll  - CryptProtectData, CryptUnprotectData: DPAPI, sealed with AES-256-GCM under the
 *                  stand-in machine's key ($RALDAVIO_STAND_IN/machine.key, made on first use).
 *   kernel32.dll - LocalFree, CloseHandle, OpenProcess and the job objects: CreateJobObjectW,
 *                  OpenJobObjectW, AssignProcessToJobObject, IsProcessInJob, QueryInformationJobObject.
 *   advapi32.dll - OpenProcessToken, GetTokenInformation (TokenUser, TokenSessionId),
 *                  ConvertSidToStringSidW: uid 0 is S-1-5-18, uid N is S-1-5-21-0-0-0-N; session = uid.
 *   netapi32.dll - NetShareDel, NetUserDel: remove $RALDAVIO_STAND_IN/shares/NAME and users/NAME.
 * Strings are UTF-16; a failure sets errno to the Win32 error code (what .NET reads as the last error).
 *
 * Jobs: a named job is the file $RALDAVIO_STAND_IN/jobs/NAME (NAME with every byte outside
 * [A-Za-z0-9._-] written as %XX, so Global\X is Global%5CX), one member process id a line. The file is
 * the job: it lasts until the stand-in machine is cleared, not until its last handle closes (an unnamed
 * job is a file removed when its handle closes). A process is active while /proc/PID exists and is not a
 * zombie. As on Windows, children join their parent's job: whenever a job is assigned to or queried, live
 * processes whose parent is a live member are added (a child is only caught while its parent lives). A
 * child that leads a session of its own does not: that is how the sc.exe and schtasks.exe stand-ins start
 * what the service manager and Task Scheduler run, which on Windows are never the caller's children.
 * Job times and page faults are not kept (0); TotalTerminatedProcesses (limit violations) is 0.
 * The server argument of the Net functions is ignored (the local machine). CryptProtectData always
 * seals to the machine (as with CRYPTPROTECT_LOCAL_MACHINE); the prompt and flags are ignored.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_BAD_LENGTH 24
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_ALREADY_EXISTS 183
#define ERROR_INVALID_SID 1337
#define NERR_UserNotFound 2221
#define NERR_NetNameNotFound 2310

typedef struct
{
    DWORD cbData;
    uint8_t *pbData;
} DATA_BLOB;

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

/* ---- common ---- */

static const char *stand_in(void)
{
    const char *dir = getenv("RALDAVIO_STAND_IN");
    return dir && *dir ? dir : "/tmp/raldavio-stand-in";
}

static void make_dirs(const char *path)
{
    char buffer[4096];
    snprintf(buffer, sizeof buffer, "%s", path);
    for (char *p = buffer + 1; *p; p++)
    {
        if (*p == '/')
        {
            *p = 0;
            mkdir(buffer, 0755);
            *p = '/';
        }
    }
    mkdir(buffer, 0755);
}

/* UTF-16 to a malloc'd UTF-8 string. */
static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length])
        length++;
    char *out = malloc(length * 3 + 1), *o = out;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80)
            *o++ = c;
        else if (c < 0x800)
            *o++ = 0xC0 | c >> 6, *o++ = 0x80 | (c & 63);
        else if (c < 0x10000)
            *o++ = 0xE0 | c >> 12, *o++ = 0x80 | (c >> 6 & 63), *o++ = 0x80 | (c & 63);
        else
            *o++ = 0xF0 | c >> 18, *o++ = 0x80 | (c >> 12 & 63), *o++ = 0x80 | (c >> 6 & 63), *o++ = 0x80 | (c & 63);
    }
    *o = 0;
    return out;
}

/* A handle: a job (its file), a process (its id) or a token (its owner's uid). */
enum { HANDLE_JOB = 0x4a6f6221, HANDLE_PROCESS = 0x50726f63, HANDLE_TOKEN = 0x546f6b6e };

typedef struct
{
    uint32_t type;
    pid_t pid;
    uid_t uid;
    int anonymous;
    char path[4096];
} Handle;

static Handle *handle_of(HANDLE handle, uint32_t type)
{
    Handle *h = handle;
    return h && h->type == type ? h : NULL;
}

static Handle *new_handle(uint32_t type)
{
    Handle *h = calloc(1, sizeof *h);
    h->type = type;
    return h;
}

HANDLE LocalFree(HANDLE memory)
{
    free(memory);
    return NULL;
}

BOOL CloseHandle(HANDLE handle)
{
    Handle *h = handle;
    if (!h || (h->type != HANDLE_JOB && h->type != HANDLE_PROCESS && h->type != HANDLE_TOKEN))
        return fail(ERROR_INVALID_HANDLE);
    if (h->type == HANDLE_JOB && h->anonymous)
        unlink(h->path);
    free(h);
    return 1;
}

/* ---- processes ---- */

typedef struct
{
    pid_t pid, parent, session;
    char state;
} ProcessInfo;

/* State and parent of a process from /proc/PID/stat; 0 when there is none. */
static int read_stat(pid_t pid, ProcessInfo *info)
{
    char path[64], text[1024];
    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    FILE *file = fopen(path, "r");
    if (!file)
        return 0;
    size_t length = fread(text, 1, sizeof text - 1, file);
    fclose(file);
    text[length] = 0;
    char *end = strrchr(text, ')');
    int parent, session;
    if (!end || sscanf(end + 1, " %c %d %*d %d", &info->state, &parent, &session) != 3)
        return 0;
    info->pid = pid;
    info->parent = parent;
    info->session = session;
    return 1;
}

static int alive(pid_t pid)
{
    ProcessInfo info;
    return pid > 0 && read_stat(pid, &info) && info.state != 'Z' && info.state != 'X';
}

HANDLE OpenProcess(DWORD desiredAccess, BOOL inherit, DWORD pid)
{
    (void)desiredAccess;
    (void)inherit;
    if (!alive((pid_t)pid))
    {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    Handle *h = new_handle(HANDLE_PROCESS);
    h->pid = (pid_t)pid;
    return h;
}

/* The process id of a process handle (or of the current-process pseudo handle -1); 0 when invalid. */
static pid_t process_id(HANDLE process)
{
    if (process == (HANDLE)(intptr_t)-1)
        return getpid();
    Handle *h = handle_of(process, HANDLE_PROCESS);
    return h ? h->pid : 0;
}

/* ---- jobs ---- */

typedef struct
{
    pid_t *items;
    size_t count, capacity;
} Pids;

static int pids_has(const Pids *pids, pid_t pid)
{
    for (size_t i = 0; i < pids->count; i++)
        if (pids->items[i] == pid)
            return 1;
    return 0;
}

static void pids_add(Pids *pids, pid_t pid)
{
    if (pids_has(pids, pid))
        return;
    if (pids->count == pids->capacity)
    {
        pids->capacity = pids->capacity ? pids->capacity * 2 : 16;
        pids->items = realloc(pids->items, pids->capacity * sizeof *pids->items);
    }
    pids->items[pids->count++] = pid;
}

static int read_members(const char *path, Pids *members)
{
    FILE *file = fopen(path, "r");
    int pid;
    if (!file)
        return 0;
    while (fscanf(file, "%d", &pid) == 1)
        pids_add(members, pid);
    fclose(file);
    return 1;
}

static int append_member(const char *path, pid_t pid)
{
    char line[32];
    int fd = open(path, O_WRONLY | O_APPEND);
    if (fd < 0)
        return 0;
    int length = snprintf(line, sizeof line, "%d\n", (int)pid);
    int written = write(fd, line, length) == length;
    close(fd);
    return written;
}

/* Reads a job's members after adding the live children of live members (children join the job). */
static int job_members(const char *path, Pids *members)
{
    if (!read_members(path, members))
        return 0;
    ProcessInfo *all = NULL;
    size_t count = 0, capacity = 0;
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    while (proc && (entry = readdir(proc)))
    {
        ProcessInfo info;
        char *end;
        long pid = strtol(entry->d_name, &end, 10);
        if (*end || pid <= 0 || !read_stat(pid, &info) || info.state == 'Z' || info.state == 'X')
            continue;
        if (count == capacity)
            all = realloc(all, (capacity = capacity ? capacity * 2 : 256) * sizeof *all);
        all[count++] = info;
    }
    if (proc)
        closedir(proc);
    for (int added = 1; added;)
    {
        added = 0;
        for (size_t i = 0; i < count; i++)
        {
            if (pids_has(members, all[i].pid) || !pids_has(members, all[i].parent) || all[i].session == all[i].pid)
                continue;
            for (size_t j = 0; j < count; j++)
            {
                if (all[j].pid == all[i].parent)
                {
                    pids_add(members, all[i].pid);
                    append_member(path, all[i].pid);
                    added = 1;
                    break;
                }
            }
        }
    }
    free(all);
    return 1;
}

static void job_path(const uint16_t *name, char *path, size_t size)
{
    char *text = utf8(name);
    int length = snprintf(path, size, "%s/jobs/", stand_in());
    for (unsigned char *c = (unsigned char *)text; *c && length < (int)size - 4; c++)
    {
        if ((*c >= 'A' && *c <= 'Z') || (*c >= 'a' && *c <= 'z') || (*c >= '0' && *c <= '9') || *c == '.' || *c == '_' || *c == '-')
            path[length++] = *c;
        else
            length += snprintf(path + length, size - length, "%%%02X", *c);
    }
    path[length] = 0;
    free(text);
}

HANDLE CreateJobObjectW(void *attributes, const uint16_t *name)
{
    static int anonymous_count;
    (void)attributes;
    char jobs[4096];
    snprintf(jobs, sizeof jobs, "%s/jobs", stand_in());
    make_dirs(jobs);
    Handle *h = new_handle(HANDLE_JOB);
    if (name)
        job_path(name, h->path, sizeof h->path);
    else
    {
        h->anonymous = 1;
        snprintf(h->path, sizeof h->path, "%s/jobs/anonymous-%d-%d", stand_in(), (int)getpid(), __sync_add_and_fetch(&anonymous_count, 1));
    }
    int fd = open(h->path, O_WRONLY | O_CREAT | O_EXCL, 0644);
    if (fd >= 0)
    {
        close(fd);
        errno = 0;
        return h;
    }
    if (errno == EEXIST && !h->anonymous)
    {
        errno = ERROR_ALREADY_EXISTS;
        return h;
    }
    free(h);
    errno = ERROR_ACCESS_DENIED;
    return NULL;
}

HANDLE OpenJobObjectW(DWORD desiredAccess, BOOL inherit, const uint16_t *name)
{
    (void)desiredAccess;
    (void)inherit;
    if (!name)
    {
        errno = ERROR_INVALID_PARAMETER;
        return NULL;
    }
    Handle *h = new_handle(HANDLE_JOB);
    job_path(name, h->path, sizeof h->path);
    if (access(h->path, F_OK) != 0)
    {
        free(h);
        errno = ERROR_FILE_NOT_FOUND;
        return NULL;
    }
    return h;
}

BOOL AssignProcessToJobObject(HANDLE job, HANDLE process)
{
    Handle *j = handle_of(job, HANDLE_JOB);
    pid_t pid = process_id(process);
    if (!j || !pid)
        return fail(ERROR_INVALID_HANDLE);
    if (!alive(pid))
        return fail(ERROR_ACCESS_DENIED);
    Pids members = {0};
    int known = job_members(j->path, &members);
    int ok = known && (pids_has(&members, pid) || append_member(j->path, pid));
    free(members.items);
    return ok ? 1 : fail(ERROR_ACCESS_DENIED);
}

static int in_job(const char *path, pid_t pid)
{
    Pids members = {0};
    int member = job_members(path, &members) && pids_has(&members, pid);
    free(members.items);
    return member;
}

BOOL IsProcessInJob(HANDLE process, HANDLE job, BOOL *result)
{
    pid_t pid = process_id(process);
    Handle *j = handle_of(job, HANDLE_JOB);
    if (!pid || (job && !j))
        return fail(ERROR_INVALID_HANDLE);
    if (!result)
        return fail(ERROR_INVALID_PARAMETER);
    if (j)
    {
        if (access(j->path, F_OK) != 0)
            return fail(ERROR_INVALID_HANDLE);
        *result = in_job(j->path, pid);
        return 1;
    }
    /* No job given: whether the process is in any job. */
    char jobs[4096], path[8192];
    snprintf(jobs, sizeof jobs, "%s/jobs", stand_in());
    *result = 0;
    DIR *dir = opendir(jobs);
    struct dirent *entry;
    while (dir && !*result && (entry = readdir(dir)))
    {
        if (entry->d_name[0] == '.')
            continue;
        snprintf(path, sizeof path, "%s/%s", jobs, entry->d_name);
        *result = in_job(path, pid);
    }
    if (dir)
        closedir(dir);
    return 1;
}

typedef struct
{
    int64_t TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
    DWORD TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
} JOBOBJECT_BASIC_ACCOUNTING_INFORMATION;

BOOL QueryInformationJobObject(HANDLE job, int infoClass, void *info, DWORD length, DWORD *returnLength)
{
    Handle *j = handle_of(job, HANDLE_JOB);
    if (!j)
        return fail(ERROR_INVALID_HANDLE);
    if (infoClass != 1 || !info)
        return fail(ERROR_INVALID_PARAMETER);
    if (length < sizeof(JOBOBJECT_BASIC_ACCOUNTING_INFORMATION))
        return fail(ERROR_BAD_LENGTH);
    Pids members = {0};
    if (!job_members(j->path, &members))
        return fail(ERROR_INVALID_HANDLE);
    JOBOBJECT_BASIC_ACCOUNTING_INFORMATION accounting = {0};
    accounting.TotalProcesses = members.count;
    for (size_t i = 0; i < members.count; i++)
        accounting.ActiveProcesses += alive(members.items[i]);
    free(members.items);
    memcpy(info, &accounting, sizeof accounting);
    if (returnLength)
        *returnLength = sizeof accounting;
    return 1;
}

/* ---- tokens ---- */

BOOL OpenProcessToken(HANDLE process, DWORD desiredAccess, HANDLE *token)
{
    (void)desiredAccess;
    pid_t pid = process_id(process);
    if (!pid || !token)
        return fail(pid ? ERROR_INVALID_PARAMETER : ERROR_INVALID_HANDLE);
    char path[64], line[256];
    snprintf(path, sizeof path, "/proc/%d/status", (int)pid);
    FILE *file = fopen(path, "r");
    unsigned uid;
    int found = 0;
    while (file && !found && fgets(line, sizeof line, file))
        found = sscanf(line, "Uid: %u", &uid) == 1;
    if (file)
        fclose(file);
    if (!found)
        return fail(ERROR_ACCESS_DENIED);
    Handle *h = new_handle(HANDLE_TOKEN);
    h->uid = uid;
    *token = h;
    return 1;
}

/* The binary SID of a uid: S-1-5-18 for root, S-1-5-21-0-0-0-UID otherwise. Returns its size. */
static size_t sid_of(uid_t uid, uint8_t *sid)
{
    uint32_t sub[5] = {21, 0, 0, 0, uid};
    int count = 5;
    if (uid == 0)
        sub[0] = 18, count = 1;
    sid[0] = 1;
    sid[1] = count;
    memcpy(sid + 2, "\0\0\0\0\0\5", 6);
    memcpy(sid + 8, sub, 4 * count);
    return 8 + 4 * count;
}

typedef struct
{
    void *Sid;
    DWORD Attributes;
} SID_AND_ATTRIBUTES;

BOOL GetTokenInformation(HANDLE token, int infoClass, void *info, DWORD length, DWORD *returnLength)
{
    Handle *t = handle_of(token, HANDLE_TOKEN);
    if (!t)
        return fail(ERROR_INVALID_HANDLE);
    uint8_t sid[8 + 4 * 5];
    DWORD needed;
    if (infoClass == 1)
        needed = sizeof(SID_AND_ATTRIBUTES) + sid_of(t->uid, sid);
    else if (infoClass == 12)
        needed = sizeof(DWORD);
    else
        return fail(ERROR_INVALID_PARAMETER);
    if (returnLength)
        *returnLength = needed;
    if (length < needed || !info)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    if (infoClass == 1)
    {
        SID_AND_ATTRIBUTES user = {(uint8_t *)info + sizeof user, 0};
        memcpy(info, &user, sizeof user);
        memcpy(user.Sid, sid, needed - sizeof user);
    }
    else
    {
        DWORD session = t->uid;
        memcpy(info, &session, sizeof session);
    }
    return 1;
}

BOOL ConvertSidToStringSidW(void *sidPointer, uint16_t **text)
{
    const uint8_t *sid = sidPointer;
    if (!sid || !text)
        return fail(ERROR_INVALID_PARAMETER);
    if (sid[0] != 1 || sid[1] > 15)
        return fail(ERROR_INVALID_SID);
    char buffer[256];
    uint64_t authority = 0;
    for (int i = 2; i < 8; i++)
        authority = authority << 8 | sid[i];
    int length = authority < (1ULL << 32) ? snprintf(buffer, sizeof buffer, "S-1-%llu", (unsigned long long)authority)
                                          : snprintf(buffer, sizeof buffer, "S-1-0x%012llX", (unsigned long long)authority);
    for (int i = 0; i < sid[1]; i++)
    {
        uint32_t sub;
        memcpy(&sub, sid + 8 + 4 * i, 4);
        length += snprintf(buffer + length, sizeof buffer - length, "-%u", sub);
    }
    uint16_t *out = malloc((length + 1) * sizeof *out);
    for (int i = 0; i <= length; i++)
        out[i] = (unsigned char)buffer[i];
    *text = out;
    return 1;
}

/* ---- DPAPI ---- */

static const uint8_t Magic[4] = {'R', 'S', 'D', '1'};
enum { NonceSize = 12, TagSize = 16, KeySize = 32 };

/* The machine key, made on first use: a new key is written aside and linked into place, so two
 * first users agree on one key. */
static int machine_key(uint8_t *key)
{
    char path[4096], temporary[4200];
    make_dirs(stand_in());
    snprintf(path, sizeof path, "%s/machine.key", stand_in());
    int fd = open(path, O_RDONLY);
    if (fd < 0 && errno == ENOENT)
    {
        uint8_t fresh[KeySize];
        snprintf(temporary, sizeof temporary, "%s.%d.new", path, (int)getpid());
        int out = open(temporary, O_WRONLY | O_CREAT | O_TRUNC, 0600);
        int written = out >= 0 && RAND_bytes(fresh, KeySize) == 1 && write(out, fresh, KeySize) == KeySize && fsync(out) == 0;
        if (out >= 0)
            close(out);
        if (written)
            link(temporary, path);
        unlink(temporary);
        OPENSSL_cleanse(fresh, KeySize);
        fd = open(path, O_RDONLY);
    }
    if (fd < 0)
        return 0;
    int ok = read(fd, key, KeySize) == KeySize;
    close(fd);
    return ok;
}

/* AES-256-GCM over data; the authenticated extra data is the blob's header and the entropy. */
static int seal(int encrypt, const uint8_t *key, const uint8_t *nonce, const uint8_t *header, size_t headerSize,
                const DATA_BLOB *entropy, const uint8_t *in, size_t size, uint8_t *out, uint8_t *tag)
{
    EVP_CIPHER_CTX *context = EVP_CIPHER_CTX_new();
    int length, ok = context && EVP_CipherInit_ex(context, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1 &&
                     EVP_CipherUpdate(context, NULL, &length, header, headerSize) == 1;
    if (ok && entropy && entropy->cbData)
        ok = EVP_CipherUpdate(context, NULL, &length, entropy->pbData, entropy->cbData) == 1;
    if (ok && size)
        ok = EVP_CipherUpdate(context, out, &length, in, size) == 1;
    if (ok && !encrypt)
        ok = EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_SET_TAG, TagSize, tag) == 1;
    if (ok)
        ok = EVP_CipherFinal_ex(context, out + size, &length) == 1;
    if (ok && encrypt)
        ok = EVP_CIPHER_CTX_ctrl(context, EVP_CTRL_GCM_GET_TAG, TagSize, tag) == 1;
    EVP_CIPHER_CTX_free(context);
    return ok;
}

/* Sealed blob: "RSD1", description size (bytes, little-endian), description (UTF-16LE), nonce,
 * ciphertext, tag. */
BOOL CryptProtectData(DATA_BLOB *in, const uint16_t *description, DATA_BLOB *entropy,
                                                             void *reserved, void *prompt, DWORD flags, DATA_BLOB *out)
{
    (void)reserved;
    (void)prompt;
    (void)flags;
    if (!in || !out || (in->cbData && !in->pbData) || (entropy && entropy->cbData && !entropy->pbData))
        return fail(ERROR_INVALID_PARAMETER);
    uint32_t descriptionSize = 0;
    while (description && description[descriptionSize / 2])
        descriptionSize += 2;
    size_t headerSize = 8 + descriptionSize;
    size_t total = headerSize + NonceSize + in->cbData + TagSize;
    uint8_t key[KeySize], *blob = malloc(total);
    memcpy(blob, Magic, 4);
    for (int i = 0; i < 4; i++)
        blob[4 + i] = descriptionSize >> (8 * i);
    if (descriptionSize)
        memcpy(blob + 8, description, descriptionSize);
    uint8_t *nonce = blob + headerSize, *cipher = nonce + NonceSize;
    int ok = machine_key(key) && RAND_bytes(nonce, NonceSize) == 1 &&
             seal(1, key, nonce, blob, headerSize, entropy, in->pbData, in->cbData, cipher, cipher + in->cbData);
    OPENSSL_cleanse(key, KeySize);
    if (!ok)
    {
        free(blob);
        return fail(ERROR_ACCESS_DENIED);
    }
    out->cbData = total;
    out->pbData = blob;
    return 1;
}

BOOL CryptUnprotectData(DATA_BLOB *in, uint16_t **description, DATA_BLOB *entropy,
                                                               void *reserved, void *prompt, DWORD flags, DATA_BLOB *out)
{
    (void)reserved;
    (void)prompt;
    (void)flags;
    if (!in || !out || (in->cbData && !in->pbData) || (entropy && entropy->cbData && !entropy->pbData))
        return fail(ERROR_INVALID_PARAMETER);
    const uint8_t *blob = in->pbData;
    if (in->cbData < 8 + NonceSize + TagSize || memcmp(blob, Magic, 4) != 0)
        return fail(ERROR_INVALID_DATA);
    uint32_t descriptionSize = blob[4] | blob[5] << 8 | blob[6] << 16 | (uint32_t)blob[7] << 24;
    if (descriptionSize % 2 || descriptionSize > in->cbData - 8 - NonceSize - TagSize)
        return fail(ERROR_INVALID_DATA);
    size_t headerSize = 8 + descriptionSize;
    size_t size = in->cbData - headerSize - NonceSize - TagSize;
    const uint8_t *nonce = blob + headerSize, *cipher = nonce + NonceSize;
    uint8_t key[KeySize], tag[TagSize], *plain = malloc(size ? size : 1);
    memcpy(tag, cipher + size, TagSize);
    int haveKey = machine_key(key);
    int ok = haveKey && seal(0, key, nonce, blob, headerSize, entropy, cipher, size, plain, tag);
    OPENSSL_cleanse(key, KeySize);
    if (!ok)
    {
        OPENSSL_cleanse(plain, size);
        free(plain);
        return fail(haveKey ? ERROR_INVALID_DATA : ERROR_ACCESS_DENIED);
    }
    if (description)
    {
        *description = malloc(descriptionSize + 2);
        memcpy(*description, blob + 8, descriptionSize);
        (*description)[descriptionSize / 2] = 0;
    }
    out->cbData = size;
    out->pbData = plain;
    return 1;
}

/* ---- netapi32 ---- */

static int remove_entry(const char *path, const struct stat *status, int flag, struct FTW *walk)
{
    (void)status;
    (void)flag;
    (void)walk;
    return remove(path);
}

/* Removes $RALDAVIO_STAND_IN/FOLDER/NAME: 0, missing when absent, ERROR_ACCESS_DENIED otherwise. */
static DWORD remove_named(const char *folder, const uint16_t *name, DWORD missing)
{
    if (!name || !name[0])
        return ERROR_INVALID_PARAMETER;
    char *text = utf8(name), path[4096];
    int valid = !strchr(text, '/') && strcmp(text, ".") && strcmp(text, "..");
    snprintf(path, sizeof path, "%s/%s/%s", stand_in(), folder, text);
    free(text);
    struct stat status;
    if (!valid)
        return ERROR_INVALID_PARAMETER;
    if (lstat(path, &status) != 0)
        return missing;
    return nftw(path, remove_entry, 16, FTW_DEPTH | FTW_PHYS) == 0 ? 0 : ERROR_ACCESS_DENIED;
}

DWORD NetShareDel(const uint16_t *server, const uint16_t *name, DWORD reserved)
{
    (void)server;
    (void)reserved;
    return remove_named("shares", name, NERR_NetNameNotFound);
}

DWORD NetUserDel(const uint16_t *server, const uint16_t *user)
{
    (void)server;
    return remove_named("users", user, NERR_UserNotFound);
}
