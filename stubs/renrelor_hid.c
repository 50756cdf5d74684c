/*
 * Stand-in for the SPV40 board and its native library renrelor_hid.dll, which these machines
 * do not have. Built into librenrelor_hid.so, where Mono finds it for "renrelor_hid.dll".
 * It exports what src/spv40_hid.cs calls, with libusb-style return codes, and plays one board:
 * VID 0x5053, PID 0x4056, product "SPV40", 1 MiB flash with a status register, 1 MiB RAM at
 * 0x48000000. Requests arrive as 512-byte reports holding the frames of src/message.cs; each
 * whole frame with good CRCs gets one reply frame, queued as 512-byte reports for spv40_hid_read.
 * Memory lasts as long as the process.
 */
#include <stdint.h>
#include <string.h>

#define REPORT_SIZE 512
#define MEM_SIZE (1u << 20)
#define MSG_MAGIC 0x58585542u
#define HEAD_SIZE 14
#define MAX_CONTENT 65535

struct device_descriptor
{
    uint8_t bLength;
    uint8_t bDescriptorType;
    uint16_t bcdUSB;
    uint8_t bDeviceClass;
    uint8_t bDeviceSubClass;
    uint8_t bDeviceProtocol;
    uint8_t bMaxPacketSize0;
    uint16_t idVendor;
    uint16_t idProduct;
    uint16_t bcdDevice;
    uint8_t iManufacturer;
    uint8_t iProduct;
    uint8_t iSerialNumber;
    uint8_t bNumConfigurations;
};

static const struct device_descriptor board_descriptor = {18, 1, 0x0200, 0, 0, 0, 64, 0x5053, 0x4056, 0x0100, 1, 2, 0, 1};
static int board_device, board_list, board_handle;

struct memory
{
    uint8_t bytes[MEM_SIZE];
    uint32_t write_addr, write_remaining;
    uint32_t read_addr, read_remaining, read_slice;
};
static struct memory flash, ram;
static uint32_t flash_sr = 0x1C;

static uint8_t rx_frame[HEAD_SIZE + MAX_CONTENT + 4];
static uint32_t rx_count;
static uint8_t tx_queue[2 * ((HEAD_SIZE + MAX_CONTENT + 4) / REPORT_SIZE + 1) * REPORT_SIZE];
static uint32_t tx_start, tx_end;

static uint32_t crc_calcu(const uint8_t *datas, uint32_t len)
{
    uint32_t crc = 0xFFFFFFFFu;
    for (uint32_t i = 0; i < len; i++)
    {
        crc ^= datas[i];
        for (int b = 0; b < 8; b++)
            crc = (crc & 1) ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
    }
    return crc ^ 0xFFFFFFFFu;
}

static uint32_t get_u32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void put_u32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

/* Queues one reply frame, split into zero-padded reports. */
static void reply(uint16_t request, uint8_t seq, const uint8_t *content, uint32_t length)
{
    uint16_t cmd = (request & 0x00FF) | 0x0200;
    uint32_t size = HEAD_SIZE + (length != 0 ? length + 4 : 0);
    uint32_t padded = (size + REPORT_SIZE - 1) / REPORT_SIZE * REPORT_SIZE;
    memmove(tx_queue, tx_queue + tx_start, tx_end - tx_start);
    tx_end -= tx_start;
    tx_start = 0;
    if (tx_end + padded > sizeof tx_queue)
        tx_end = 0; /* more unread replies than the queue holds: the oldest are lost */
    uint8_t *frame = tx_queue + tx_end;
    memset(frame, 0, padded);
    put_u32(frame, MSG_MAGIC);
    frame[4] = cmd;
    frame[5] = cmd >> 8;
    frame[6] = seq;
    frame[8] = length;
    frame[9] = length >> 8;
    put_u32(frame + 10, crc_calcu(frame, 10));
    if (length != 0)
    {
        memcpy(frame + HEAD_SIZE, content, length);
        put_u32(frame + HEAD_SIZE + length, crc_calcu(content, length));
    }
    tx_end += padded;
}

