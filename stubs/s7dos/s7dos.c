/*
 * Stand-in for the SIMATIC S7DOS DLLs (s7otbxdx64.dll, s7epaapi64x.dll) of the maker, for machines without them.
 * It holds a few simulated stations in memory instead of reaching devices on the network, and reads and writes
 * the struct layouts of S7DosWrapper/S7DOSConst.cs. Built with gcc into the names .NET probes for on Linux.
 */
#include <stdint.h>
#include <string.h>

#define SUCCESS 0
#define FAIL 1
#define MAC_LEN 6
#define MAX_HANDLES 16
#define EMPTY_FILTER_REQ_BUFFER_SIZE 8
#define FILTER_TYPE_OF_STATION 0x01
#define FILTER_NAME_OF_STATION 0x02

#pragma pack(push, 1)
typedef struct { uint8_t length_of_mac; uint8_t reserved_1; uint8_t mac[MAC_LEN]; uint8_t count_of_filters; uint8_t reserved_2;
                 uint8_t length_of_filter_data; uint8_t type_of_filter; uint8_t filter_data[255]; } REQ_IDENTIFY;
typedef struct { uint8_t mac[MAC_LEN]; uint8_t length_type; uint8_t flags; uint8_t type_of_station[20]; uint8_t length_name;
                 uint8_t reserved2; uint8_t name_of_station[255]; uint8_t interfaces; uint8_t detailed_type; uint8_t detailed_type_data[4];
                 uint8_t ip[4]; uint8_t role; uint8_t node_info; } NODE;
typedef struct { uint16_t count_of_nodes; NODE node[]; } RES_IDENTIFY;
typedef struct { int32_t active; uint32_t ip; uint32_t mask; uint32_t router; } IPSTRUCT;
typedef struct { int32_t active; uint8_t rest[268]; } DHCPSTRUCT;
typedef struct { int32_t active; uint8_t rest[268]; } DNSSTRUCT;
typedef struct { uint8_t length_of_mac; uint8_t reserved_1; uint8_t mac[MAC_LEN]; uint8_t protocol; uint8_t modifier; } REQ_MAC;
typedef struct { uint8_t length_of_mac; uint8_t reserved_1; uint8_t mac[MAC_LEN]; uint8_t protocol; uint8_t remanent;
                 uint16_t length_of_ip; IPSTRUCT ip; uint16_t length_of_dhcp; DHCPSTRUCT dhcp; uint16_t length_of_dns; DNSSTRUCT dns; } REQ_SET_IE;
typedef struct { uint16_t length_of_ip; IPSTRUCT ip; uint16_t length_of_dhcp; DHCPSTRUCT dhcp; uint16_t length_of_dns; DNSSTRUCT dns; } RES_GET_IE;
typedef struct { uint8_t length_of_mac; uint8_t reserved_1; uint8_t mac[MAC_LEN]; uint8_t protocol; uint8_t remanent;
                 uint8_t length_of_name; uint8_t reserved_2; uint8_t name[255]; } REQ_SET_NAME;
typedef struct { uint8_t max_repeat; uint8_t reserved_1; uint8_t timeout; uint8_t reserved_2; uint8_t discover_time; uint8_t reserved_3; } REQ_NETWORK;
#pragma pack(pop)

typedef struct { uint8_t mac[MAC_LEN]; char name[256]; const char *type; uint8_t ip[4], mask[4], router[4]; } STATION;

static STATION stations[] = {
    { { 0x00, 0x1b, 0x1b, 0x40, 0x7c, 0x20 }, "plc-line1", "S7-1500", { 192, 168, 0, 10 }, { 255, 255, 255, 0 }, { 192, 168, 0, 1 } },
    { { 0x00, 0x1b, 0x1b, 0x40, 0x7c, 0x21 }, "hmi-line1", "HMI Smart Line", { 192, 168, 0, 20 }, { 255, 255, 255, 0 }, { 192, 168, 0, 1 } },
    { { 0x00, 0x1b, 0x1b, 0x40, 0x7c, 0x22 }, "plc-line2", "S7-1200", { 192, 168, 1, 10 }, { 255, 255, 255, 0 }, { 192, 168, 1, 1 } },
};
#define STATION_COUNT (int)(sizeof(stations) / sizeof(stations[0]))

static int handles[MAX_HANDLES];
static REQ_NETWORK network_param = { 3, 0, 2, 0, 5, 0 };

