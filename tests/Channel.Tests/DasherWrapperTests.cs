/*
 * xUnit tests that drive DasherWrapper with small synthetic H.264 frames. FrameData builds the
 * bytes, Frame wraps them in a MediaObj, and each test writes into its own fresh temporary root.
 * Segment files appear asynchronously, so the checks poll through WaitFor with a ten-second
 * deadline, and Input also requires each InputMedia call to return within a second. Together, the
 * tests expect one segment file per GOP, numbered from 1, a finished-segment flag with its
 * duration, and input that starts over after Destroy. They also expect invalid or foreign frames
 * to be dropped and only the last five segment files to be kept.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CommonLib;
using DllDasherWrapper;
using Xunit;
using static DllDasherWrapper.DasherWrapper;

namespace Channel.Tests
{
    public class DasherWrapperTests
    {
        static readonly byte[] StartCode = { 0, 0, 0, 1 };
        static readonly byte[] Sps = { 0x67, 0x42, 0xc0, 0x0a, 0xd9 };
        static readonly byte[] Pps = { 0x68, 0xce, 0x3c, 0x80 };

        // Frame n of a stream with the given GOP: SPS, PPS and an IDR slice at the start of a GOP, else a P slice.
        // Its last byte tells the frames apart.
        static byte[] FrameData(int n, int gop = 5)
        {
            // With gop 5, frames 0, 5 and 10 are IDR frames (header 0x65, type 5) preceded by an
            // SPS and a PPS, and the others are P slices (0x41, type 1). The last byte is n + 1
            // and wraps past 255.
            var units = n % gop == 0
                ? new[] { Sps, Pps, new byte[] { 0x65, 0x88, 0x84, (byte)(n + 1) } }
                : new[] { new byte[] { 0x41, 0x9a, 0x02, (byte)(n + 1) } };
            // Each unit gets a four-byte start code, so an IDR frame is 9 + 8 + 8 = 25 bytes and a
            // P frame is 8.
            return units.SelectMany(unit => StartCode.Concat(unit)).ToArray();
        }

        // Hands the frame in as a live source would, which can't wait long on the processing thread.
        static void Input(DasherWrapper wrapper, MediaObj frame)
        {
            var clock = Stopwatch.StartNew();
            wrapper.InputMedia(frame);
            Assert.True(clock.ElapsedMilliseconds < 1000, "InputMedia waited " + clock.ElapsedMilliseconds + " ms");
        }

        /// <summary>
        /// The defaults of 5 fps and a GOP of 5 make each GOP last 1000 ms, which is the duration
        /// the IsSegmentFinished test expects.
        /// </summary>
        static MediaObj Frame(byte[] data, int fps = 5, int gop = 5, CODEC_TYPE codec = CODEC_TYPE.MEDIA_CODEC_SVAC_VIDEO)
        {
            var media = new MediaObj();
            media.m_lstFrame.Add(new VideoFrame { m_btFrame = data, nLength = data.Length, m_nFrameRate = fps, m_nIGroupCount = gop,
                                                  m_nWidth = 16, m_nHeight = 16, m_nCodecType = codec });
            return media;
        }

        static string NewRoot()
        {
            // Only the path is made here; FramesBeforeTheFirstValidOneAreDropped relies on the
            // folder not existing until the wrapper creates it.
            return Path.Combine(Path.GetTempPath(), "dasher-test-" + Guid.NewGuid().ToString("N"));
        }

        static DasherWrapper NewWrapper(string root)
        {
            var wrapper = new DasherWrapper();
            wrapper.SetRootDirPrefix(root);
            return wrapper;
        }

        static void WaitFor(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            // The condition is polled every 20 ms. The final Assert evaluates it once more, so a
            // condition that turns true right at the deadline still passes.
            while (!condition() && clock.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(20);
            }
            Assert.True(condition(), "timed out");
        }

        static byte[] ReadSegment(string root, int number)
        {
            string path = Path.Combine(root, "segment_" + number + ".264");
            // A file that does not exist yet reads as empty, so WaitFor keeps polling instead of
            // throwing.
            return File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
        }

        // Waits until the segment file has the expected length, then checks its bytes.
        static void AssertSegment(string root, int number, byte[] expected)
        {
            // Waiting for at least the expected length and then comparing for equality makes a
            // file with extra bytes fail rather than hang.
            WaitFor(() => ReadSegment(root, number).Length >= expected.Length);
            Assert.Equal(expected, ReadSegment(root, number));
        }

        [Fact]
        public void DestroyAndGetVersionBeforeAnyInputReturnError()
        {
            var wrapper = new DasherWrapper();
            double version = 0;

            Assert.Equal(DASHER_STATUS_T.DASHER_ERROR, wrapper.GetVersion(ref version));
            Assert.Equal(DASHER_STATUS_T.DASHER_ERROR, wrapper.Destroy());
        }

        [Fact]
        public void SetRootDirPrefixMakesTheFolderThatHoldsTheSegments()
        {
            string root = NewRoot();
            var wrapper = NewWrapper(root);

            Input(wrapper, Frame(FrameData(0)));

            AssertSegment(root, 1, FrameData(0));
        }

        [Fact]
        public void InputMediaCutsThreeGopsIntoSegmentsOfTheirFrames()
        {
            string root = NewRoot();
            var wrapper = NewWrapper(root);

            for (int n = 0; n < 15; n++)
            {
                Input(wrapper, Frame(FrameData(n)));
            }

            for (int segment = 0; segment < 3; segment++)
            {
                // Segment k must hold frames 5k to 5k + 4. The third segment is checked even
                // though no later IDR closes it, so frames are expected on disk as they arrive.
                AssertSegment(root, segment + 1, Enumerable.Range(segment * 5, 5).SelectMany(n => FrameData(n)).ToArray());
            }
            // Names are compared sorted, and exactly these three files may exist in the root.
            Assert.Equal(new[] { "segment_1.264", "segment_2.264", "segment_3.264" },
                         Directory.GetFiles(root).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void IsSegmentFinishedReportsTheDurationOnlyAfterTheFrameThatClosedASegment()
        {
            string root = NewRoot();
            var wrapper = NewWrapper(root);
            uint duration = 0;

            for (int n = 0; n < 5; n++)
            {
                Input(wrapper, Frame(FrameData(n)));
            }
            AssertSegment(root, 1, Enumerable.Range(0, 5).SelectMany(n => FrameData(n)).ToArray());
            // Segment 1 already holds all five frames, but it is not reported as finished until
            // the next IDR arrives.
            Assert.False(wrapper.IsSegmentFinished(ref duration));

            Input(wrapper, Frame(FrameData(5)));
            WaitFor(() => wrapper.IsSegmentFinished(ref duration));
            // Five frames at 5 fps give 1000 ms.
            Assert.Equal(1000u, duration);

            Input(wrapper, Frame(FrameData(6)));
            // The flag is expected to clear after the next frame.
            WaitFor(() => !wrapper.IsSegmentFinished(ref duration));
        }

        [Fact]
        public void GetVersionReturnsTheDashersVersionOnceItExists()
        {
            var wrapper = NewWrapper(NewRoot());
            double version = 0;

            Input(wrapper, Frame(FrameData(0)));

            Assert.Equal(DASHER_STATUS_T.DASHER_OK, wrapper.GetVersion(ref version));
            Assert.Equal(0.1, version);
        }

        [Fact]
        public void DestroyKeepsTheOpenSegmentAndInputMediaThenStartsAfresh()
        {
            string root = NewRoot(), secondRoot = NewRoot();
            var wrapper = NewWrapper(root);
            byte[] frames = FrameData(0).Concat(FrameData(1)).ToArray();

            Input(wrapper, Frame(FrameData(0)));
            Input(wrapper, Frame(FrameData(1)));
            AssertSegment(root, 1, frames);

            var clock = Stopwatch.StartNew();
            Assert.Equal(DASHER_STATUS_T.DASHER_OK, wrapper.Destroy());
            // Destroy must return within 2 s and leave the open segment's bytes as they were.
            Assert.True(clock.ElapsedMilliseconds < 2000, "Destroy waited " + clock.ElapsedMilliseconds + " ms");
            Assert.Equal(frames, ReadSegment(root, 1));

            wrapper.SetRootDirPrefix(secondRoot);
            // Frame 5 is an IDR frame; after Destroy, a new root and new input are expected to
            // create a new dasher that numbers its files from 1 again.
            Input(wrapper, Frame(FrameData(5)));
            AssertSegment(secondRoot, 1, FrameData(5));
            Assert.Equal(DASHER_STATUS_T.DASHER_OK, wrapper.Destroy());
            // With nothing left to destroy, a second Destroy reports an error.
            Assert.Equal(DASHER_STATUS_T.DASHER_ERROR, wrapper.Destroy());
        }

        class LineListener : TraceListener
        {
            public readonly List<string> Lines = new List<string>();
            public override void Write(string message) { }
            /// <summary>
            /// The lock guards against lines written from the wrapper's own threads; Write is
            /// ignored because only whole lines are checked.
            /// </summary>
            public override void WriteLine(string message) { lock (Lines) Lines.Add(message); }
        }

        [Fact]
        public void LogShowsTheInputInfoAndTheDashersCreateError()
        {
            var wrapper = NewWrapper(NewRoot());
            var listener = new LineListener();
            double version = 0;

            Input(wrapper, Frame(FrameData(0)));
            wrapper.Destroy();
            // GetTempFileName creates a regular file, so a folder under it cannot be created, and
            // the dasher's Create is expected to fail.
            wrapper.SetRootDirPrefix(Path.Combine(Path.GetTempFileName(), "root"));
            // On Linux, each entry under /proc/self/task is one thread of this process; the count
            // taken here is compared after ten frames, which must add fewer than five threads.
            int threads = Directory.GetDirectories("/proc/self/task").Length;
            Trace.Listeners.Add(listener);
            try
            {
                for (int n = 0; n < 10; n++)
                {
                    Input(wrapper, Frame(FrameData(n)));
                }
                // This gives background work time to write its log lines before the listener is
                // removed.
                Thread.Sleep(500);
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }

            Assert.Contains("[INFO] InputMedia Info WIDTH[16] HEIGHT[16] FPS[5] GOP[5]", listener.Lines);
            Assert.Contains("[ERROR] Create() : dasher create fail, errCode [DASHER_ERROR_PREFIX]", listener.Lines);
            Assert.DoesNotContain(listener.Lines, line => line.StartsWith("[EXCEPTION]"));
            Assert.True(Directory.GetDirectories("/proc/self/task").Length - threads < 5, "a thread started for each frame");
            Assert.Equal(DASHER_STATUS_T.DASHER_ERROR, wrapper.GetVersion(ref version));
        }

        [Fact]
        public void FramesBeforeTheFirstValidOneAreDropped()
        {
            string root = NewRoot();
            var wrapper = NewWrapper(root);
            double version = 0;

            // Frame rate 0 makes the first frame invalid, so no dasher and no folder are expected.
            Input(wrapper, Frame(FrameData(0), fps: 0));
            Assert.Equal(DASHER_STATUS_T.DASHER_ERROR, wrapper.GetVersion(ref version));
            Assert.False(Directory.Exists(root));

            Input(wrapper, Frame(FrameData(5)));
            // The next valid frame, an IDR, becomes the first frame of segment 1.
            AssertSegment(root, 1, FrameData(5));
        }

        [Fact]
        public void FramesOverTheInputBufferAndOfAnotherCodecAreSkipped()
        {
            string root = NewRoot();
            var wrapper = NewWrapper(root);
            // A P frame padded with 128 KiB of zeros.
            byte[] oversized = FrameData(1).Concat(new byte[128 * 1024]).ToArray();

            Input(wrapper, Frame(FrameData(0)));
            Input(wrapper, Frame(oversized));
            Input(wrapper, Frame(FrameData(2), codec: (CODEC_TYPE)1)); // another codec
            Input(wrapper, Frame(new byte[0]));
            Input(wrapper, Frame(FrameData(3)));

            // The oversized, foreign-codec and empty frames all leave no trace, so frame 3 follows
            // frame 0 directly.
            AssertSegment(root, 1, FrameData(0).Concat(FrameData(3)).ToArray());
        }

        [Fact]
        public void OnlyTheLastFiveSegmentFilesStay()
        {
            string root = NewRoot();
            var wrapper = NewWrapper(root);

            for (int n = 0; n < 7; n++)
            {
                // With a GOP of 1 at 1 fps, every frame is an IDR frame that starts its own
                // one-second segment, so seven segments are made.
                Input(wrapper, Frame(FrameData(n, gop: 1), fps: 1, gop: 1));
            }

            AssertSegment(root, 7, FrameData(6, gop: 1));
            // Of the seven segments, only files 3 to 7 are expected to remain.
            Assert.Equal(Enumerable.Range(3, 5).Select(n => "segment_" + n + ".264"),
                         Directory.GetFiles(root).Select(Path.GetFileName).OrderBy(name => name));
        }
    }
}
