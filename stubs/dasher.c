/* Stand-in for the vendor's DllDasher.dll (DASH segmenter), so that DasherWrapper runs on Linux.
   It cuts the H.264 NAL units it is given into segments of segmentDuration ms, each closed at an IDR
   picture, and writes them as raw H.264 (Annex B) files <root>/<segmentPrefix>_<n>.264 keeping the
   last segmentRetentionWindow files: no fMP4 segments and no MPD. Structs follow DasherWrapper's. */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define DASHER_VERSION 0.1

enum { DASHER_ERROR_INVALID_PARAMS = -128, DASHER_ERROR_NO_MEMORY = -127, DASHER_ERROR_PREFIX = -117,
       DASHER_ERROR = -1, DASHER_OK = 0 };
enum { GENERIC_OK = 0, FRAME_STARTED = 2, MEDIA_SEGMENT_FINISHED = 3 };
enum { GET_VERSION = 0 };

typedef struct
{
    int logLevel, mediaSupport, containerType;
    char rootDirPrefix[128];
    void *fileOps[8];
    void *memOps[2];
    unsigned sizeOfGOP, fps, segmentDuration, segmentRetentionWindow;
    char segmentPrefix[32];
    unsigned averageBitrate, maxBitrate;
    unsigned short width, height;
    unsigned framesPerSegment;
    char audioFilePrefix[32];
    unsigned audiotRetentionWindow;
} dasher_create_params_t;

typedef struct
{
    int cmdID, segmentFinishMode;
    unsigned segmentDurationMs, numberOfGOPs, GOPsize, fpsTimes1000, bitrate;
    void *customData;
    unsigned customDataLength;
} dasher_command_params_t;

typedef struct
{
    double version;
    unsigned outputBufferSize, segmentDuration;
} dasher_command_status_t;

typedef struct
{
    unsigned char *bufferPointer;
    unsigned bufferSize, dataSize;
    int dataType;
} dasher_buffer_t;

typedef struct
{
    unsigned dashStatusCode;
    int mediaStatus;
    unsigned sequenceNumber, numberOfFrames, mediaSize, videoSegmentDuration;
} dasher_output_args_t;

typedef struct
{
    char root[129], prefix[33];
    unsigned fps, segmentDuration, retention;
    FILE *segment;                 /* the open segment, NULL when none is open */
    unsigned number, frames, size; /* its sequence number, pictures and bytes */
    unsigned char *held;           /* non-VCL units waiting for the next picture, as Annex B */
    size_t heldSize;
} dasher_t;

static const unsigned char startCode[4] = { 0, 0, 0, 1 };

static void segment_path(const dasher_t *d, unsigned number, char *path, size_t size)
{
    snprintf(path, size, "%s%s%s_%u.264", d->root, d->root[0] ? "/" : "", d->prefix, number);
}

static unsigned duration(const dasher_t *d)
{
    return d->frames * 1000 / d->fps;
}

int dasher_create(dasher_create_params_t params, dasher_t **handle)
{
    dasher_t *d = calloc(1, sizeof *d);

    if (!d)
        return DASHER_ERROR_NO_MEMORY;
    memcpy(d->root, params.rootDirPrefix, sizeof params.rootDirPrefix);
    memcpy(d->prefix, params.segmentPrefix, sizeof params.segmentPrefix);
    if (d->root[0] && mkdir(d->root, 0755) != 0 && errno != EEXIST)
    {
        free(d);
        return DASHER_ERROR_PREFIX;
    }
    d->fps = params.fps;
    d->segmentDuration = params.segmentDuration;
    d->retention = params.segmentRetentionWindow;
    *handle = d;
    return DASHER_OK;
}

int dasher_control(dasher_t *d, dasher_command_params_t *params, dasher_command_status_t *status)
{
    if (!d || !params || !status)
        return DASHER_ERROR;
    if (params->cmdID != GET_VERSION)
        return DASHER_ERROR_INVALID_PARAMS;
    status->version = DASHER_VERSION;
    return DASHER_OK;
}

/* One NAL unit a call, without start code. */
int dasher_process(dasher_t *d, dasher_buffer_t *input, void *inputArgs /* time stamps: unused by a video-only stand-in */, dasher_output_args_t *output)
{
    const unsigned char *unit = input->bufferPointer;
    unsigned size = input->dataSize, type = unit[0] & 0x1f;
    int picture = type >= 1 && type <= 5 && size > 1 && (unit[1] & 0x80);
    char path[200];

    output->dashStatusCode = DASHER_OK;
    output->mediaStatus = picture ? FRAME_STARTED : GENERIC_OK;
    if (picture && type == 5 && d->segment && duration(d) >= d->segmentDuration)
    {
        /* close the segment; the caller hands this unit in again */
        fclose(d->segment);
        d->segment = NULL;
        output->mediaStatus = MEDIA_SEGMENT_FINISHED;
    }
    else if (type < 1 || type > 5)
    {
        d->held = realloc(d->held, d->heldSize + 4 + size);
        memcpy(d->held + d->heldSize, startCode, 4);
        memcpy(d->held + d->heldSize + 4, unit, size);
        d->heldSize += 4 + size;
    }
    else
    {
        if (picture && !d->segment)
        {
            segment_path(d, ++d->number, path, sizeof path);
            if (!(d->segment = fopen(path, "wb")))
                return DASHER_ERROR;
            d->frames = d->size = 0;
            if (d->number > d->retention)
            {
                segment_path(d, d->number - d->retention, path, sizeof path);
                remove(path);
            }
        }
        if (d->segment)
        {
            if (picture)
            {
                fwrite(d->held, 1, d->heldSize, d->segment);
                d->size += d->heldSize;
                d->heldSize = 0;
                d->frames++;
            }
            fwrite(startCode, 1, 4, d->segment);
            fwrite(unit, 1, size, d->segment);
            d->size += 4 + size;
            fflush(d->segment);
        }
    }
    output->sequenceNumber = d->number;
    output->numberOfFrames = d->frames;
    output->mediaSize = d->size;
    output->videoSegmentDuration = duration(d);
    return DASHER_OK;
}

int dasher_destroy(dasher_t *d)
{
    if (d->segment)
        fclose(d->segment);
    free(d->held);
    free(d);
    return DASHER_OK;
}
