/* Stand-in for wininet.dll on Linux: InternetGetConnectedState, answered from the machine's
 * network interfaces (connected when an interface with an IPv4 address is up and running). */
#include <ifaddrs.h>
#include <net/if.h>
#include <sys/socket.h>

#define INTERNET_CONNECTION_LAN 0x02

int InternetGetConnectedState(int *description, int reserved)
{
    struct ifaddrs *list, *it;
    int connected = 0;
    (void)reserved;
    if (description)
        *description = 0;
    if (getifaddrs(&list) != 0)
        return 0;
    for (it = list; it; it = it->ifa_next)
    {
        if (it->ifa_addr && it->ifa_addr->sa_family == AF_INET
            && (it->ifa_flags & IFF_UP) && (it->ifa_flags & IFF_RUNNING))
            connected = 1;
    }
    freeifaddrs(list);
    if (connected && description)
        *description = INTERNET_CONNECTION_LAN;
    return connected;
}