static int handle_index(void *hs7dos)
{
    intptr_t h = (intptr_t)hs7dos;
    return h >= 1 && h <= MAX_HANDLES && handles[h - 1] ? (int)h - 1 : -1;
}

static STATION *find_station(const uint8_t *mac)
{
    for (int i = 0; i < STATION_COUNT; i++)
        if (memcmp(stations[i].mac, mac, MAC_LEN) == 0)
            return &stations[i];
    return 0;
}

int32_t s7db_open(void *hwnd, void *dynmod, uint16_t openmode, void *db_name, void **hs7dos, void *info, uint16_t info_len)
{
    for (intptr_t i = 0; i < MAX_HANDLES; i++)
        if (!handles[i]) {
            handles[i] = 1;
            *hs7dos = (void *)(i + 1);
            return SUCCESS;
        }
    return FAIL;
}

int32_t s7db_close(void *hs7dos, void *hwnd, void *dynmod)
{
    int i = handle_index(hs7dos);
    if (i < 0)
        return FAIL;
    handles[i] = 0;
    return SUCCESS;
}

static int matches(const STATION *s, const REQ_IDENTIFY *req, uint32_t req_len)
{
    static const uint8_t all[MAC_LEN] = { 0xff, 0xff, 0xff, 0xff, 0xff, 0xff };
    if (req->length_of_mac == MAC_LEN && memcmp(req->mac, all, MAC_LEN) != 0 && memcmp(req->mac, s->mac, MAC_LEN) != 0)
        return 0;
    if (req_len <= EMPTY_FILTER_REQ_BUFFER_SIZE || req->count_of_filters == 0)
        return 1;
    const char *value = req->type_of_filter == FILTER_NAME_OF_STATION ? s->name
                      : req->type_of_filter == FILTER_TYPE_OF_STATION ? s->type : 0;
    return value && strlen(value) == req->length_of_filter_data && memcmp(value, req->filter_data, req->length_of_filter_data) == 0;
}

int32_t s7ie_Identify(void *hs7dos, void *hwnd, void *dynmod, int32_t flags, REQ_IDENTIFY *req, uint32_t req_len,
                      RES_IDENTIFY *res, uint32_t res_len, uint32_t *res_bytes)
{
    if (handle_index(hs7dos) < 0 || req_len < EMPTY_FILTER_REQ_BUFFER_SIZE || res_len < sizeof(RES_IDENTIFY))
        return FAIL;
    uint16_t count = 0;
    for (int i = 0; i < STATION_COUNT; i++) {
        const STATION *s = &stations[i];
        if (!matches(s, req, req_len))
            continue;
        if (sizeof(RES_IDENTIFY) + (count + 1) * sizeof(NODE) > res_len)
            return FAIL;
        NODE *n = &res->node[count++];
        memset(n, 0, sizeof(NODE));
        memcpy(n->mac, s->mac, MAC_LEN);
        n->length_type = (uint8_t)strlen(s->type);
        memcpy(n->type_of_station, s->type, n->length_type);
        n->length_name = (uint8_t)strlen(s->name);
        memcpy(n->name_of_station, s->name, n->length_name);
        n->interfaces = 1;
        memcpy(n->ip, s->ip, 4);
        n->role = 0x01;
        n->node_info = 0x02;
    }
    res->count_of_nodes = count;
    *res_bytes = sizeof(RES_IDENTIFY) + count * sizeof(NODE);
    return SUCCESS;
}

int32_t s7ie_SetNetworkParam(void *hs7dos, void *hwnd, void *dynmod, int32_t flags, REQ_NETWORK *req, int32_t req_len)
{
    if (handle_index(hs7dos) < 0 || req_len < (int32_t)sizeof(REQ_NETWORK))
        return FAIL;
    network_param = *req;
    return SUCCESS;
}

int32_t s7ie_GetIeParam(void *hs7dos, void *hwnd, void *dynmod, int32_t flags, REQ_MAC *req, int32_t req_len,
                        RES_GET_IE *res, int32_t res_len, int32_t *res_bytes)
{
    STATION *s = find_station(req->mac);
    if (handle_index(hs7dos) < 0 || !s || res_len < (int32_t)sizeof(RES_GET_IE))
        return FAIL;
    memset(res, 0, sizeof(RES_GET_IE));
    res->length_of_ip = sizeof(IPSTRUCT);
    res->ip.active = 1;
    memcpy(&res->ip.ip, s->ip, 4);
    memcpy(&res->ip.mask, s->mask, 4);
    memcpy(&res->ip.router, s->router, 4);
    *res_bytes = sizeof(RES_GET_IE);
    return SUCCESS;
}

