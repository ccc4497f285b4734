/*
 * Stand-in for Futronic's scan library, ftrScanAPI, which can't be had here: only the calls
 * Futronic makes. The finger on the reader is the binary PGM (P5) image that FUTRONIC_FINGER
 * names, read when the device opens; unset or unreadable means no reader connected. Every frame
 * is that image.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct __attribute__((packed))
{
    int nWidth;
    int nHeight;
    int nImageSize;
} FTRSCAN_IMAGE_SIZE;

typedef struct
{
    FTRSCAN_IMAGE_SIZE size;
    unsigned char *pixels;
} device_t;

void *ftrScanOpenDevice(void)
{
    const char *name = getenv("FUTRONIC_FINGER");
    FILE *file = name ? fopen(name, "rb") : NULL;
    device_t *device = NULL;
    int width, height, maxval;

    if (!file)
        return NULL;
    if (fscanf(file, "P5 %d %d %d", &width, &height, &maxval) == 3 && fgetc(file) != EOF
        && width > 0 && height > 0 && maxval < 256)
    {
        device = calloc(1, sizeof(device_t));
        device->size.nWidth = width;
        device->size.nHeight = height;
        device->size.nImageSize = width * height;
        device->pixels = malloc(width * height);
        if (fread(device->pixels, 1, width * height, file) != (size_t)(width * height))
        {
            free(device->pixels);
            free(device);
            device = NULL;
        }
    }
    fclose(file);
    return device;
}

void ftrScanCloseDevice(void *ftrHandle)
{
    device_t *device = ftrHandle;
    if (device)
    {
        free(device->pixels);
        free(device);
    }
}

int ftrScanGetImageSize(void *ftrHandle, FTRSCAN_IMAGE_SIZE *pImageSize)
{
    device_t *device = ftrHandle;
    if (!device || !pImageSize)
        return 0;
    *pImageSize = device->size;
    return 1;
}

int ftrScanGetFrame(void *ftrHandle, void *pBuffer, void *pFrameParameters)
{
    device_t *device = ftrHandle;
    if (!device || !pBuffer)
        return 0;
    /* A frame takes about as long as the reader's exposure. */
    usleep(100000);
    memcpy(pBuffer, device->pixels, device->size.nImageSize);
    return 1;
}
