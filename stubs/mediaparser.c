/* Stand-in for the vendor's DllMediaParser.dll, so that DasherWrapper runs on Linux:
   VideoReaderH264 splits an H.264 Annex B buffer into its NAL units. */
#include <stddef.h>

void *VideoReaderH264(const unsigned char *buffer, int size, unsigned *nalOffSet,
                      unsigned *nalUnitSize, unsigned char *nalUnitFrameType)
{
    int i = 0, start = -1, end, n = 0;

    for (;;)
    {
        int startCode = i + 3 <= size && buffer[i] == 0 && buffer[i + 1] == 0 && buffer[i + 2] == 1;

        if (!startCode && i < size)
        {
            i++;
            continue;
        }
        if (start >= 0)
        {
            /* trailing zero bytes (and the first byte of a 4-byte start code) are not part of the unit */
            for (end = i; end > start && buffer[end - 1] == 0; end--)
                ;
            if (end > start)
            {
                nalOffSet[n] = start;
                nalUnitSize[n] = end - start;
                nalUnitFrameType[n] = buffer[start] & 0x1f;
                n++;
            }
        }
        if (i >= size)
            return (void *)(size_t)n;
        i += 3;
        start = i;
    }
}
