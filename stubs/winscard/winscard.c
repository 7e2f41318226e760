/*
 * Stand-in for winscard.dll (the PC/SC service and its card reader) for ReaderLibrary's
 * ModWinsCard; not the real PC/SC library. Built as libwinscard.so, which Mono finds through
 * LD_LIBRARY_PATH. Windows' signatures: DWORD and LONG are 32 bits, handles pointer-sized.
 *
 * The readers and the card are played from files in the folder named by WINSCARD_STUB_DIR:
 *   readers  the connected readers' names, a line each
 *   card     while it exists and holds an ID in hex, a card lies on the reader
 *   contexts while it holds a number, the most contexts that may be open at once
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t LONG;
typedef uint32_t DWORD;
typedef intptr_t SCARDHANDLE;

#define SCARD_S_SUCCESS              0x00000000
#define SCARD_E_NO_MEMORY            0x80100006
#define SCARD_E_UNKNOWN_READER       0x80100009
#define SCARD_E_INSUFFICIENT_BUFFER  0x80100008
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_W_REMOVED_CARD         0x80100069

#define SCARD_STATE_CHANGED 0x0002
#define SCARD_STATE_EMPTY   0x0010
#define SCARD_STATE_PRESENT 0x0020

#define SCARD_PROTOCOL_T0 0x0001
#define SCARD_PROTOCOL_T1 0x0002

typedef struct {
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATEA;

typedef struct {
    DWORD dwProtocol;
    DWORD cbPciLength;
} SCARD_IO_REQUEST;

static SCARDHANDLE lastHandle;
static long openContexts;

/* Reads a file of the stub folder into buf (NUL-ended); returns its length, or -1 when missing. */
static long readFile(const char *name, char *buf, size_t size)
{
    const char *dir = getenv("WINSCARD_STUB_DIR");
    char path[4096];
    FILE *f;
    size_t n;

    snprintf(path, sizeof path, "%s/%s", dir ? dir : ".", name);
    f = fopen(path, "rb");
    if (f == NULL)
        return -1;
    n = fread(buf, 1, size - 1, f);
    fclose(f);
    buf[n] = '\0';
    return (long)n;
}

/* The reader list as a double-NUL-ended multi-string; returns its length, 0 when none. */
static DWORD readerList(char *list, size_t size)
{
    char text[4096];
    char *line, *save;
    DWORD len = 0;

    if (readFile("readers", text, sizeof text) < 0)
        return 0;
    for (line = strtok_r(text, "\r\n", &save); line != NULL; line = strtok_r(NULL, "\r\n", &save)) {
        size_t n = strlen(line) + 1;
        if (len + n + 1 > size)
            break;
        memcpy(list + len, line, n);
        len += n;
    }
    if (len == 0)
        return 0;
    list[len++] = '\0';
    return len;
}

static int readerListed(const char *name)
{
    char list[4096];
    const char *p;

    if (name == NULL || readerList(list, sizeof list) == 0)
        return 0;
    for (p = list; *p != '\0'; p += strlen(p) + 1)
        if (strcmp(p, name) == 0)
            return 1;
    return 0;
}

/* The card's ID bytes; returns their count, or -1 while no card lies on the reader. */
static long cardID(unsigned char *id, size_t size)
{
    char text[1024];
    const char *p;
    size_t n = 0;

    if (readFile("card", text, sizeof text) < 0)
        return -1;
    for (p = text; *p != '\0' && n < size; p++) {
        unsigned int byte;
        if (isspace((unsigned char)*p))
            continue;
        if (!isxdigit((unsigned char)p[0]) || !isxdigit((unsigned char)p[1]))
            break;
        sscanf(p, "%2x", &byte);
        id[n++] = (unsigned char)byte;
        p++;
    }
    return n > 0 ? (long)n : -1;
}

