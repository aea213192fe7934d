/*
 * Stand-in for Windows RAS (rasapi32.dll) where it does not exist; the tests build it with gcc as
 * rasapi32.dll next to themselves. Only the eight functions VpnService declares, reading the structs
 * as VpnService marshals them (CharSet.Unicode: UTF-16 strings).
 * An entry is refused with an encryption type other than ET_None..ET_Optional (0-3); one that asks for
 * a pre-shared key (RASEO2_UsePreSharedKey) dials only once RasSetCredentials has stored the key.
 * Phone-book entries are kept in memory. Dialling an entry opens a TCP connection to its address
 * (host:port, 1723 where no port is given): the link is up while that connection is open.
 */
#include <errno.h>
#include <netdb.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

typedef uint16_t WCHAR;

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_INVALID_PARAMETER 87
#define ERROR_CANNOT_FIND_PHONEBOOK_ENTRY 623
#define ERROR_CONNECTION_FAILED 800
#define ERROR_L2TP_SECURITY 789
#define ET_Optional 3
#define RASEO2_UsePreSharedKey 0x10
#define RASCM_PreSharedKey 0x10
#define RASCS_Connected 0x2000
#define RASCS_Disconnected 0x2001
#define WM_RASDIALEVENT 0xCCCD
#define MAX_ENTRIES 16
#define MAX_CONNECTIONS 256

/* RASENTRY up to the fields this stand-in reads. */
typedef struct {
    int32_t dwSize, dwfOptions, dwCountryID, dwCountryCode;
    WCHAR szAreaCode[11];
    WCHAR szLocalPhoneNumber[129];
    int32_t dwAlternateOffset;
    uint8_t ipaddrs[5][4];
    int32_t dwFrameSize, dwfNetProtocols, dwFramingProtocol;
    WCHAR szScript[260], szAutodialDll[260], szAutodialFunc[260], szDeviceType[17], szDeviceName[129];
    WCHAR szX25PadType[33], szX25Address[201], szX25Facilities[201], szX25UserData[201];
    int32_t dwChannels, dwReserved1, dwReserved2, dwSubEntries, dwDialMode, dwDialExtraPercent;
    int32_t dwDialExtraSampleSeconds, dwHangUpExtraPercent, dwHangUpExtraSampleSeconds;
    int32_t dwIdleDisconnectSeconds, dwType, dwEncryptionType, dwCustomAuthKey;
    uint32_t guidId[4];
    WCHAR szCustomDialDll[260];
    int32_t dwVpnStrategy, dwfOptions2;
} RASENTRY_HEAD;

typedef struct {
    int32_t dwSize, dwMask;
    WCHAR szUserName[257], szPassword[257], szDomain[16];
} RASCREDENTIALS;

typedef struct {
    int32_t dwSize;
    WCHAR szEntryName[257], szPhoneNumber[129], szCallbackNumber[129];
    WCHAR szUserName[257], szPassword[257], szDomain[16];
    int32_t dwSubEntry;
    intptr_t dwCallbackId;
} RASDIALPARAMS;

/* RASCONNSTATUS up to the fields this stand-in writes. */
typedef struct {
    int32_t dwSize, rasconnstate, dwError;
} RASCONNSTATUS_HEAD;

typedef int32_t (*RasDialFunc2)(intptr_t callbackId, int32_t subEntry, intptr_t hrasconn,
                                uint32_t message, int32_t state, int32_t error, int32_t extendedError);

struct entry {
    int used, use_psk;
    WCHAR book[260], name[257], address[129], user[257], password[257], psk[257];
};

struct connection {
    int used, state, error, hung_up, fd;
    char address[129];
    RasDialFunc2 notify;
    intptr_t callback_id;
    int32_t sub_entry;
};

