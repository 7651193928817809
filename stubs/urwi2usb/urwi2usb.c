/*
 * Stand-in for urwi2usb.dll, the native library of a USB reader/writer for ISO/IEC 15693
 * tags, and for the reader with its tags, kept in memory. It is not the maker's library: it
 * is written from the DllImport lines of src/urwi2.cs and from shared/urwi2usb-standin.md.
 * The tags come from the file that URWI2USB_FIELD names, one a line: UID BLOCKS BLOCKSIZE.
 * Replies are ISO/IEC 15693-3 responses without their CRC, UIDs least significant byte first.
 * Built by gcc into each output folder as liburwi2usb.dll.so (urwi2usb.targets).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum { I2_NO_ERR = 0, I2_NO_TAG = 1, I2_COLLERR = 3, ERR_COMM_PIPE = -111, ERR_COMM_NACK = -113 };
/* Request flags: AFI in inventories, select elsewhere; one slot in inventories, address
 * elsewhere; option: a security status byte before each block read. */
enum { FLAG_AFI_SELECT = 0x10, FLAG_SLOT_ADDRESS = 0x20, FLAG_OPTION = 0x40 };
/* Tag error codes: block not available, already locked, locked and can't be changed. */
enum { ERR_BLOCK = 0x10, ERR_LOCKED_ALREADY = 0x11, ERR_LOCKED = 0x12 };

#define MAX_TAGS 16
#define MAX_BLOCKS 256
#define MAX_BLOCK_SIZE 32
#define VERSION "urwi2usb stand-in 1.00"

typedef struct {
    unsigned char uid[8]; /* least significant byte first: uid[7] 0xE0, uid[6] the maker */
    int blocks, size;
    unsigned char memory[MAX_BLOCKS * MAX_BLOCK_SIZE], locked[MAX_BLOCKS];
    unsigned char dsfid, dsfid_locked, afi, afi_locked, eas, eas_locked, quiet, selected;
} Tag;

static Tag tags[MAX_TAGS];
static int tag_count, opened, led_mode, lamps;
static unsigned char port;
static unsigned char reply[MAX_TAGS * (9 + MAX_BLOCKS * (MAX_BLOCK_SIZE + 1))];
static int reply_length;

static void put(unsigned char value) { reply[reply_length++] = value; }

static void put_bytes(const unsigned char *bytes, int count)
{
    memcpy(reply + reply_length, bytes, count);
    reply_length += count;
}

/* Every command starts here: the last reply is dropped, and a closed reader answers -111. */
static int start(void)
{
    reply_length = 0;
    return opened ? I2_NO_ERR : ERR_COMM_PIPE;
}

static int done(void) { put(0x00); return I2_NO_ERR; }

static int fail(unsigned char code) { put(0x01); put(code); return I2_NO_ERR; }

/* The one tag that answers a command other than an inventory: the tag with that uid (address
 * flag), the selected tag (select flag) or every tag that is not quiet; maker < 0 takes any
 * maker, and eas_only takes only tags whose EAS is on. */
static int find(unsigned char flag, const unsigned char *uid, int maker, int eas_only, Tag **found)
{
    int status = start(), count = 0, i;
    if (status) return status;
    for (i = 0; i < tag_count; i++) {
        Tag *tag = &tags[i];
        if ((flag & FLAG_SLOT_ADDRESS) ? !uid || memcmp(tag->uid, uid, 8)
            : (flag & FLAG_AFI_SELECT) ? !tag->selected : tag->quiet) continue;
        if ((maker >= 0 && tag->uid[6] != maker) || (eas_only && !tag->eas)) continue;
        *found = tag;
        count++;
    }
    return count == 0 ? I2_NO_TAG : count > 1 ? I2_COLLERR : I2_NO_ERR;
}

/* Appends num + 1 blocks from block: the security byte of each (security), its data (data). */
static void put_blocks(const Tag *tag, int block, int num, int security, int data)
{
    int b;
    for (b = block; b <= block + num; b++) {
        if (security) put(tag->locked[b]);
        if (data) put_bytes(tag->memory + b * tag->size, tag->size);
    }
}

static int write_value(unsigned char *value, unsigned char to, unsigned char locked)
{
    if (locked) return fail(ERR_LOCKED);
    *value = to;
    return done();
}

static int lock(unsigned char *locked)
{
    if (*locked) return fail(ERR_LOCKED_ALREADY);
    *locked = 1;
    return done();
}

/* Inventory (block < 0) and InventoryRead: the tags that are not quiet, of the maker
 * (maker >= 0), with the AFI (AFI flag, AFI not 0) and whose UID begins with the mask. */
