/* Stand-in for libusb-1.0 and the devices on its bus, for machines with no USB device attached.
 * It is not libusb: it exports only the calls that libFileIO imports, with the structures laid out
 * as libFileIO's structs declare them, and one more call for tests, usbstub_plug.
 * Its bus holds a root hub and some loopback devices (one unless usbstub_plug says otherwise):
 * what is written to bulk OUT 0x01 is queued and read back from bulk IN 0x81.
 * A device's interface is claimed by one handle at a time. */
#include <stdlib.h>
#include <string.h>

#define ERROR_INVALID_PARAM -2
#define ERROR_NO_DEVICE -4
#define ERROR_NOT_FOUND -5
#define ERROR_BUSY -6
#define ERROR_TIMEOUT -7
#define MAX_LOOPBACKS 8

struct device_descriptor {
    unsigned char length, type;
    unsigned short usb;
    unsigned char device_class, subclass, protocol, max_packet_size0;
    unsigned short vendor, product, device;
    unsigned char manufacturer, product_name, serial_number, num_configurations;
};

struct endpoint_descriptor {
    unsigned char length, type, address, attributes;
    unsigned short max_packet_size;
    unsigned char interval, refresh, synch_address;
    const unsigned char *extra;
    int extra_length;
};

struct interface_descriptor {
    unsigned char length, type, number, alternate_setting, num_endpoints;
    unsigned char interface_class, subclass, protocol, name;
    const struct endpoint_descriptor *endpoint;
    const unsigned char *extra;
    int extra_length;
};

struct interface {
    const struct interface_descriptor *altsetting;
    int num_altsetting;
};

struct config_descriptor {
    unsigned char length, type;
    unsigned short total_length;
    unsigned char num_interfaces, value, name, attributes, max_power;
    const struct interface *interface;
    const unsigned char *extra;
    int extra_length;
};

static const struct endpoint_descriptor hub_endpoints[] = {{7, 5, 0x81, 3, 4, 12}};
static const struct interface_descriptor hub_altsetting = {9, 4, 0, 0, 1, 9, 0, 0, 0, hub_endpoints};
static const struct interface hub_interface = {&hub_altsetting, 1};
static const struct config_descriptor hub_config = {9, 2, 25, 1, 1, 0, 0xe0, 0, &hub_interface};
static const struct device_descriptor hub_descriptor = {18, 1, 0x200, 9, 0, 1, 64, 0x1d6b, 2, 0x100, 0, 0, 0, 1};

static const struct endpoint_descriptor loopback_endpoints[] = {{7, 5, 0x01, 2, 512}, {7, 5, 0x81, 2, 512}};
static const struct interface_descriptor loopback_altsetting = {9, 4, 0, 0, 2, 0xff, 0, 0, 0, loopback_endpoints};
static const struct interface loopback_interface = {&loopback_altsetting, 1};
static const struct config_descriptor loopback_config = {9, 2, 32, 1, 1, 0, 0x80, 50, &loopback_interface};
static const struct device_descriptor loopback_descriptor = {18, 1, 0x200, 0, 0, 0, 64, 0x1234, 0x5678, 0x100, 0, 0, 0, 1};

struct handle;

struct device {
    unsigned char *queue, *control;
    int queued, control_length;
    struct handle *claimer;
};

struct handle {
    struct device *device;
};

static struct device bus[1 + MAX_LOOPBACKS]; /* bus[0] is the hub, the others loopbacks */
static int plugged = 1;
#define NUMBER(dev) ((int)((dev) - bus))
static int context;

void usbstub_plug(int n)
{
    for (int i = 0; i <= MAX_LOOPBACKS; i++) {
        bus[i].queued = bus[i].control_length = 0;
        bus[i].claimer = NULL;
    }
    plugged = n < 0 ? 0 : n > MAX_LOOPBACKS ? MAX_LOOPBACKS : n;
}

int libusb_init(void **ctx)
{
    if (ctx)
        *ctx = &context;
    return 0;
}

int libusb_set_option(void *ctx, int option, ...)
{
    return option >= 0 && option <= 2 ? 0 : ERROR_INVALID_PARAM;
}

long libusb_get_device_list(void *ctx, struct device ***list)
{
    int count = 1 + plugged;
    *list = calloc(count + 1, sizeof(struct device *));
    for (int i = 0; i < count; i++)
        (*list)[i] = &bus[i];
    return count;
}

void libusb_unref_device(struct device *dev)
{
}

void libusb_free_device_list(struct device **list, int unref)
{
    free(list);
}

int libusb_get_device_descriptor(struct device *dev, struct device_descriptor *descriptor)
{
    *descriptor = NUMBER(dev) ? loopback_descriptor : hub_descriptor;
    return 0;
}

int libusb_get_config_descriptor(struct device *dev, unsigned char index, const struct config_descriptor **config)
{
    if (index != 0)
        return ERROR_NOT_FOUND;
    *config = NUMBER(dev) ? &loopback_config : &hub_config;
    return 0;
}

int libusb_open(struct device *dev, struct handle **handle)
{
    if (NUMBER(dev) > plugged)
        return ERROR_NO_DEVICE;
    *handle = calloc(1, sizeof(struct handle));
    (*handle)->device = dev;
    return 0;
}

void libusb_close(struct handle *handle)
{
    if (handle->device->claimer == handle)
        handle->device->claimer = NULL;
    free(handle);
}

int libusb_claim_interface(struct handle *handle, int number)
{
    if (number != 0)
        return ERROR_NOT_FOUND;
    if (handle->device->claimer && handle->device->claimer != handle)
        return ERROR_BUSY;
    handle->device->claimer = handle;
    return 0;
}

int libusb_release_interface(struct handle *handle, int number)
{
    if (number != 0 || handle->device->claimer != handle)
        return ERROR_NOT_FOUND;
    handle->device->claimer = NULL;
    return 0;
}

int libusb_reset_device(struct handle *handle)
{
    if (NUMBER(handle->device) > plugged)
        return ERROR_NO_DEVICE;
    handle->device->queued = 0;
    return 0;
}

int libusb_control_transfer(struct handle *handle, unsigned char request_type, unsigned char request,
                            unsigned short value, unsigned short index, unsigned char *data, unsigned short length,
                            unsigned int timeout)
{
    struct device *dev = handle->device;
    if (NUMBER(dev) > plugged)
        return ERROR_NO_DEVICE;
    if (request_type & 0x80) {
        int n = length < dev->control_length ? length : dev->control_length;
        memcpy(data, dev->control, n);
        return n;
    }
    dev->control = realloc(dev->control, length);
    memcpy(dev->control, data, length);
    dev->control_length = length;
    return length;
}

int libusb_bulk_transfer(struct handle *handle, unsigned char endpoint, unsigned char *data, int length,
                         int *transferred, unsigned int timeout)
{
    struct device *dev = handle->device;
    *transferred = 0;
    if (NUMBER(dev) > plugged)
        return ERROR_NO_DEVICE;
    if (!NUMBER(dev) || dev->claimer != handle || (endpoint & 0x7f) != 1)
        return ERROR_NOT_FOUND;
    if (endpoint == 0x01) {
        dev->queue = realloc(dev->queue, dev->queued + length);
        memcpy(dev->queue + dev->queued, data, length);
        dev->queued += length;
    } else {
        if (dev->queued == 0)
            return ERROR_TIMEOUT;
        length = length < dev->queued ? length : dev->queued;
        memcpy(data, dev->queue, length);
        memmove(dev->queue, dev->queue + length, dev->queued - length);
        dev->queued -= length;
    }
    *transferred = length;
    return 0;
}
