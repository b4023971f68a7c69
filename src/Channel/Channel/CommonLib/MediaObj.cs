/*
 * Plain data that carries input to the wrapper: a MediaObj holds a list of frames, and VideoFrame
 * adds the picture size, frame rate, GOP length and codec to the bytes and timestamp.
 */
using System;
using System.Collections.Generic;

namespace CommonLib
{
    public enum CODEC_TYPE
    {
        MEDIA_CODEC_SVAC_VIDEO = 0,
    };

    public class BaseFrame
    {
        public byte[] m_btFrame;
        public int nLength;
        public uint m_nTimeStamp;
    }

    public class VideoFrame : BaseFrame
    {
        public int m_nIGroupCount;
        public int m_nFrameRate;
        public int m_nWidth;
        public int m_nHeight;
        public CODEC_TYPE m_nCodecType;
    }

    public class MediaObj
    {
        public List<BaseFrame> m_lstFrame = new List<BaseFrame>();
    }
}