int32_t s7ie_SetIeParam(void *hs7dos, void *hwnd, void *dynmod, int32_t flags, REQ_SET_IE *req, int32_t req_len)
{
    STATION *s = find_station(req->mac);
    if (handle_index(hs7dos) < 0 || !s || req->length_of_ip < sizeof(IPSTRUCT))
        return FAIL;
    memcpy(s->ip, &req->ip.ip, 4);
    memcpy(s->mask, &req->ip.mask, 4);
    memcpy(s->router, &req->ip.router, 4);
    return SUCCESS;
}

int32_t s7ie_ShowLocation(void *hs7dos, void *hwnd, void *dynmod, int32_t flags, REQ_MAC *req, int32_t req_len)
{
    return handle_index(hs7dos) < 0 || !find_station(req->mac) ? FAIL : SUCCESS;
}

int32_t s7ie_SetNameOfStation(void *hs7dos, void *hwnd, void *dynmod, int32_t flags, REQ_SET_NAME *req, int32_t req_len)
{
    STATION *s = find_station(req->mac);
    if (handle_index(hs7dos) < 0 || !s)
        return FAIL;
    memcpy(s->name, req->name, req->length_of_name);
    s->name[req->length_of_name] = 0;
    return SUCCESS;
}

/* s7epaapi64x: logical devices, strings in UTF-16 */
typedef struct { const char *name, *device_id, *hardware_id, *cp_type; } LOG_DEVICE;

static const LOG_DEVICE log_devices[] = {
    { "TCPIP.1", "PCI\\VEN_8086&DEV_15B8", "eth0", "TCPIP|Auto" },
    { "ISO.1", "PCI\\VEN_8086&DEV_15B8", "eth0", "SNTIE" },
};
#define LOG_DEVICE_COUNT (int)(sizeof(log_devices) / sizeof(log_devices[0]))

static void to_ascii(const uint16_t *in, char *out, int size)
{
    int i = 0;
    for (; in && in[i] && i < size - 1; i++)
        out[i] = (char)in[i];
    out[i] = 0;
}

static int32_t to_utf16(const char *in, uint16_t *out, int32_t *cb)
{
    int32_t len = (int32_t)strlen(in);
    if (len > *cb)
        return FAIL;
    for (int32_t i = 0; i <= len; i++)
        out[i] = (uint8_t)in[i];
    *cb = len;
    return SUCCESS;
}

static int has_net_type(const char *cp_type, const char *net_type)
{
    char types[64];
    strncpy(types, cp_type, sizeof(types) - 1);
    types[sizeof(types) - 1] = 0;
    for (char *t = strtok(types, " |"); t; t = strtok(0, " |"))
        if (strcmp(t, net_type) == 0)
            return 1;
    return 0;
}

int32_t LogDeviceGetEnum(const uint16_t *net_type_name, int32_t index, uint16_t *log_device_name, int32_t *cb)
{
    char net_type[64];
    to_ascii(net_type_name, net_type, sizeof(net_type));
    for (int i = 0, n = 0; i < LOG_DEVICE_COUNT; i++)
        if (has_net_type(log_devices[i].cp_type, net_type) && n++ == index)
            return to_utf16(log_devices[i].name, log_device_name, cb);
    return FAIL;
}

int32_t LogDeviceGetValue(const uint16_t *log_device_name, const uint16_t *parameter_name, uint16_t *value, int32_t *cb)
{
    char name[64], parameter[64];
    to_ascii(log_device_name, name, sizeof(name));
    to_ascii(parameter_name, parameter, sizeof(parameter));
    for (int i = 0; i < LOG_DEVICE_COUNT; i++) {
        const LOG_DEVICE *d = &log_devices[i];
        if (strcmp(d->name, name) != 0)
            continue;
        const char *v = strcmp(parameter, "DeviceID") == 0 ? d->device_id
                      : strcmp(parameter, "HardwareID") == 0 ? d->hardware_id
                      : strcmp(parameter, "CP_TYPE") == 0 ? d->cp_type : 0;
        return v ? to_utf16(v, value, cb) : FAIL;
    }
    return FAIL;
}