static int inventory(unsigned char flag, int maker, unsigned char afi, unsigned char masklen,
    const unsigned char *mask, int block, int num)
{
    int status = start(), count = 0, i, bit;
    if (status) return status;
    for (i = 0; i < tag_count; i++) {
        Tag *tag = &tags[i];
        if (tag->quiet || (maker >= 0 && tag->uid[6] != maker)) continue;
        if ((flag & FLAG_AFI_SELECT) && afi && tag->afi != afi) continue;
        for (bit = 0; bit < masklen && bit < 64; bit++)
            if (((tag->uid[bit / 8] ^ mask[bit / 8]) >> (bit % 8)) & 1) break;
        if (bit < masklen && bit < 64) continue;
        count++;
        if (block < 0) {
            put(0x00);
            put(tag->dsfid);
            put_bytes(tag->uid, 8);
        } else if (block + num >= tag->blocks) {
            fail(ERR_BLOCK);
        } else {
            put(0x00);
            put_bytes(tag->uid, 8);
            put_blocks(tag, block, num, flag & FLAG_OPTION, 1);
        }
    }
    if (count == 0 || (count > 1 && (flag & FLAG_SLOT_ADDRESS))) {
        reply_length = 0;
        return count ? I2_COLLERR : I2_NO_TAG;
    }
    return I2_NO_ERR;
}

int UI2_Initialize(void)
{
    const char *path = getenv("URWI2USB_FIELD");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256], uid[17];
    int blocks, size, i;
    memset(tags, 0, sizeof tags);
    tag_count = opened = lamps = reply_length = 0;
    port = 0;
    led_mode = 1;
    if (!file) return ERR_COMM_PIPE;
    while (tag_count < MAX_TAGS && fgets(line, sizeof line, file)) {
        Tag *tag = &tags[tag_count];
        if (sscanf(line, "%16s %d %d", uid, &blocks, &size) != 3 || strlen(uid) != 16
            || blocks < 1 || blocks > MAX_BLOCKS || size < 1 || size > MAX_BLOCK_SIZE) continue;
        for (i = 0; i < 8; i++) sscanf(uid + 14 - 2 * i, "%2hhx", &tag->uid[i]);
        tag->blocks = blocks;
        tag->size = size;
        tag_count++;
    }
    fclose(file);
    opened = 1;
    return I2_NO_ERR;
}

int UI2_Terminate(void)
{
    opened = reply_length = 0;
    return I2_NO_ERR;
}

int UI2_GetRcvLength(void) { return opened ? reply_length : ERR_COMM_PIPE; }

void UI2_GetRcvbuff2(unsigned char *buff)
{
    if (opened) memcpy(buff, reply, reply_length);
}

int UI2_ReadVer(char *lpVer)
{
    int status = start();
    if (status) return status;
    snprintf(lpVer, 256, "%s", VERSION);
    return I2_NO_ERR;
}

int UI2_Inventory(unsigned char flag, unsigned char AFI, unsigned char masklen, unsigned char *mask,
    unsigned char *lpResp)
{
    return inventory(flag, -1, AFI, masklen, mask, -1, 0);
}

int UI2_StayQuiet(unsigned char flag, unsigned char *UID)
{
    int status = start(), i;
    if (status) return status;
    for (i = 0; i < tag_count; i++)
        if (UID && !memcmp(tags[i].uid, UID, 8)) tags[i].quiet = 1, tags[i].selected = 0;
    return I2_NO_ERR;
}

int UI2_ReadMultipleBlocks(unsigned char flag, unsigned char *UID, unsigned char block,
    unsigned char num, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag);
    if (status) return status;
    if (block + num >= tag->blocks) return fail(ERR_BLOCK);
    put(0x00);
    put_blocks(tag, block, num, flag & FLAG_OPTION, 1);
    return I2_NO_ERR;
}

int UI2_ReadSingleBlock(unsigned char flag, unsigned char *UID, unsigned char block, unsigned char *lpResp)
{
    return UI2_ReadMultipleBlocks(flag, UID, block, 0, lpResp);
}

int UI2_WriteSingleBlock(unsigned char flag, unsigned char *UID, unsigned char block, unsigned char *data,
    unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag);
    if (status) return status;
    if (block >= tag->blocks) return fail(ERR_BLOCK);
    if (tag->locked[block]) return fail(ERR_LOCKED);
    memcpy(tag->memory + block * tag->size, data, tag->size);
    return done();
}

