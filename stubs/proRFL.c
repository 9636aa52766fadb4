/*
 * Stand-in for the USB card encoder's native library (Runtime\proRFL.dll) and the card lying
 * on it. It is not the device's library: it is written from the bridge's own calls, so that the
 * bridge runs on a machine with no encoder. Built by stubs/install.sh.
 *
 * The card on the encoder is the file card.txt in the working directory, holding the card data
 * string; no file, no card. A card data string is the hex form of a 37-byte record: card type
 * (0 blank, 1 guest), dlsCoID (4 bytes, big-endian), CardNo, dai, LLock, pdoors, BDate (10),
 * EDate (10) and LockNo (8), the last three as ASCII. A blank card is 74 '0's.
 *
 * Codes: 0 success;
 *   1 port: initializeUSB with a d12 other than 1 (USB) or while the port is still open (held
 *     since an initializeUSB with no CloseUSB), or a card call on a port not open;
 *   4 no card: card.txt is missing;
 *   5 write: card.txt can't be written;
 *   6 data: the card data string is not a card record;
 *   7 not guest: the card data string is not a guest card;
 *   8 hotel: the guest card belongs to another dlsCoID;
 *   9 mismatch: CardErase was handed data other than what the card holds.
 * 2 and 3 are left unused: the bridge's routes answer them with meanings of their own.
 */
#include <stdio.h>
#include <string.h>

#define CARD_FILE "card.txt"
#define RECORD_LEN 37
#define DATA_LEN (RECORD_LEN * 2)
#define TYPE_BLANK 0
#define TYPE_GUEST 1
#define BDATE_AT 9
#define EDATE_AT 19
#define LOCKNO_AT 29

enum { OK = 0, ERR_PORT = 1, ERR_NOCARD = 4, ERR_WRITE = 5, ERR_DATA = 6, ERR_NOTGUEST = 7,
       ERR_HOTEL = 8, ERR_MISMATCH = 9 };

static int port_open;

static int port_ready(unsigned char d12)
{
    return d12 == 1 && port_open;
}

static int nibble(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    return -1;
}

static int decode(const char *data, unsigned char *record)
{
    if (data == NULL || strlen(data) != DATA_LEN) return ERR_DATA;
    for (int i = 0; i < RECORD_LEN; i++) {
        int high = nibble(data[2 * i]), low = nibble(data[2 * i + 1]);
        if (high < 0 || low < 0) return ERR_DATA;
        record[i] = (unsigned char)(high * 16 + low);
    }
    return OK;
}

static int hotel_of(const unsigned char *record)
{
    return (int)((unsigned)record[1] << 24 | (unsigned)record[2] << 16 | (unsigned)record[3] << 8 | record[4]);
}

/* Decodes a guest card of hotel dlsCoID into record. */
static int guest_record(int dlsCoID, const char *data, unsigned char *record)
{
    int rc = decode(data, record);
    if (rc != OK) return rc;
    if (record[0] != TYPE_GUEST) return ERR_NOTGUEST;
    if (hotel_of(record) != dlsCoID) return ERR_HOTEL;
    return OK;
}

static int read_card(char *data, int size)
{
    FILE *card = fopen(CARD_FILE, "r");
    if (card == NULL) return ERR_NOCARD;
    if (fgets(data, size, card) == NULL) data[0] = '\0';
    fclose(card);
    data[strcspn(data, "\r\n")] = '\0';
    return OK;
}

static int write_card(const char *data)
{
    FILE *card = fopen(CARD_FILE, "w");
    if (card == NULL) return ERR_WRITE;
    fprintf(card, "%s\n", data);
    return fclose(card) == 0 ? OK : ERR_WRITE;
}

int initializeUSB(unsigned char d12)
{
    if (d12 != 1 || port_open) return ERR_PORT;
    port_open = 1;
    return OK;
}

void CloseUSB(unsigned char d12)
{
    if (d12 == 1) port_open = 0;
}

int ReadCard(unsigned char d12, char *buffData)
{
    if (!port_ready(d12)) return ERR_PORT;
    return read_card(buffData, 1024);
}

int GuestCard(unsigned char d12, int dlsCoID, unsigned char CardNo, unsigned char dai,
              unsigned char LLock, unsigned char pdoors, const char *BDate, const char *EDate,
              const char *LockNo, char *cardHexStr)
{
    char data[DATA_LEN + 1];
    unsigned char record[RECORD_LEN] = { TYPE_GUEST, (unsigned char)(dlsCoID >> 24),
        (unsigned char)(dlsCoID >> 16), (unsigned char)(dlsCoID >> 8), (unsigned char)dlsCoID,
        CardNo, dai, LLock, pdoors };
    if (!port_ready(d12)) return ERR_PORT;
    if (read_card(data, sizeof data) != OK) return ERR_NOCARD;
    memcpy(record + BDATE_AT, BDate, 10);
    memcpy(record + EDATE_AT, EDate, 10);
    for (int i = 0; i < 8 && LockNo[i] != '\0'; i++) record[LOCKNO_AT + i] = (unsigned char)LockNo[i];
    for (int i = 0; i < RECORD_LEN; i++) sprintf(data + 2 * i, "%02X", record[i]);
    if (write_card(data) != OK) return ERR_WRITE;
    strcpy(cardHexStr, data);
    return OK;
}

int GetCardTypeByCardDataStr(const char *cardHexStr, char *cardType)
{
    unsigned char record[RECORD_LEN];
    int rc = decode(cardHexStr, record);
    strcpy(cardType, rc != OK ? "Unknown" : record[0] == TYPE_BLANK ? "Blank"
                     : record[0] == TYPE_GUEST ? "Guest" : "Other");
    return rc;
}

int GetGuestLockNoByCardDataStr(int dlsCoID, const char *cardHexStr, char *lockNo)
{
    unsigned char record[RECORD_LEN];
    int rc = guest_record(dlsCoID, cardHexStr, record);
    if (rc == OK) memcpy(lockNo, record + LOCKNO_AT, 8);
    return rc;
}

int GetGuestETimeByCardDataStr(int dlsCoID, const char *cardHexStr, char *eTime)
{
    unsigned char record[RECORD_LEN];
    int rc = guest_record(dlsCoID, cardHexStr, record);
    if (rc != OK) return rc;
    memcpy(eTime, record + EDATE_AT, 10);
    eTime[10] = '\0';
    return OK;
}

int CardErase(unsigned char d12, int dlsCoID, const char *cardHexStr)
{
    char data[1024], blank[DATA_LEN + 1];
    unsigned char record[RECORD_LEN];
    if (!port_ready(d12)) return ERR_PORT;
    if (read_card(data, sizeof data) != OK) return ERR_NOCARD;
    if (strcmp(data, cardHexStr) != 0) return ERR_MISMATCH;
    if (decode(data, record) == OK && record[0] == TYPE_GUEST && hotel_of(record) != dlsCoID)
        return ERR_HOTEL;
    memset(blank, '0', DATA_LEN);
    blank[DATA_LEN] = '\0';
    return write_card(blank);
}

int Buzzer(unsigned char d12, unsigned char t)
{
    if (!port_ready(d12)) return ERR_PORT;
    printf("proRFL stand-in: beep (%d)\n", t);
    fflush(stdout);
    return OK;
}

int GetDLLVersion(char *bufVer)
{
    strcpy(bufVer, "proRFL stand-in 1.0");
    return OK;
}
