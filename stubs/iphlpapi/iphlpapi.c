/* Stand-in for Windows' SendARP (iphlpapi.dll) on Linux, built as libiphlpapi.dll.so.
 * It answers from the kernel's neighbour table, /proc/net/arp, and sends nothing on the
 * network: an address that is not in the table does not answer. */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdio.h>

#define ERROR_BAD_NET_NAME 67

/* dest and src are network-order addresses (the address's bytes in memory order). */
int SendARP(uint32_t dest, uint32_t src, void *mac, uint32_t *len)
{
    (void)src;
    FILE *f = fopen("/proc/net/arp", "r");
    if (!f) return ERROR_BAD_NET_NAME;
    char line[256], ip[64], hw[64];
    unsigned type, flags;
    int found = 0;
    fgets(line, sizeof line, f); /* header */
    while (!found && fgets(line, sizeof line, f)) {
        struct in_addr a;
        unsigned b[6];
        if (sscanf(line, "%63s %x %x %63s", ip, &type, &flags, hw) != 4) continue;
        if (!(flags & 0x2) || inet_pton(AF_INET, ip, &a) != 1 || a.s_addr != dest) continue;
        if (sscanf(hw, "%x:%x:%x:%x:%x:%x", &b[0], &b[1], &b[2], &b[3], &b[4], &b[5]) != 6) continue;
        if (*len < 6) break;
        for (int i = 0; i < 6; i++) ((unsigned char *)mac)[i] = (unsigned char)b[i];
        *len = 6;
        found = 1;
    }
    fclose(f);
    return found ? 0 : ERROR_BAD_NET_NAME;
}
