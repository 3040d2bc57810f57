/* Stand-in for a J2534 04.04 pass-thru device (the vendor's function library) with a GM ECU
   behind its ISO15765 channel. ECU memory is the file named by ECU_IMAGE (default ecu.bin),
   address = offset; bytes past its end read as 0xFF. The ECU answers
   23 24 AAAAAAAA SSSS (read) and 3D 24 AAAAAAAA SSSS data (write); anything else gets 7F sid 11. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex;
    uint8_t Data[4128];
} PASSTHRU_MSG;
typedef struct { uint32_t Parameter, Value, Supported; } SPARAM;
typedef struct { uint32_t NumOfParameters; SPARAM *SParamPtr; } SPARAM_LIST;

enum { NOERROR = 0, NOT_SUPPORTED = 1, INVALID_CHANNEL_ID = 2, INVALID_PROTOCOL_ID = 3,
       NULL_PARAMETER = 4, FAILED = 7, TIMEOUT = 9, INVALID_IOCTL_ID = 0x0F, BUFFER_EMPTY = 0x10,
       INVALID_FILTER_ID = 0x16, NO_FLOW_CONTROL = 0x17, INVALID_DEVICE_ID = 0x1A };
#define DEVICE_ID 1
#define MAX_CHANNELS 4
#define QUEUE 16
#define VOLTAGE_PINS 0x3D20  /* J1962 pins 6, 9, 11, 12, 13, 14 (bit n-1) */
#define GROUND_PINS 0x4000   /* J1962 pin 15 */

static char last_error[80];
static int device_open;
static uint32_t prog_voltage = 0xFFFFFFFF, pin_voltage[17], clock_us;
static struct {
    int used, has_filter;
    uint32_t protocol, reply_id, flow_id;
    PASSTHRU_MSG queue[QUEUE];
    int head, count;
} channels[MAX_CHANNELS];

static long fail(long code, const char *text)
{
    snprintf(last_error, sizeof last_error, "%s", text);
    return code;
}

static int channel_index(uint32_t id)
{
    int i = (int)id - 10;
    return i >= 0 && i < MAX_CHANNELS && channels[i].used ? i : -1;
}

static uint32_t be32(const uint8_t *p) { return (uint32_t)p[0] << 24 | p[1] << 16 | p[2] << 8 | p[3]; }

static void put(int ch, uint32_t rx_status, const uint8_t *data, uint32_t size)
{
    if (channels[ch].count == QUEUE)
        return;
    PASSTHRU_MSG *m = &channels[ch].queue[(channels[ch].head + channels[ch].count++) % QUEUE];
    memset(m, 0, sizeof *m);
    m->ProtocolID = channels[ch].protocol;
    m->RxStatus = rx_status;
    m->Timestamp = clock_us += 1000;
    m->DataSize = m->ExtraDataIndex = size;
    memcpy(m->Data, data, size);
}

/* The ECU's answer to one request (after the 4 CAN id bytes). */
static uint32_t ecu(const uint8_t *req, uint32_t len, uint8_t *resp)
{
    const char *image = getenv("ECU_IMAGE") ? getenv("ECU_IMAGE") : "ecu.bin";
    uint32_t address = len >= 8 ? be32(req + 2) : 0, size = len >= 8 ? (uint32_t)req[6] << 8 | req[7] : 0;
    if (len >= 8 && req[0] == 0x23 && req[1] == 0x24 && size <= 4000) {
        FILE *f = fopen(image, "rb");
        resp[0] = 0x63;
        memset(resp + 1, 0xFF, size);
        if (f) {
            fseek(f, address, SEEK_SET);
            if (fread(resp + 1, 1, size, f) == 0) { /* past the end: 0xFF */ }
            fclose(f);
        }
        return size + 1;
    }
    if (len == 8 + size && req[0] == 0x3D && req[1] == 0x24) {
        FILE *f = fopen(image, "r+b");
        if (!f)
            f = fopen(image, "w+b");
        if (f) {
            fseek(f, address, SEEK_SET);
            fwrite(req + 8, 1, size, f);
            fclose(f);
            memcpy(resp, req, 8);
            resp[0] = 0x7D;
            return 8;
        }
    }
    resp[0] = 0x7F;
    resp[1] = len ? req[0] : 0;
    resp[2] = 0x11;
    return 3;
}