static struct entry entries[MAX_ENTRIES];
static struct connection connections[MAX_CONNECTIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static const WCHAR no_book[1];

static void wcopy(WCHAR *dst, const WCHAR *src, size_t size)
{
    size_t i = 0;
    for (; src && i + 1 < size && src[i]; i++)
        dst[i] = src[i];
    dst[i] = 0;
}

/* Compares a kept string with a given one, as wcopy would have kept it. */
static int wsame(const WCHAR *kept, const WCHAR *given, size_t size)
{
    size_t i = 0;
    for (; i + 1 < size && given[i]; i++)
        if (kept[i] != given[i]) return 0;
    return kept[i] == 0;
}

/* Called with the lock held. */
static struct entry *find_entry(const WCHAR *book, const WCHAR *name)
{
    if (!book) book = no_book;
    for (int i = 0; i < MAX_ENTRIES; i++)
        if (entries[i].used && wsame(entries[i].book, book, 260) && wsame(entries[i].name, name, 257))
            return &entries[i];
    return NULL;
}

static struct connection *find_connection(intptr_t handle)
{
    if (handle < 1 || handle > MAX_CONNECTIONS || !connections[handle - 1].used) return NULL;
    return &connections[handle - 1];
}

int32_t RasSetEntryProperties(const WCHAR *book, const WCHAR *name, const RASENTRY_HEAD *entry,
                              int32_t entrySize, void *deviceInfo, int32_t deviceInfoSize)
{
    (void)entrySize; (void)deviceInfo; (void)deviceInfoSize;
    if (!name || !entry || entry->dwEncryptionType < 0 || entry->dwEncryptionType > ET_Optional)
        return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    struct entry *e = find_entry(book, name);
    for (int i = 0; !e && i < MAX_ENTRIES; i++)
        if (!entries[i].used) e = &entries[i];
    if (!e) { pthread_mutex_unlock(&lock); return ERROR_NOT_ENOUGH_MEMORY; }
    if (!e->used) {
        memset(e, 0, sizeof *e);
        e->used = 1;
        wcopy(e->book, book ? book : no_book, 260);
        wcopy(e->name, name, 257);
    }
    wcopy(e->address, entry->szLocalPhoneNumber, 129);
    e->use_psk = (entry->dwfOptions2 & RASEO2_UsePreSharedKey) != 0;
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

int32_t RasSetCredentials(const WCHAR *book, const WCHAR *name, const RASCREDENTIALS *credentials,
                          int32_t clearCredentials)
{
    if (!name || !credentials) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    struct entry *e = find_entry(book, name);
    if (e && (credentials->dwMask & RASCM_PreSharedKey))
        wcopy(e->psk, clearCredentials ? no_book : credentials->szPassword, 257);
    pthread_mutex_unlock(&lock);
    return e ? ERROR_SUCCESS : ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
}

int32_t RasSetEntryDialParams(const WCHAR *book, const RASDIALPARAMS *params, int32_t removePassword)
{
    if (!params) return ERROR_INVALID_PARAMETER;
    pthread_mutex_lock(&lock);
    struct entry *e = find_entry(book, params->szEntryName);
    if (e) {
        wcopy(e->user, params->szUserName, 257);
        wcopy(e->password, removePassword ? no_book : params->szPassword, 257);
    }
    pthread_mutex_unlock(&lock);
    return e ? ERROR_SUCCESS : ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
}

int32_t RasDeleteEntry(const WCHAR *book, const WCHAR *name)
{
    pthread_mutex_lock(&lock);
    struct entry *e = name ? find_entry(book, name) : NULL;
    if (e) e->used = 0;
    pthread_mutex_unlock(&lock);
    return e ? ERROR_SUCCESS : ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
}

static int open_tcp(const char *address)
{
    char host[129];
    strcpy(host, address);
    const char *port = "1723";
    char *colon = strrchr(host, ':');
    if (colon) { *colon = 0; port = colon + 1; }

    struct addrinfo hints = {0}, *list, *ai;
    hints.ai_family = AF_UNSPEC;
    hints.ai_socktype = SOCK_STREAM;
    if (getaddrinfo(host, port, &hints, &list) != 0) return -1;
    int fd = -1;
    for (ai = list; ai && fd < 0; ai = ai->ai_next) {
        fd = socket(ai->ai_family, ai->ai_socktype, ai->ai_protocol);
        if (fd >= 0 && connect(fd, ai->ai_addr, ai->ai_addrlen) != 0) { close(fd); fd = -1; }
    }
    freeaddrinfo(list);
    return fd;
}

/* Tells the notifier of a state unless the connection was hung up; returns 0 once it was. */
static int report(intptr_t handle, int state, int error)
{
    struct connection *c = &connections[handle - 1];
    pthread_mutex_lock(&lock);
    int live = !c->hung_up;
    pthread_mutex_unlock(&lock);
    if (live) c->notify(c->callback_id, c->sub_entry, handle, WM_RASDIALEVENT, state, error, 0);
    return live;
}

static void *dial(void *arg)
{
    intptr_t handle = (intptr_t)arg;
    struct connection *c = &connections[handle - 1];
    for (int state = 0; state <= 2; state++) {
        pthread_mutex_lock(&lock);
        c->state = state;
        pthread_mutex_unlock(&lock);
        if (!report(handle, state, ERROR_SUCCESS)) return NULL;
    }

    int fd = c->error ? -1 : open_tcp(c->address);
    pthread_mutex_lock(&lock);
    if (c->hung_up) {
        if (fd >= 0) close(fd);
        pthread_mutex_unlock(&lock);
        return NULL;
    }
    int error = fd >= 0 ? ERROR_SUCCESS : c->error ? c->error : ERROR_CONNECTION_FAILED;
    c->fd = fd;
    c->state = fd >= 0 ? RASCS_Connected : RASCS_Disconnected;
    c->error = error;
    pthread_mutex_unlock(&lock);

    report(handle, fd >= 0 ? RASCS_Connected : 2, error);
    return NULL;
}

int32_t RasDial(void *extensions, const WCHAR *book, const RASDIALPARAMS *params,
                int32_t notifierType, RasDialFunc2 notifier, intptr_t *handle)
{
    (void)extensions; (void)notifierType;
    if (!params || !notifier || !handle) return ERROR_INVALID_PARAMETER;
    *handle = 0;
    pthread_mutex_lock(&lock);
    struct entry *e = find_entry(book, params->szEntryName);
    if (!e) { pthread_mutex_unlock(&lock); return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY; }
    intptr_t h = 0;
    for (int i = 0; !h && i < MAX_CONNECTIONS; i++)
        if (!connections[i].used) h = i + 1;
    if (!h) { pthread_mutex_unlock(&lock); return ERROR_NOT_ENOUGH_MEMORY; }

    struct connection *c = &connections[h - 1];
    memset(c, 0, sizeof *c);
    c->used = 1;
    c->fd = -1;
    c->error = e->use_psk && !e->psk[0] ? ERROR_L2TP_SECURITY : ERROR_SUCCESS;
    for (int i = 0; i < 128 && e->address[i]; i++)
        c->address[i] = e->address[i] < 128 ? (char)e->address[i] : '?';
    c->notify = notifier;
    c->callback_id = params->dwCallbackId;
    c->sub_entry = params->dwSubEntry;
    pthread_mutex_unlock(&lock);

    pthread_t thread;
    if (pthread_create(&thread, NULL, dial, (void *)h) != 0) {
        c->used = 0;
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    pthread_detach(thread);
    *handle = h;
    return ERROR_SUCCESS;
}

int32_t RasGetConnectStatus(intptr_t handle, RASCONNSTATUS_HEAD *status)
{
    pthread_mutex_lock(&lock);
    struct connection *c = find_connection(handle);
    if (!c || !status) { pthread_mutex_unlock(&lock); return ERROR_INVALID_HANDLE; }
    if (c->state == RASCS_Connected) {
        char byte;
        ssize_t n = recv(c->fd, &byte, 1, MSG_PEEK | MSG_DONTWAIT);
        if (n == 0 || (n < 0 && errno != EAGAIN && errno != EWOULDBLOCK && errno != EINTR)) {
            close(c->fd);
            c->fd = -1;
            c->state = RASCS_Disconnected;
        }
    }
    status->rasconnstate = c->state;
    status->dwError = c->error;
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

int32_t RasHangUp(intptr_t handle)
{
    pthread_mutex_lock(&lock);
    struct connection *c = find_connection(handle);
    if (c) {
        c->hung_up = 1;
        if (c->fd >= 0) close(c->fd);
        c->fd = -1;
        c->state = RASCS_Disconnected;
    }
    pthread_mutex_unlock(&lock);
    return c ? ERROR_SUCCESS : ERROR_INVALID_HANDLE;
}

/* Knows no texts: VpnService's own table answers. */
int32_t RasGetErrorString(uint32_t error, WCHAR *buffer, int32_t size)
{
    (void)error; (void)buffer; (void)size;
    return ERROR_INVALID_PARAMETER;
}