LONG SCardEstablishContext(DWORD dwScope, const void *pvReserved1, const void *pvReserved2, SCARDHANDLE *phContext)
{
    char limit[32];

    if (readFile("contexts", limit, sizeof limit) > 0 && openContexts >= atol(limit))
        return SCARD_E_NO_MEMORY;
    openContexts++;
    *phContext = ++lastHandle;
    return SCARD_S_SUCCESS;
}

LONG SCardReleaseContext(SCARDHANDLE hContext)
{
    if (openContexts > 0)
        openContexts--;
    return SCARD_S_SUCCESS;
}

LONG SCardListReadersA(SCARDHANDLE hContext, const char *mszGroups, char *mszReaders, DWORD *pcchReaders)
{
    char list[4096];
    DWORD len = readerList(list, sizeof list);

    if (len == 0)
        return SCARD_E_NO_READERS_AVAILABLE;
    if (mszReaders != NULL) {
        if (*pcchReaders < len)
            return SCARD_E_INSUFFICIENT_BUFFER;
        memcpy(mszReaders, list, len);
    }
    *pcchReaders = len;
    return SCARD_S_SUCCESS;
}

LONG SCardGetStatusChangeA(SCARDHANDLE hContext, DWORD dwTimeout, SCARD_READERSTATEA *rgReaderStates, DWORD cReaders)
{
    unsigned char id[256];
    DWORD i;

    for (i = 0; i < cReaders; i++) {
        SCARD_READERSTATEA *state = &rgReaderStates[i];
        if (!readerListed(state->szReader))
            return SCARD_E_UNKNOWN_READER;
        state->dwEventState = cardID(id, sizeof id) < 0 ? SCARD_STATE_EMPTY : SCARD_STATE_PRESENT;
        if (state->dwEventState != state->dwCurrentState)
            state->dwEventState |= SCARD_STATE_CHANGED;
        state->cbAtr = 0;
    }
    return SCARD_S_SUCCESS;
}

LONG SCardConnectA(SCARDHANDLE hContext, const char *szReader, DWORD dwShareMode, DWORD dwPreferredProtocols, SCARDHANDLE *phCard, DWORD *pdwActiveProtocol)
{
    unsigned char id[256];

    if (!readerListed(szReader))
        return SCARD_E_UNKNOWN_READER;
    if (cardID(id, sizeof id) < 0)
        return SCARD_W_REMOVED_CARD;
    *phCard = ++lastHandle;
    *pdwActiveProtocol = (dwPreferredProtocols & SCARD_PROTOCOL_T1) ? SCARD_PROTOCOL_T1 : SCARD_PROTOCOL_T0;
    return SCARD_S_SUCCESS;
}

/* Answers the get-data command FF CA 00 00 00 with the card's ID and 90 00, anything else with 6A 81. */
LONG SCardTransmit(SCARDHANDLE hCard, const SCARD_IO_REQUEST *pioSendPci, const unsigned char *pbSendBuffer, DWORD cbSendLength,
                   SCARD_IO_REQUEST *pioRecvPci, unsigned char *pbRecvBuffer, DWORD *pcbRecvLength)
{
    static const unsigned char getData[] = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
    unsigned char reply[258];
    long n = cardID(reply, sizeof reply - 2);

    if (n < 0)
        return SCARD_W_REMOVED_CARD;
    if (cbSendLength != sizeof getData || memcmp(pbSendBuffer, getData, sizeof getData) != 0) {
        n = 0;
        reply[0] = 0x6A;
        reply[1] = 0x81;
    } else {
        reply[n] = 0x90;
        reply[n + 1] = 0x00;
    }
    if (*pcbRecvLength < (DWORD)n + 2)
        return SCARD_E_INSUFFICIENT_BUFFER;
    memcpy(pbRecvBuffer, reply, (size_t)n + 2);
    *pcbRecvLength = (DWORD)n + 2;
    return SCARD_S_SUCCESS;
}

LONG SCardDisconnect(SCARDHANDLE hCard, DWORD dwDisposition)
{
    return SCARD_S_SUCCESS;
}