long PassThruOpen(void *name, uint32_t *device_id)
{
    if (!device_id)
        return fail(NULL_PARAMETER, "no device id pointer");
    device_open = 1;
    *device_id = DEVICE_ID;
    return NOERROR;
}

long PassThruClose(uint32_t device_id)
{
    if (device_id != DEVICE_ID || !device_open)
        return fail(INVALID_DEVICE_ID, "device not open");
    device_open = 0;
    memset(channels, 0, sizeof channels);
    return NOERROR;
}

long PassThruConnect(uint32_t device_id, uint32_t protocol, uint32_t flags, uint32_t baud, uint32_t *channel_id)
{
    if (device_id != DEVICE_ID || !device_open)
        return fail(INVALID_DEVICE_ID, "device not open");
    if (protocol != 5 && protocol != 6)
        return fail(INVALID_PROTOCOL_ID, "only CAN and ISO15765");
    for (int i = 0; i < MAX_CHANNELS; i++)
        if (!channels[i].used) {
            memset(&channels[i], 0, sizeof channels[i]);
            channels[i].used = 1;
            channels[i].protocol = protocol;
            *channel_id = 10 + i;
            return NOERROR;
        }
    return fail(FAILED, "no free channel");
}

long PassThruDisconnect(uint32_t channel_id)
{
    int ch = channel_index(channel_id);
    if (ch < 0)
        return fail(INVALID_CHANNEL_ID, "no such channel");
    channels[ch].used = 0;
    return NOERROR;
}

long PassThruReadMsgs(uint32_t channel_id, PASSTHRU_MSG *msgs, uint32_t *num_msgs, uint32_t timeout)
{
    int ch = channel_index(channel_id);
    if (ch < 0)
        return fail(INVALID_CHANNEL_ID, "no such channel");
    uint32_t n = 0;
    while (n < *num_msgs && channels[ch].count > 0) {
        msgs[n++] = channels[ch].queue[channels[ch].head];
        channels[ch].head = (channels[ch].head + 1) % QUEUE;
        channels[ch].count--;
    }
    long code = n < *num_msgs ? (timeout ? TIMEOUT : BUFFER_EMPTY) : NOERROR;
    *num_msgs = n;
    return n ? NOERROR : code;
}

long PassThruWriteMsgs(uint32_t channel_id, PASSTHRU_MSG *msgs, uint32_t *num_msgs, uint32_t timeout)
{
    static uint8_t reply[4128];
    int ch = channel_index(channel_id);
    if (ch < 0)
        return fail(INVALID_CHANNEL_ID, "no such channel");
    for (uint32_t i = 0; i < *num_msgs; i++) {
        PASSTHRU_MSG *m = &msgs[i];
        if (m->DataSize < 4)
            return fail(0x0A, "message shorter than its CAN id");
        if (channels[ch].protocol == 6 && !channels[ch].has_filter)
            return fail(NO_FLOW_CONTROL, "no flow control filter");
        put(ch, 0x08, m->Data, 4);  /* TX_INDICATION */
        if (channels[ch].protocol == 6 && be32(m->Data) == channels[ch].flow_id) {
            uint32_t id = channels[ch].reply_id;
            uint32_t n = ecu(m->Data + 4, m->DataSize - 4, reply + 4);
            reply[0] = id >> 24; reply[1] = id >> 16; reply[2] = id >> 8; reply[3] = id;
            put(ch, 0, reply, n + 4);
        }
    }
    return NOERROR;
}

