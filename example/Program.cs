/*
 * Reads an H.264 Annex B file, cuts it into access units and hands each one to DasherWrapper as a
 * single VideoFrame, pausing between frames to pace the input like a live source. Timestamps come
 * from the frame index and fps. The trace listener and SetRootDirPrefix are set up before the
 * first InputMedia. GetVersion is queried once, after the first frame. After each frame,
 * IsSegmentFinished is polled, and a line is printed only when it turns from false to true.
 * Destroy is called after the last frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib;
using DllDasherWrapper;

namespace Example
{
    // Feeds an H.264 Annex B file to DasherWrapper frame by frame, as a live source would.
    class Program
    {
        // Cuts the stream into access units: a new one starts at an AUD, SEI, SPS or PPS, or at a
        // picture's first slice, once the current one holds a slice.
        static List<byte[]> AccessUnits(byte[] data)
        {
            var frames = new List<byte[]>();
            int frameStart = 0;
            bool hasSlice = false;

            // The bound keeps data[i + 3], the NAL header byte after a 00 00 01 start code, inside
            // the array.
            for (int i = 0; i + 3 < data.Length; i++)
            {
                if (data[i] != 0 || data[i + 1] != 0 || data[i + 2] != 1)
                {
                    continue;
                }
                // The low five bits of the header are the NAL unit type; types 1 to 5 are coded
                // slices.
                int type = data[i + 3] & 0x1f;
                bool slice = type >= 1 && type <= 5;
                // first_mb_in_slice is the slice header's first field, and its value 0 codes as a
                // single 1 bit, so a set top bit marks a picture's first slice.
                bool firstSlice = slice && i + 4 < data.Length && (data[i + 4] & 0x80) != 0;
                // A zero just before 00 00 01 is the front of a four-byte start code, so the cut
                // moves back one byte and the whole code opens the new unit; for example, 00 00 00
                // 01 found at i = 1 gives start = 0.
                int start = i > 0 && data[i - 1] == 0 ? i - 1 : i;

                // Types 6 to 9 are SEI, SPS, PPS and AUD. They cut only after a slice has been
                // seen, so parameter sets in front of the first slice stay with it.
                if (hasSlice && (firstSlice || (type >= 6 && type <= 9)))
                {
                    frames.Add(data.Skip(frameStart).Take(start - frameStart).ToArray());
                    frameStart = start;
                    hasSlice = false;
                }
                hasSlice |= slice;
                // Together with the loop's i++, this moves i to the NAL header byte, three past
                // the start code's first zero.
                i += 2;
            }
            // The tail is always added, so an empty input yields one empty frame.
            frames.Add(data.Skip(frameStart).ToArray());
            return frames;
        }

        static int Main(string[] args)
        {
            if (args.Length != 6)
            {
                Console.Error.WriteLine("usage: mono Example.exe <input.264> <output folder> <width> <height> <fps> <gop>");
                return 1;
            }
            int width = int.Parse(args[2]), height = int.Parse(args[3]), fps = int.Parse(args[4]), gop = int.Parse(args[5]);
            List<byte[]> frames = AccessUnits(File.ReadAllBytes(args[0]));
            var wrapper = new DasherWrapper();
            bool finished = false;
            uint duration = 0;
            double version = 0;

            Trace.Listeners.Add(new ConsoleTraceListener());
            wrapper.SetRootDirPrefix(args[1]);
            for (int n = 0; n < frames.Count; n++)
            {
                var media = new MediaObj();
                // The timestamp is in milliseconds, using integer division; at 25 fps, frame 3
                // gets 3 * 1000 / 25 = 120.
                media.m_lstFrame.Add(new VideoFrame { m_btFrame = frames[n], nLength = frames[n].Length, m_nTimeStamp = (uint)(n * 1000 / fps),
                                                      m_nCodecType = CODEC_TYPE.MEDIA_CODEC_SVAC_VIDEO, m_nWidth = width, m_nHeight = height,
                                                      m_nFrameRate = fps, m_nIGroupCount = gop });
                wrapper.InputMedia(media);
                if (n == 0)
                {
                    Console.WriteLine("GetVersion: " + wrapper.GetVersion(ref version) + ", version " + version);
                }
                // The pause is one frame interval, for example 40 ms at 25 fps.
                Thread.Sleep(1000 / fps);

                bool finishedNow = wrapper.IsSegmentFinished(ref duration);
                // Printing only on the rising edge gives one line per closed segment, even while
                // the flag stays set across several polls.
                if (finishedNow && !finished)
                {
                    Console.WriteLine("frame " + n + ": segment finished, " + duration + " ms");
                }
                finished = finishedNow;
            }
            Console.WriteLine(frames.Count + " frames in; Destroy: " + wrapper.Destroy());
            return 0;
        }
    }
}