/* Answers one whole request frame; an unknown command gets no reply. */
static void handle_frame(void)
{
    uint16_t request = rx_frame[4] | rx_frame[5] << 8;
    uint8_t seq = rx_frame[6];
    uint32_t length = rx_frame[8] | rx_frame[9] << 8;
    const uint8_t *content = rx_frame + HEAD_SIZE;
    uint8_t id = request & 0xFF;
    struct memory *mem = (id >= 0x28 && id <= 0x2B) ? &ram : &flash;
    uint8_t answer[MAX_CONTENT];
    uint32_t n = 0, addr, i;

    switch (id)
    {
    case 0x10: /* handshake */
        memcpy(answer, "SPV40", 5);
        n = 5;
        break;
    case 0x20: /* set flash write area: erases it */
    case 0x28: /* set ram write area */
        if (length < 12)
            return;
        mem->write_addr = get_u32(content);
        mem->write_remaining = get_u32(content + 4);
        if (mem == &flash)
            for (i = 0; i < mem->write_remaining; i++)
                flash.bytes[(mem->write_addr + i) % MEM_SIZE] = 0xFF;
        break;
    case 0x21: /* write flash data, one status byte */
    case 0x29: /* write ram data, empty reply */
        answer[0] = (mem == &flash && flash_sr != 0) || length > mem->write_remaining;
        if (answer[0] == 0)
        {
            for (i = 0; i < length; i++)
                mem->bytes[(mem->write_addr + i) % MEM_SIZE] = content[i];
            mem->write_addr += length;
            mem->write_remaining -= length;
        }
        n = mem == &flash;
        break;
    case 0x22: /* set flash read area */
    case 0x2A: /* set ram read area */
        if (length < 12)
            return;
        mem->read_addr = get_u32(content);
        mem->read_remaining = get_u32(content + 4);
        mem->read_slice = get_u32(content + 8);
        break;
    case 0x23: /* read flash data */
    case 0x2B: /* read ram data */
        n = mem->read_slice < mem->read_remaining ? mem->read_slice : mem->read_remaining;
        n = n < MAX_CONTENT ? n : MAX_CONTENT;
        for (i = 0, addr = mem->read_addr; i < n; i++)
            answer[i] = mem->bytes[(addr + i) % MEM_SIZE];
        mem->read_addr += n;
        mem->read_remaining -= n;
        break;
    case 0x25: /* read flash id: 1 << 0x14 bytes */
        memcpy(answer, "\x5A\x40\x14\x00", 4);
        n = 4;
        break;
    case 0x26: /* read flash status register */
        put_u32(answer, flash_sr);
        n = 4;
        break;
    case 0x27: /* write flash status register */
        if (length < 4)
            return;
        flash_sr = get_u32(content);
        break;
    case 0x24: /* end and reboot */
    case 0x2C: /* ram jump */
    case 0x2F: /* switch flash */
        break;
    default:
        return;
    }
    reply(request, seq, answer, n);
}

/* Collects one byte the way message.msg_recv_handler does: a byte that breaks the magic or
 * ends a frame with a bad CRC is looked at again as a possible magic start. */
static void receive_byte(uint8_t value)
{
    for (;;)
    {
        if (rx_count < 4 && value != (uint8_t)(MSG_MAGIC >> (8 * rx_count)))
        {
            if (rx_count == 0)
                return;
            rx_count = 0;
            continue;
        }
        rx_frame[rx_count++] = value;
        if (rx_count < HEAD_SIZE)
            return;
        uint32_t length = rx_frame[8] | rx_frame[9] << 8;
        if (rx_count == HEAD_SIZE)
        {
            if (crc_calcu(rx_frame, 10) != get_u32(rx_frame + 10))
            {
                rx_count = 0;
                continue;
            }
            if (length == 0)
            {
                rx_count = 0;
                handle_frame();
            }
            return;
        }
        if (rx_count < HEAD_SIZE + length + 4)
            return;
        rx_count = 0;
        if (crc_calcu(rx_frame + HEAD_SIZE, length) != get_u32(rx_frame + HEAD_SIZE + length))
            continue;
        handle_frame();
        return;
    }
}

int spv40_usb_init(void) { return 0; }
int spv40_usb_deinit(void) { return 0; }

int spv40_get_device_list(void **dev_list)
{
    *dev_list = &board_list;
    return 1;
}

int spv40_release_device_list(void *dev_list) { return 0; }

void *spv40_get_device_from_list(void *dev_list, int index)
{
    return dev_list == &board_list && index == 0 ? &board_device : NULL;
}

int spv40_get_device_descriptor(void *dev, int index, struct device_descriptor *desc)
{
    if (dev != &board_device)
        return -4;
    *desc = board_descriptor;
    return 0;
}

int spv40_usb_open(void *dev, void **handle)
{
    if (dev != &board_device)
        return -4;
    *handle = &board_handle;
    return 0;
}

int spv40_usb_open_with_pid_vid(void **handle, uint16_t vid, uint16_t pid)
{
    if (vid != board_descriptor.idVendor || pid != board_descriptor.idProduct)
        return -4;
    *handle = &board_handle;
    return 0;
}

int spv40_usb_claim_interface(void *handle, int interface_number) { return interface_number == 0 ? 0 : -5; }
int spv40_usb_release_interface(void *handle, int interface_number) { return 0; }
int spv40_usb_close(void *handle) { return 0; }

int spv40_usb_string_descriptor_ascii(void *handle, uint8_t index, uint8_t *product, int product_len)
{
    if (index != board_descriptor.iProduct)
        return -9;
    int n = product_len < 5 ? product_len : 5;
    memcpy(product, "SPV40", n);
    return n;
}

int spv40_hid_write(void *handle, uint8_t ep, const uint8_t *pbuf, int buf_len, int *actual_len, int timeout)
{
    if (handle != &board_handle)
        return -4;
    for (int i = 0; i < buf_len; i++)
        receive_byte(pbuf[i]);
    *actual_len = buf_len;
    return 0;
}

int spv40_hid_read(void *handle, uint8_t ep, uint8_t *pbuf, int buf_len, int *actual_len, int timeout)
{
    if (handle != &board_handle)
        return -4;
    *actual_len = 0;
    if (tx_start == tx_end)
        return -7;
    int n = buf_len < REPORT_SIZE ? buf_len : REPORT_SIZE;
    memcpy(pbuf, tx_queue + tx_start, n);
    tx_start += REPORT_SIZE;
    *actual_len = n;
    return 0;
}
