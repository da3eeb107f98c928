/*
 * Stand-in for Windows' dial-up service (rasapi32.dll), which is not on this machine.
 * Built into librasapi32.so, which Mono loads for the plug-in's [DllImport("rasapi32.dll")].
 * It keeps the Windows structures' layouts (ANSI entry points). A dial succeeds when the
 * entry name and the phone number are not empty; the link it reports is this machine's
 * loopback interface: its IPv4 address, and the bytes sent and received on it since the
 * dial, read from /proc/net/dev.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <ifaddrs.h>
#include <arpa/inet.h>
#include <netinet/in.h>

typedef uint32_t DWORD;

#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BUFFER_TOO_SMALL 603
#define ERROR_CANNOT_FIND_PHONEBOOK_ENTRY 623
#define ERROR_INVALID_SIZE 632
#define ERROR_PORT_NOT_AVAILABLE 633
#define ERROR_PROTOCOL_NOT_CONFIGURED 731
#define RASCS_Connected 0x2000
#define RASP_PppIp 0x8021
#define MAX_LINKS 8

typedef struct {
	DWORD dwSize;
	char szEntryName[257];
	char szPhoneNumber[129];
	char szCallbackNumber[129];
	char szUserName[257];
	char szPassword[257];
	char szDomain[16];
	DWORD dwSubEntry;
	uintptr_t dwCallbackId;
} RASDIALPARAMSA;

typedef struct {
	DWORD dwSize;
	DWORD rasconnstate;
	DWORD dwError;
	char szDeviceType[17];
	char szDeviceName[129];
} RASCONNSTATUSA;

typedef struct {
	DWORD dwSize;
	DWORD dwError;
	char szIpAddress[16];
} RASPPPIPA;

typedef struct {
	DWORD dwSize;
	DWORD dwBytesXmited;
	DWORD dwBytesRcved;
	DWORD dwOthers[12];
} RAS_STATS;

/* The open links: in use, and the loopback counters at the dial. */
static struct {
	int used;
	unsigned long long sent;
	unsigned long long received;
} links[MAX_LINKS];

/* Reads the loopback interface's byte counters; 0 on success. */
static int read_loopback(unsigned long long *sent, unsigned long long *received)
{
	char line[512];
	int found = -1;
	FILE *file = fopen("/proc/net/dev", "r");
	if (file == NULL)
		return -1;
	while (found != 0 && fgets(line, sizeof line, file) != NULL) {
		char *name = line + strspn(line, " ");
		unsigned long long fields[9];
		if (strncmp(name, "lo:", 3) == 0 &&
		    sscanf(name + 3, "%llu %llu %llu %llu %llu %llu %llu %llu %llu", &fields[0], &fields[1],
			   &fields[2], &fields[3], &fields[4], &fields[5], &fields[6], &fields[7], &fields[8]) == 9) {
			*received = fields[0];
			*sent = fields[8];
			found = 0;
		}
	}
	fclose(file);
	return found;
}

/* The link of a handle, or -1 where the handle is not an open link. */
static int link_of(void *handle)
{
	intptr_t index = (intptr_t)handle - 1;
	return (index >= 0 && index < MAX_LINKS && links[index].used) ? (int)index : -1;
}

DWORD RasDialA(void *extensions, const char *phonebook, RASDIALPARAMSA *params, DWORD notifierType,
	       void *notifier, void **handle)
{
	int i;
	if (params == NULL || handle == NULL)
		return ERROR_INVALID_PARAMETER;
	if (params->dwSize != sizeof(RASDIALPARAMSA))
		return ERROR_INVALID_SIZE;
	if (params->szEntryName[0] == '\0')
		return ERROR_CANNOT_FIND_PHONEBOOK_ENTRY;
	if (params->szPhoneNumber[0] == '\0')
		return ERROR_INVALID_PARAMETER;
	for (i = 0; i < MAX_LINKS && links[i].used; i++)
		;
	if (i == MAX_LINKS || read_loopback(&links[i].sent, &links[i].received) != 0)
		return ERROR_PORT_NOT_AVAILABLE;
	links[i].used = 1;
	*handle = (void *)(intptr_t)(i + 1);
	return 0;
}

DWORD RasHangUpA(void *handle)
{
	int i = link_of(handle);
	if (i < 0)
		return ERROR_INVALID_HANDLE;
	links[i].used = 0;
	return 0;
}

DWORD RasGetConnectStatusA(void *handle, RASCONNSTATUSA *status)
{
	if (link_of(handle) < 0)
		return ERROR_INVALID_HANDLE;
	if (status->dwSize != sizeof(RASCONNSTATUSA))
		return ERROR_INVALID_SIZE;
	status->rasconnstate = RASCS_Connected;
	status->dwError = 0;
	strcpy(status->szDeviceType, "modem");
	strcpy(status->szDeviceName, "lo");
	return 0;
}

DWORD RasGetProjectionInfoA(void *handle, int projection, RASPPPIPA *info, DWORD *size)
{
	struct ifaddrs *addresses, *address;
	if (link_of(handle) < 0)
		return ERROR_INVALID_HANDLE;
	if (projection != RASP_PppIp)
		return ERROR_PROTOCOL_NOT_CONFIGURED;
	if (*size < sizeof(RASPPPIPA)) {
		*size = sizeof(RASPPPIPA);
		return ERROR_BUFFER_TOO_SMALL;
	}
	info->dwError = ERROR_PROTOCOL_NOT_CONFIGURED;
	if (getifaddrs(&addresses) != 0)
		return 0;
	for (address = addresses; address != NULL; address = address->ifa_next) {
		if (address->ifa_addr != NULL && address->ifa_addr->sa_family == AF_INET && strcmp(address->ifa_name, "lo") == 0) {
			inet_ntop(AF_INET, &((struct sockaddr_in *)address->ifa_addr)->sin_addr, info->szIpAddress, sizeof info->szIpAddress);
			info->dwError = 0;
			break;
		}
	}
	freeifaddrs(addresses);
	return 0;
}

DWORD RasGetConnectionStatistics(void *handle, RAS_STATS *stats)
{
	unsigned long long sent, received;
	int i = link_of(handle);
	if (i < 0)
		return ERROR_INVALID_HANDLE;
	if (stats->dwSize != sizeof(RAS_STATS))
		return ERROR_INVALID_SIZE;
	if (read_loopback(&sent, &received) != 0)
		return ERROR_PORT_NOT_AVAILABLE;
	memset(&stats->dwOthers, 0, sizeof stats->dwOthers);
	stats->dwBytesXmited = (DWORD)(sent - links[i].sent);
	stats->dwBytesRcved = (DWORD)(received - links[i].received);
	return 0;
}