long PassThruStartMsgFilter(uint32_t channel_id, uint32_t type, PASSTHRU_MSG *mask, PASSTHRU_MSG *pattern,
                            PASSTHRU_MSG *flow, uint32_t *filter_id)
{
    int ch = channel_index(channel_id);
    if (ch < 0)
        return fail(INVALID_CHANNEL_ID, "no such channel");
    if (!mask || !pattern || (type == 3 && !flow) || mask->DataSize < 4 || pattern->DataSize < 4)
        return fail(NULL_PARAMETER, "filter messages missing");
    if (type == 3) {
        channels[ch].has_filter = 1;
        channels[ch].reply_id = be32(pattern->Data);
        channels[ch].flow_id = be32(flow->Data);
    }
    *filter_id = 1;
    return NOERROR;
}

long PassThruStopMsgFilter(uint32_t channel_id, uint32_t filter_id)
{
    int ch = channel_index(channel_id);
    if (ch < 0 || filter_id != 1)
        return fail(INVALID_FILTER_ID, "no such filter");
    channels[ch].has_filter = 0;
    return NOERROR;
}

long PassThruSetProgrammingVoltage(uint32_t device_id, uint32_t pin, uint32_t voltage)
{
    if (device_id != DEVICE_ID || !device_open)
        return fail(INVALID_DEVICE_ID, "device not open");
    if (pin > 16)
        return fail(0x13, "no such pin");
    prog_voltage = pin_voltage[pin] = voltage;
    return NOERROR;
}

long PassThruReadVersion(uint32_t device_id, char *firmware, char *dll, char *api)
{
    if (device_id != DEVICE_ID || !device_open)
        return fail(INVALID_DEVICE_ID, "device not open");
    strcpy(firmware, "stub 1.0");
    strcpy(dll, "libpassthru 1.0");
    strcpy(api, "04.04");
    return NOERROR;
}

long PassThruGetLastError(char *text)
{
    if (!text)
        return NULL_PARAMETER;
    strcpy(text, last_error);
    return NOERROR;
}

long PassThruIoctl(uint32_t handle, uint32_t id, void *input, void *output)
{
    int ch = channel_index(handle);
    if (handle != DEVICE_ID && ch < 0)
        return fail(INVALID_CHANNEL_ID, "no such device or channel");
    switch (id) {
    case 3: /* READ_VBATT */
        *(uint32_t *)output = 12000;
        return NOERROR;
    case 0x0E: /* READ_PROG_VOLTAGE */
        *(uint32_t *)output = prog_voltage;
        return NOERROR;
    case 0x800E: /* READ_PIN_VOLTAGE */
        if (!input || *(uint32_t *)input > 16)
            return fail(0x13, "no such pin");
        *(uint32_t *)output = pin_voltage[*(uint32_t *)input];
        return NOERROR;
    case 7: /* CLEAR_TX_BUFFER */
        return ch < 0 ? fail(INVALID_CHANNEL_ID, "not a channel") : NOERROR;
    case 8: /* CLEAR_RX_BUFFER */
        if (ch < 0)
            return fail(INVALID_CHANNEL_ID, "not a channel");
        channels[ch].count = 0;
        return NOERROR;
    case 0x800C: { /* GET_DEVICE_INFO */
        SPARAM_LIST *list = output;
        if (!list)
            return fail(NULL_PARAMETER, "no SPARAM_LIST");
        for (uint32_t i = 0; i < list->NumOfParameters; i++) {
            SPARAM *p = &list->SParamPtr[i];
            p->Supported = 1;
            if (p->Parameter == 1)
                p->Value = 0x00E83E84;
            else if (p->Parameter == 0x17)
                p->Value &= GROUND_PINS;
            else if (p->Parameter == 0x18)
                p->Value &= VOLTAGE_PINS;
            else
                p->Supported = 0;
        }
        return NOERROR;
    }
    }
    return fail(INVALID_IOCTL_ID, "ioctl not supported");
}