int UI2_LockBlock(unsigned char flag, unsigned char *UID, unsigned char block, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag);
    if (status) return status;
    return block >= tag->blocks ? fail(ERR_BLOCK) : lock(&tag->locked[block]);
}

int UI2_Select(unsigned char flag, unsigned char *UID, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag), i;
    if (status) return status;
    for (i = 0; i < tag_count; i++) tags[i].selected = 0;
    tag->selected = 1;
    tag->quiet = 0;
    return done();
}

int UI2_ResetToReady(unsigned char flag, unsigned char *UID, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag);
    if (status) return status;
    tag->quiet = tag->selected = 0;
    return done();
}

int UI2_WriteAFI(unsigned char flag, unsigned char *UID, unsigned char AFI, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag);
    return status ? status : write_value(&tag->afi, AFI, tag->afi_locked);
}

int UI2_LockAFI(unsigned char flag, unsigned char *UID, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag);
    return status ? status : lock(&tag->afi_locked);
}

int UI2_WriteDSFID(unsigned char flag, unsigned char *UID, unsigned char DSFID, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag);
    return status ? status : write_value(&tag->dsfid, DSFID, tag->dsfid_locked);
}

int UI2_LockDSFID(unsigned char flag, unsigned char *UID, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag);
    return status ? status : lock(&tag->dsfid_locked);
}

int UI2_GetSystemInformation(unsigned char flag, unsigned char *UID, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag);
    if (status) return status;
    put(0x00);
    put(0x07); /* DSFID, AFI and memory size follow */
    put_bytes(tag->uid, 8);
    put(tag->dsfid);
    put(tag->afi);
    put(tag->blocks - 1);
    put(tag->size - 1);
    return I2_NO_ERR;
}

int UI2_GetMultipleBlockSecurityStatus(unsigned char flag, unsigned char *UID, unsigned char block,
    unsigned char num, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, UID, -1, 0, &tag);
    if (status) return status;
    if (block + num >= tag->blocks) return fail(ERR_BLOCK);
    put(0x00);
    put_blocks(tag, block, num, 1, 0);
    return I2_NO_ERR;
}

int UI2_Control(unsigned char status, unsigned char *lpResp)
{
    int result = start();
    if (result) return result;
    port = status;
    put(port);
    return I2_NO_ERR;
}

int UI2_InventoryRead(unsigned char flag, unsigned char mfgcode, unsigned char AFI, unsigned char masklen,
    unsigned char *mask, unsigned char block, unsigned char num, unsigned char *lpResp)
{
    return inventory(flag, mfgcode, AFI, masklen, mask, block, num);
}

int UI2_SetEAS(unsigned char flag, unsigned char mfgcode, unsigned char *uid, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, uid, mfgcode, 0, &tag);
    return status ? status : write_value(&tag->eas, 1, tag->eas_locked);
}

int UI2_ResetEAS(unsigned char flag, unsigned char mfgcode, unsigned char *uid, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, uid, mfgcode, 0, &tag);
    return status ? status : write_value(&tag->eas, 0, tag->eas_locked);
}

int UI2_LockEAS(unsigned char flag, unsigned char mfgcode, unsigned char *uid, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, uid, mfgcode, 0, &tag);
    return status ? status : lock(&tag->eas_locked);
}

int UI2_EASAlarm(unsigned char flag, unsigned char mfgcode, unsigned char *uid, unsigned char *lpResp)
{
    Tag *tag;
    int status = find(flag, uid, mfgcode, 1, &tag);
    return status ? status : done();
}

int UI2_LedMode(unsigned char control)
{
    int status = start();
    if (status) return status;
    if (control > 1) return ERR_COMM_NACK;
    led_mode = control;
    return I2_NO_ERR;
}

/* Lamp bits: ready 4, good 2, error 1; only in manual mode (0). */
int UI2_LedByteOut(unsigned char Led)
{
    int status = start();
    if (status) return status;
    if (led_mode != 0 || Led > 7) return ERR_COMM_NACK;
    lamps = Led;
    return I2_NO_ERR;
}

/* Lamp 0 ready, 1 good, 2 error goes off (0) or on (1); only in manual mode (0). */
int UI2_LedBitOut(unsigned char Led, unsigned char control)
{
    int status = start();
    if (status) return status;
    if (led_mode != 0 || Led > 2 || control > 1) return ERR_COMM_NACK;
    lamps = control ? lamps | (4 >> Led) : lamps & ~(4 >> Led);
    return I2_NO_ERR;
}

/* The stand-in's own: the lamp bits, for tests and checks. */
int UI2STUB_Lamps(void) { return lamps; }
