/*
 * Stand-in for the WinDivert 2.x driver and DLL, which this machine lacks. Not the real
 * WinDivert: it exports the five functions PacketInterceptor calls and moves packets over a
 * loopback UDP socket to a "feeder" (a test) instead of the network stack.
 *
 * - The feeder's UDP port is read from the environment variable WINDIVERT_STUB_FEEDER_PORT;
 *   WinDivertOpen returns -1 when it is unset. Open sends one empty datagram so the feeder
 *   learns where to send packets.
 * - The filter string is kept, not evaluated: every packet the feeder sends is "captured".
 * - Feeder -> WinDivertRecv: one direction byte (1 = outbound, 0 = inbound), then a raw IPv4
 *   packet. WinDivertSend -> feeder: one flags byte (bit 0 = Outbound, bit 1 = Impostor), then
 *   the packet.
 * - WinDivertClose wakes a blocked Recv, which then fails with error 6 (invalid handle).
 * - WinDivertHelperCalcChecksums recomputes the IPv4 header, TCP and UDP checksums.
 * Build: gcc -shared -fPIC -o drivers/WinDivert.so windivert.c
 */
#include <arpa/inet.h>
#include <errno.h>
#include <netinet/in.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>

#define OUTBOUND_BIT (1u << 17)
#define IMPOSTOR_BIT (1u << 19)
#define INVALID_HANDLE 6

typedef struct { int64_t timestamp; uint32_t flags; uint32_t reserved; uint8_t data[64]; } ADDRESS;
typedef struct { int fd; volatile int closed; char *filter; } HANDLE_STUB;

void *WinDivertOpen(const char *filter, int layer, int16_t priority, uint64_t flags)
{
    (void)layer; (void)priority; (void)flags;
    const char *port = getenv("WINDIVERT_STUB_FEEDER_PORT");
    if (port == NULL || atoi(port) <= 0) { errno = 2; return (void *)-1; }
    int fd = socket(AF_INET, SOCK_DGRAM, 0);
    if (fd < 0) return (void *)-1;
    struct sockaddr_in feeder = { .sin_family = AF_INET, .sin_port = htons((uint16_t)atoi(port)) };
    feeder.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (connect(fd, (struct sockaddr *)&feeder, sizeof feeder) != 0 || send(fd, "", 0, 0) != 0) {
        close(fd);
        return (void *)-1;
    }
    HANDLE_STUB *h = calloc(1, sizeof *h);
    h->fd = fd;
    h->filter = strdup(filter ? filter : "");
    return h;
}

int WinDivertRecv(void *handle, void *packet, uint32_t packetLen, uint32_t *recvLen, ADDRESS *addr)
{
    HANDLE_STUB *h = handle;
    static __thread uint8_t buffer[65536];
    for (;;) {
        if (h->closed) { errno = INVALID_HANDLE; return 0; }
        ssize_t n = recv(h->fd, buffer, sizeof buffer, 0);
        if (h->closed) { errno = INVALID_HANDLE; return 0; }
        if (n < 0 && errno == EINTR) continue;
        if (n < 0) return 0;
        if (n < 2) continue;
        uint32_t len = (uint32_t)(n - 1);
        if (len > packetLen) len = packetLen;
        memcpy(packet, buffer + 1, len);
        if (recvLen) *recvLen = len;
        memset(addr, 0, sizeof *addr);
        if (buffer[0] == 1) addr->flags |= OUTBOUND_BIT;
        return 1;
    }
}

int WinDivertSend(void *handle, const void *packet, uint32_t packetLen, uint32_t *sendLen, const ADDRESS *addr)
{
    HANDLE_STUB *h = handle;
    if (h->closed) { errno = INVALID_HANDLE; return 0; }
    uint8_t *buffer = malloc(packetLen + 1);
    buffer[0] = (uint8_t)(((addr->flags & OUTBOUND_BIT) ? 1 : 0) | ((addr->flags & IMPOSTOR_BIT) ? 2 : 0));
    memcpy(buffer + 1, packet, packetLen);
    ssize_t n = send(h->fd, buffer, packetLen + 1, 0);
    free(buffer);
    if (n < 0) return 0;
    if (sendLen) *sendLen = packetLen;
    return 1;
}

/* The handle's memory is kept, so a Recv or Close racing with this one reads "closed". */
int WinDivertClose(void *handle)
{
    HANDLE_STUB *h = handle;
    if (h->closed) { errno = INVALID_HANDLE; return 0; }
    h->closed = 1;
    shutdown(h->fd, SHUT_RDWR);
    close(h->fd);
    return 1;
}

static uint32_t sum16(const uint8_t *data, size_t len, uint32_t sum)
{
    for (size_t i = 0; i + 1 < len; i += 2) sum += (uint32_t)(data[i] << 8 | data[i + 1]);
    if (len & 1) sum += (uint32_t)data[len - 1] << 8;
    return sum;
}

static uint16_t fold(uint32_t sum)
{
    while (sum >> 16) sum = (sum & 0xFFFF) + (sum >> 16);
    return (uint16_t)~sum;
}

int WinDivertHelperCalcChecksums(void *packet, uint32_t packetLen, ADDRESS *addr, uint64_t flags)
{
    (void)addr; (void)flags;
    uint8_t *ip = packet;
    if (packetLen < 20 || (ip[0] >> 4) != 4) return 0;
    uint32_t header = (uint32_t)(ip[0] & 0x0F) * 4;
    uint32_t total = (uint32_t)(ip[2] << 8 | ip[3]);
    if (header < 20 || total > packetLen || total < header) return 0;
    ip[10] = ip[11] = 0;
    uint16_t check = fold(sum16(ip, header, 0));
    ip[10] = (uint8_t)(check >> 8); ip[11] = (uint8_t)check;

    uint8_t protocol = ip[9];
    uint32_t length = total - header;
    uint8_t *l4 = ip + header;
    int offset = protocol == 6 ? 16 : protocol == 17 ? 6 : -1;
    if (offset < 0 || length < (uint32_t)offset + 2) return 1;
    l4[offset] = l4[offset + 1] = 0;
    uint32_t pseudo = sum16(ip + 12, 8, 0) + protocol + length;
    check = fold(sum16(l4, length, pseudo));
    if (protocol == 17 && check == 0) check = 0xFFFF;
    l4[offset] = (uint8_t)(check >> 8); l4[offset + 1] = (uint8_t)check;
    return 1;
}
