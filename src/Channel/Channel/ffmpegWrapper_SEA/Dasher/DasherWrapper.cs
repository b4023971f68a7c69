/*
 * Wraps a native dasher library as a producer/consumer pipeline. Callers hand MediaObj frames to
 * InputMedia. The first usable video frame fills the create parameters from its size, frame rate
 * and GOP count, and triggers creation of the native handle and a background worker; later frames
 * are queued. The worker dequeues frames, splits video frames of one codec type into NAL units
 * with a native parser, copies each unit into an unmanaged buffer and calls dasher_process,
 * recording finished segments for IsSegmentFinished. Managed structures are mirrored into
 * unmanaged blocks allocated in Create and copied in and out around each native call. Destroy
 * stops the worker, frees those blocks, drops the queue and destroys the handle, so the next
 * InputMedia sets everything up again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;

using CommonLib;

namespace DllDasherWrapper
{
    /// <summary>
    /// Holds one native dasher handle plus the unmanaged mirrors of its argument structures; the
    /// fields are shared between calling threads and the single worker thread started in Create.
    /// </summary>
    public class DasherWrapper
    {
        //--------------------------------------------------------------------------
        // DLL Import (dasher DLL)
        //--------------------------------------------------------------------------
        #region DLL_IMPORT

        [DllImport("DllDasher.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern DASHER_STATUS_T dasher_create(dasher_create_params_t createParams, ref IntPtr dashHandle);

        /// <summary>
        /// Takes pointers to unmanaged command parameter and status blocks; callers copy the
        /// structures in before the call and read the status block back afterwards.
        /// </summary>
        [DllImport("DllDasher.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern DASHER_STATUS_T dasher_control(IntPtr dashHandle, IntPtr commandParams, IntPtr commandStatus);

        /// <summary>
        /// Called only from the worker with the buffer descriptor, input args and output args
        /// blocks; the output block is read back with PtrToStructure after each call.
        /// </summary>
        [DllImport("DllDasher.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern DASHER_STATUS_T dasher_process(IntPtr dashHandle, IntPtr inputBuffer, IntPtr inputArgs, IntPtr outputArgs);

        [DllImport("DllDasher.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern DASHER_STATUS_T dasher_destroy(IntPtr dashHandle);

        /// <summary>
        /// The worker reads nalUnitSize until it meets a zero, using the entry at the same index in
        /// nalOffSet as that unit's start within videoBuffer.
        /// </summary>
        [DllImport("DllMediaParser.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr VideoReaderH264(byte[] videoBuffer, int videoBufferSize, uint[] nalOffSet, uint[] nalUnitSize, byte[] nalUnitFrameType);

        #endregion DLL_IMPORT

        #region Enum
        /// <summary>
        /// Only DASHER_LOG_FILE_ALL is used here; InputMedia sets it before Create.
        /// </summary>
        public enum DASHER_LOGGER_LEVEL_T
        {
            DASHER_LOG_SILENT = 0,
            DASHER_LOG_STDOUT_ERRORS = 1,
            DASHER_LOG_FILE_ERRORS = 257,
            DASHER_LOG_STDOUT_ALL = 17,
            DASHER_LOG_FILE_ALL = 273,
        };

        /// <summary>
        /// Travels in dasher_command_params_t; this class never assigns segmentFinishMode, so it
        /// stays at its zero default, DURATION_BASED.
        /// </summary>
        public enum DASHER_SEGMENT_FINISH_MODE_T
        {
            DURATION_BASED = 0,
            GOP_BASED = 1,
            USER_SIGNALLED = 2,
        };

        /// <summary>
        /// Tags the input buffer per NAL unit; the create parameters request DATA_TYPE_VIDEO.
        /// </summary>
        public enum DASHER_DATA_TYPE_T
        {
            DATA_TYPE_VIDEO = 0,
            DATA_TYPE_AUDIO = 1,
            DATA_TYPE_BOTH = 2,
        };

        /// <summary>
        /// Only GET_VERSION is sent, by GetVersion.
        /// </summary>
        public enum DASHER_COMMAND_ID_T
        {
            GET_VERSION = 0,
            GET_SEGMENT_DURATION = 1,
            SET_PARAMS = 2,
        };

        /// <summary>
        /// Arrives in dasher_output_args_t.mediaStatus after dasher_process; the worker acts only
        /// on MEDIA_SEGMENT_FINISHED.
        /// </summary>
        public enum DASHER_MEDIA_STATUS_T
        {
            FRAME_DROPPED = -256,
            GENERIC_ERROR = -1,
            GENERIC_OK = 0,
            INIT_SEGMENT_FINISHED = 1,
            FRAME_STARTED = 2,
            MEDIA_SEGMENT_FINISHED = 3,
        };

        /// <summary>
        /// Return code of the native dasher calls; this class compares it only against DASHER_OK.
        /// </summary>
        public enum DASHER_STATUS_T
        {
            DASHER_ERROR_INVALID_PARAMS = -128,
            DASHER_ERROR_NO_MEMORY = -127,
            DASHER_ERROR_TOO_BIG_SEGMENT = -126,
            DASHER_ERROR_LOG_LEVEL = -125,
            DASHER_ERROR_MEDIA_SUPPORT = -124,
            DASHER_ERROR_FILE_OPS_CALLBACKS = -123,
            DASHER_ERROR_MEM_OPS_CALLBACKS = -122,
            DASHER_ERROR_SIZE_OF_GOP = -121,
            DASHER_ERROR_FPS = -120,
            DASHER_ERROR_SEGMENT_DURATION = -119,
            DASHER_ERROR_RESOLUTION = -118,
            DASHER_ERROR_PREFIX = -117,
            DASHER_ERROR_INVALID_BUFFER = -116,
            DASHER_ERROR_INVALID_INPUT_ARGS = -115,
            DASHER_ERROR = -1,
            DASHER_OK = 0,
        };

        /// <summary>
        /// InputMedia sets CONTAINER_DASH; no other value is chosen in this class.
        /// </summary>
        public enum DASHER_CONTAINER_TYPE_T
        {
            CONTAINER_DASH = 0,
            CONTAINER_MP4 = 1,
        };
        #endregion Enum

        #region Structure

        /// <summary>
        /// Passed by value to dasher_create, so field order, Pack and the fixed array sizes must
        /// match the native layout. Each ByValArray byte array should be allocated at its SizeConst
        /// length, as SetRootDirPrefix and InputMedia do, because the marshaler rejects embedded
        /// arrays of a different length.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct dasher_create_params_t
        {
            /* Logging related params */

            public DASHER_LOGGER_LEVEL_T logLevel;
            public DASHER_DATA_TYPE_T mediaSupport;
            public DASHER_CONTAINER_TYPE_T containerType;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 128)]
            public Byte[] rootDirPrefix;
            /// <summary>
            /// Neither callback table is assigned in this class, so their pointers are IntPtr.Zero
            /// when dasher_create runs.
            /// </summary>
            public dasher_file_callbacks_t fileOps;
            public dasher_alloc_callbacks_t memOps;

            /* Configuration params */
            public uint sizeOfGOP;
            public uint fps;
            /// <summary>
            /// InputMedia sets 1000 just before Create.
            /// </summary>
            public uint segmentDuration;
            /// <summary>
            /// InputMedia sets this to 5.
            /// </summary>
            public uint segmentRetentionWindow;
            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
            public Byte[] segmentPrefix;
            public uint averageBitrate; /* Bitrate to be signaled in mpd */
            public uint maxBitrate;     /* Bitrate to be signaled in mpd */
            public dasher_resolution_t resolution;
            public uint framesPerSegment;

            /* Audio params */

            [MarshalAs(UnmanagedType.ByValArray, ArraySubType = UnmanagedType.U1, SizeConst = 32)]
            public Byte[] audioFilePrefix;
            public uint audiotRetentionWindow;
        };


        /// <summary>
        /// Copied into m_unmanagedCommandParams before each dasher_control call; only cmdID is
        /// filled in this class.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct dasher_command_params_t
        {
            public DASHER_COMMAND_ID_T cmdID;
            public DASHER_SEGMENT_FINISH_MODE_T segmentFinishMode;
            public uint segmentDurationMs;
            public uint numberOfGOPs;
            public uint GOPsize;
            public uint fpsTimes1000;
            public uint bitrate;
            public UIntPtr customData;
            public uint customDataLength;
        };


        /// <summary>
        /// Read back from m_unmanagedCommandStatus after dasher_control; GetVersion uses only
        /// version.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct dasher_command_status_t
        {
            public double version;
            public uint outputBufferSize;
            public uint segmentDuration;
        } ;


        /// <summary>
        /// Describes the unmanaged input buffer: Create fixes bufferPointer and bufferSize at 128
        /// KiB, and the worker updates dataSize and dataType for every NAL unit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct dasher_buffer_t
        {
            public IntPtr bufferPointer;
            public uint bufferSize;
            public uint dataSize;
            public DASHER_DATA_TYPE_T dataType;
        }


        /// <summary>
        /// The worker sets frameTimeStamp from each processed frame; the audio fields change only
        /// through the public setters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct dasher_input_args_t
        {
            public uint audioDuration;
            public uint audioEncoderDelay;
            public uint audioStartTime;
            public uint frameTimeStamp;
            public sbyte finishSegment;
        };


        /// <summary>
        /// Written by dasher_process; mediaStatus and videoSegmentDuration drive the
        /// segment-finished state read by IsSegmentFinished.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct dasher_output_args_t
        {
            public uint dashStatusCode;
            public DASHER_MEDIA_STATUS_T mediaStatus;
            public uint sequenceNumber;
            public uint numberOfFrames;
            public uint mediaSize;
            public uint videoSegmentDuration;
        }


        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct dasher_file_callbacks_t
        {
            public IntPtr dasher_fopen;
            public IntPtr dasher_fread;
            public IntPtr dasher_fwrite;
            public IntPtr dasher_fputs;
            public IntPtr dasher_fclose;
            public IntPtr dasher_remove;
            public IntPtr dasher_mkdir;
            public IntPtr dasher_rmdir;
        };


        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct dasher_alloc_callbacks_t
        {
            public IntPtr dasher_malloc;
            public IntPtr dasher_free;
        }


        /// <summary>
        /// InputMedia fills these through ushort casts, so widths or heights above 65535 keep only
        /// their low 16 bits.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct dasher_resolution_t
        {
            public UInt16 width;
            public UInt16 height;
        }
        #endregion Structure

        /// <summary>
        /// IntPtr.Zero means no native instance exists; InputMedia checks it to decide whether to
        /// gather parameters and call Create, and Destroy resets it.
        /// </summary>
        private IntPtr m_handle;
        /// <summary>
        /// Becomes true once a video frame has supplied non-zero fps, GOP count, width and height;
        /// Destroy clears it again.
        /// </summary>
        private Boolean m_bVideoInputParamSet;
        private Boolean m_bAudioInputParamSet;

        //Input Structure
        dasher_create_params_t m_createParams;
        dasher_command_params_t m_commandParams;
        dasher_command_status_t m_commandStatus;
        dasher_buffer_t m_inputBuffer;
        dasher_input_args_t m_inputArgs;
        dasher_output_args_t m_outputArgs;

        //Unmanaged Structure Pointer
        IntPtr m_unmanagedCommandParams;
        IntPtr m_unmanagedCommandStatus;
        IntPtr m_unmanagedBufferArgs;
        IntPtr m_unmanagedInputArgs;
        IntPtr m_unmanagedOutputArgs;

        /// <summary>
        /// Last native status, written by Create, GetVersion and Destroy on the caller's thread and
        /// by the worker on its own thread.
        /// </summary>
        DASHER_STATUS_T m_status;
        /// <summary>
        /// Written by the worker when a segment finishes and read by IsSegmentFinished; it keeps
        /// the last finished segment's duration until another finishes.
        /// </summary>
        uint m_videoSegmentDuration;
        /// <summary>
        /// Set by the worker on MEDIA_SEGMENT_FINISHED and cleared before it processes the next
        /// video NAL unit.
        /// </summary>
        bool m_isSegmentJustDone;

        Thread m_DasherProcessingThread;
        /// <summary>
        /// Polled by the worker on every pass; Destroy clears it to stop the thread.
        /// </summary>
        volatile bool m_bThreadRun;
        /// <summary>
        /// Guarded by locking the queue object itself: InputMedia enqueues and the worker dequeues.
        /// It is null after Destroy until Create replaces it.
        /// </summary>
        Queue<MediaObj> m_qInputMedia;
        
        /// <summary>
        /// Only prepares an empty queue; the native handle, buffers and worker are created later,
        /// when InputMedia sees the first valid video frame.
        /// </summary>
        public DasherWrapper()
        {
            try
            {
                m_handle = IntPtr.Zero;
                m_bVideoInputParamSet = false;
                m_bAudioInputParamSet = false;
                m_isSegmentJustDone = false;
                m_DasherProcessingThread = null;
                m_qInputMedia = new Queue<MediaObj>();
            }
            catch ( Exception ex )
            {
                LogLib.LogManager.OutputDebugString( "[EXCEPTION] DasherWrapper() : " + ex.Message, LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1 );
            }
        }


        /// <summary>
        /// rootDirPrefix is passed only to dasher_create, so this must run before the handle exists
        /// to take effect. The text is UTF-8 encoded into a fresh, zero-filled 128-byte array; for
        /// example, "C:\out" gives 6 bytes followed by 122 zeros. More than 128 encoded bytes make
        /// BlockCopy throw.
        /// </summary>
        public void SetRootDirPrefix(String rootDirectory)
        {
            m_createParams.rootDirPrefix = new byte[128];

            byte[] str = System.Text.Encoding.GetEncoding("UTF-8").GetBytes(rootDirectory);
            System.Buffer.BlockCopy(str, 0, m_createParams.rootDirPrefix, 0, str.Length);
        }


        /// <summary>
        /// Starts the worker first, then creates the native handle from m_createParams, then
        /// allocates the input buffer and the unmanaged mirror blocks. A failure in any step
        /// returns an error status. A failure in the allocation step also calls Destroy, which
        /// undoes whatever was already set up.
        /// </summary>
        private DASHER_STATUS_T Create()
        {
            // Destroy nulls the queue, so starting again after Destroy needs a new one.
            if (m_qInputMedia == null)
            {
                m_qInputMedia = new Queue<MediaObj>();
            }

            try
            {
                // Only one worker is started; it keeps running until Destroy clears m_bThreadRun.
                if (m_DasherProcessingThread == null)
                {
                    m_bThreadRun = true;
                    m_DasherProcessingThread = new Thread( new ThreadStart( DasherProcessingThreadFunc ) );
                    // A background thread does not keep the process alive on exit.
                    m_DasherProcessingThread.IsBackground = true;
                    m_DasherProcessingThread.Start();
                }
            }
            catch ( Exception ex )
            {
                LogLib.LogManager.OutputDebugString( "[EXCEPTION] Create() : " + ex.Message, LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1 );
                return DASHER_STATUS_T.DASHER_ERROR;
            }

            try
            {
                // The struct is passed by value, so changes to m_createParams after this call do
                // not reach the native instance.
                m_status = dasher_create(m_createParams, ref m_handle);

            }
            catch (Exception ex)
            {
                LogLib.LogManager.OutputDebugString("[EXCEPTION] Create() : " + ex.Message, LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1);
                return DASHER_STATUS_T.DASHER_ERROR;
            }

            if (DASHER_STATUS_T.DASHER_OK != m_status)
            {
                LogLib.LogManager.OutputDebugString("[ERROR] Create() : dasher create fail, errCode [" + m_status + "]", LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1);
                return m_status;
            }

            try
            {
                m_inputBuffer.dataType = DASHER_DATA_TYPE_T.DATA_TYPE_VIDEO;
                m_inputBuffer.dataSize = 0;
                // 128 * 1024 = 131072 bytes; the worker skips frames longer than this.
                m_inputBuffer.bufferSize = 128 * 1024;
                m_inputBuffer.bufferPointer = Marshal.AllocHGlobal(System.Convert.ToInt32(m_inputBuffer.bufferSize));

                // Each mirror block is sized with Marshal.SizeOf of its managed struct, so
                // StructureToPtr can copy the whole struct into it.
                m_unmanagedBufferArgs = Marshal.AllocHGlobal(Marshal.SizeOf(m_inputBuffer));
                m_unmanagedCommandParams = Marshal.AllocHGlobal(Marshal.SizeOf(m_commandParams));
                m_unmanagedCommandStatus = Marshal.AllocHGlobal(Marshal.SizeOf(m_commandStatus));
                m_unmanagedInputArgs = Marshal.AllocHGlobal(Marshal.SizeOf(m_inputArgs));
                m_unmanagedOutputArgs = Marshal.AllocHGlobal(Marshal.SizeOf(m_outputArgs));
            }
            catch (Exception ex)
            {
                LogLib.LogManager.OutputDebugString("[EXCEPTION] Create() : " + ex.Message, LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1);
                // Stops the worker already started and frees any blocks allocated so far; Destroy
                // skips pointers that are still zero.
                this.Destroy();
                return DASHER_STATUS_T.DASHER_ERROR;
            }

            return m_status;

        }


        /// <summary>
        /// Sends GET_VERSION through dasher_control and reads the version from the status block. It
        /// relies on the unmanaged blocks allocated in Create. The caller sees the preset 10.0 only
        /// if an exception occurs before the version is read back.
        /// </summary>
        public DASHER_STATUS_T GetVersion( ref double Version )
        {
            Version = 10.0;

            try
            {
                m_commandParams.cmdID = DASHER_COMMAND_ID_T.GET_VERSION;

                // Both blocks are refreshed from the managed copies so the native call sees the
                // current command.
                Marshal.StructureToPtr(m_commandParams, m_unmanagedCommandParams, false);
                Marshal.StructureToPtr(m_commandStatus, m_unmanagedCommandStatus, false);

                m_status = dasher_control(m_handle, m_unmanagedCommandParams, m_unmanagedCommandStatus);

                // Read back whatever status dasher_control returned.
                m_commandStatus = (dasher_command_status_t)Marshal.PtrToStructure( m_unmanagedCommandStatus, typeof(dasher_command_status_t) );
                Version         = m_commandStatus.version;

                return m_status;

            }
            catch (Exception)
            {
                return DASHER_STATUS_T.DASHER_ERROR;
            }
        }

        /// <summary>
        /// Until a handle exists, frames serve only to gather the create parameters, and the method
        /// returns before reaching the queue. The first video frame with non-zero fps, GOP count,
        /// width and height triggers Create. Every frame that arrives before that point, audio
        /// included, is dropped. Once the handle exists, every frame is queued for the worker
        /// without further checks.
        /// </summary>
        public void InputMedia(MediaObj inputMediaObj)
        {
            BaseFrame frame = inputMediaObj.m_lstFrame[0];
            if (this.m_handle == IntPtr.Zero)
            {
                //초기 파라메터 셋팅은 한번만
                if (m_bVideoInputParamSet == false && frame.GetType() == typeof(VideoFrame))
                {
                    // Frame properties map directly onto the create parameters; the ushort casts
                    // truncate width and height to 16 bits.
                    m_createParams.sizeOfGOP = (uint)((VideoFrame)frame).m_nIGroupCount;
                    m_createParams.fps = (uint)((VideoFrame)frame).m_nFrameRate;
                    m_createParams.resolution.width = (ushort)((VideoFrame)frame).m_nWidth;
                    m_createParams.resolution.height = (ushort)((VideoFrame)frame).m_nHeight;
                    // The retention window and the segment name prefix are fixed here rather than
                    // taken from the frame.
                    m_createParams.segmentRetentionWindow = 5;
                    m_createParams.segmentPrefix = new Byte[32];
                    // "segment" encodes to 7 UTF-8 bytes, leaving 25 trailing zeros in the 32-byte
                    // array.
                    Byte[] segmentPrefix = System.Text.Encoding.GetEncoding("UTF-8").GetBytes("segment");
                    System.Buffer.BlockCopy(segmentPrefix, 0, m_createParams.segmentPrefix, 0, segmentPrefix.Length);
                    // Any zero among these leaves the flag false, so the next video frame is tried
                    // again; for example, a frame reporting 30 fps but a GOP count of 0 is dropped
                    // and setup repeats on the following frame.
                    if (m_createParams.fps == 0 || m_createParams.sizeOfGOP == 0 ||m_createParams.resolution.width == 0 || m_createParams.resolution.height == 0)
                    {
                        m_bVideoInputParamSet = false;
                    } else {
                        m_bVideoInputParamSet = true;
                    }
                }

                //여전히 Invalid 값으면 리턴
                if (m_bVideoInputParamSet == false)
                    return;
                // These fixed settings are applied just before each Create attempt.
                m_createParams.segmentDuration = 1000;
                m_createParams.logLevel = DASHER_LOGGER_LEVEL_T.DASHER_LOG_FILE_ALL;
                m_createParams.mediaSupport = DASHER_DATA_TYPE_T.DATA_TYPE_VIDEO;
                m_createParams.containerType = DASHER_CONTAINER_TYPE_T.CONTAINER_DASH;

                LogLib.LogManager.OutputDebugString( 1, null, string.Format( "[INFO] InputMedia Info WIDTH[{0}] HEIGHT[{1}] FPS[{2}] GOP[{3}]",
                                                                 m_createParams.resolution.width,
                                                                 m_createParams.resolution.height,
                                                                 m_createParams.fps,
                                                                 m_createParams.sizeOfGOP ) );
                // If Create fails, this frame is dropped without being queued.
                if (DASHER_STATUS_T.DASHER_OK != this.Create())
                    return;
            }

            try
            {
                // Locked because the worker dequeues from the same queue on its own thread.
                lock ( m_qInputMedia )
                {
                    m_qInputMedia.Enqueue( inputMediaObj );
                }
            }
            catch ( Exception ex )
            {
                LogLib.LogManager.OutputDebugString( "[EXCEPTION] InputMedia() : " + ex.Message, LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1 );
                return;
            }
            return;
        }

        /// <summary>
        /// Updates only the managed copy; the worker overwrites frameTimeStamp with each processed
        /// frame's own time stamp before marshalling, so a value set here does not reach those
        /// frames.
        /// </summary>
        public void SetFrameTimeStamp(uint timeStamp)
        {
            m_inputArgs.frameTimeStamp = timeStamp;
        }

        /// <summary>
        /// The audio fields reach native memory with the rest of m_inputArgs on the next
        /// dasher_process call.
        /// </summary>
        public void SetAudioDuration(uint audioDuration)
        {
            m_inputArgs.audioDuration = audioDuration;
        }

        public void SetAudioEncoderDelay(uint audioEncoderDelay)
        {
            m_inputArgs.audioEncoderDelay = audioEncoderDelay;
        }

        public void SetAudioTimeStamp(uint timeStamp)
        {
            m_inputArgs.audioStartTime = timeStamp;
        }

        /// <summary>
        /// Returns true only between the worker seeing MEDIA_SEGMENT_FINISHED and its starting the
        /// next video NAL unit, and hands back the duration of the last finished segment.
        /// </summary>
        public bool IsSegmentFinished(ref uint videoSegmentDuration)
        {
            videoSegmentDuration = m_videoSegmentDuration;

            return m_isSegmentJustDone;
        }

        /// <summary>
        /// Tears down in order: it stops the worker so it no longer touches the unmanaged blocks,
        /// frees those blocks, drops the queue, then destroys the native handle. Each pointer is
        /// zeroed after it is freed, so a repeated Destroy, or a Destroy after a partial Create,
        /// skips it. Returns DASHER_ERROR when no handle existed, even though the cleanup still
        /// ran.
        /// </summary>
        public DASHER_STATUS_T Destroy()
        {
            try
            {
                if (m_DasherProcessingThread != null)
                {
                    m_bThreadRun = false;
                    // Waits up to 3000 ms for the worker to notice the cleared flag; an idle
                    // worker rechecks it at least every 100 ms.
                    if (!m_DasherProcessingThread.Join(3000)) // 3초
                    {
                        // If the worker is still busy after the wait, it is aborted so cleanup can
                        // continue.
                        m_DasherProcessingThread.Abort();                        
                    }
                    m_DasherProcessingThread = null;
                }

                if (IntPtr.Zero != m_inputBuffer.bufferPointer)
                {
                    Marshal.FreeHGlobal(m_inputBuffer.bufferPointer);
                    m_inputBuffer.bufferPointer = IntPtr.Zero;
                }

                if (IntPtr.Zero != m_unmanagedCommandParams)
                {
                    Marshal.FreeHGlobal(m_unmanagedCommandParams);
                    m_unmanagedCommandParams = IntPtr.Zero;
                }

                if (IntPtr.Zero != m_unmanagedCommandStatus)
                {
                    Marshal.FreeHGlobal( m_unmanagedCommandStatus );
                    m_unmanagedCommandStatus = IntPtr.Zero;
                }

                if (IntPtr.Zero != m_unmanagedBufferArgs)
                {
                    Marshal.FreeHGlobal(m_unmanagedBufferArgs);
                    m_unmanagedBufferArgs = IntPtr.Zero;
                }

                if (IntPtr.Zero != m_unmanagedInputArgs)
                {
                    Marshal.FreeHGlobal(m_unmanagedInputArgs);
                    m_unmanagedInputArgs = IntPtr.Zero;
                }

                if (IntPtr.Zero != m_unmanagedOutputArgs)
                {
                    Marshal.FreeHGlobal(m_unmanagedOutputArgs);
                    m_unmanagedOutputArgs = IntPtr.Zero;
                }

                // The worker has already stopped at this point; Create builds a new queue on the
                // next start.
                if (m_qInputMedia != null)
                {
                    lock (m_qInputMedia)
                    {
                        m_qInputMedia.Clear();
                        m_qInputMedia = null;
                    }
                }

            }
            catch ( Exception ex )
            {
                LogLib.LogManager.OutputDebugString( "[EXCEPTION] Destroy() : " + ex.Message, LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1 );
            }

            try
            {
                // The flags are cleared together with the handle, so the next InputMedia gathers
                // parameters again from a fresh video frame.
                if (IntPtr.Zero != m_handle)
                {
                    m_status = dasher_destroy(m_handle);
                    m_handle = IntPtr.Zero;
                    this.m_bVideoInputParamSet = false;
                    this.m_bAudioInputParamSet = false;
                    return m_status;
                }
                else
                {
                    return DASHER_STATUS_T.DASHER_ERROR;
                }
            }
            catch (Exception ex)
            {
                LogLib.LogManager.OutputDebugString("[EXCEPTION] Destroy() : " + ex.Message, LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1);
                return DASHER_STATUS_T.DASHER_ERROR;
            }

        }

        /// <summary>
        /// Runs until m_bThreadRun is cleared. Each pass takes one MediaObj under the queue lock,
        /// waiting up to 100 ms when the queue is empty, and skips frames longer than the input
        /// buffer. Only video frames with codec type MEDIA_CODEC_SVAC_VIDEO are processed; every
        /// other frame is dequeued and discarded. Per-unit exceptions are logged and the loop
        /// continues; an exception outside that handler ends the thread.
        /// </summary>
        private void DasherProcessingThreadFunc()
        {
            try
            {
                MediaObj inputMediaObj;
                while (m_bThreadRun)
                {
                    if ( m_qInputMedia != null ) {
                        lock ( m_qInputMedia )
                        {
                            if ( m_qInputMedia.Count > 0 ) {
                                inputMediaObj = m_qInputMedia.Dequeue();
                            } else {
                                // Wait releases the lock while waiting, so InputMedia can still
                                // enqueue. Nothing in this class pulses the queue, so each wait
                                // ends at its 100 ms timeout, after which the loop rechecks
                                // m_bThreadRun and the queue.
                                Monitor.Wait( m_qInputMedia, 100 );
                                continue;
                            }
                        }

                        BaseFrame baseFrame = inputMediaObj.m_lstFrame[0];

                        // Frames longer than the 131072-byte input buffer are dropped without
                        // logging.
                        if (baseFrame.nLength > m_inputBuffer.bufferSize)
                        {
                            continue;
                        }

                        if (baseFrame.GetType() == typeof(VideoFrame))
                        {
                            //H.264
                            if (((VideoFrame)baseFrame).m_nCodecType == CODEC_TYPE.MEDIA_CODEC_SVAC_VIDEO)
                            {
                                // Newly allocated arrays start all zero, so any size slot the
                                // parser leaves unfilled ends the loop below.
                                uint[] arrNalUnitSize = new uint[baseFrame.nLength + 1];
                                uint[] arrNalOffSet = new uint[baseFrame.nLength];
                                byte[] arrNalUnitFrameType = new byte[baseFrame.nLength];
                                Int32 nalUnitNum = 0;

                                // Set once per frame, so every NAL unit of this frame carries the
                                // frame's time stamp.
                                m_inputArgs.frameTimeStamp = baseFrame.m_nTimeStamp;

                                VideoReaderH264( baseFrame.m_btFrame,
                                                 baseFrame.nLength,
                                                 arrNalOffSet,
                                                 arrNalUnitSize,
                                                 arrNalUnitFrameType );

                                // Stops at the first zero size; for example, sizes {20, 9, 4000,
                                // 0, ...} feed three units of 20, 9 and 4000 bytes, each taken
                                // from its matching offset.
                                while (arrNalUnitSize[nalUnitNum] != 0)
                                {
                                    try
                                    {
                                        // Each unit is copied to the start of the unmanaged
                                        // buffer, overwriting the previous unit; dataSize tells
                                        // the native side how many bytes are valid.
                                        Marshal.Copy( baseFrame.m_btFrame, ( int )arrNalOffSet[nalUnitNum], m_inputBuffer.bufferPointer, ( int )arrNalUnitSize[nalUnitNum] );

                                        m_inputBuffer.dataSize = arrNalUnitSize[nalUnitNum];
                                        //VideoFrame, AudioFrame
                                        m_inputBuffer.dataType = inputMediaObj.m_lstFrame[0].GetType() == typeof(VideoFrame) ? DASHER_DATA_TYPE_T.DATA_TYPE_VIDEO : DASHER_DATA_TYPE_T.DATA_TYPE_AUDIO;

                                        // All three blocks are refreshed because the managed
                                        // structs have changed; copying m_outputArgs in gives the
                                        // call the values read back after the previous call.
                                        Marshal.StructureToPtr(m_inputBuffer, m_unmanagedBufferArgs, false);
                                        Marshal.StructureToPtr(m_inputArgs, m_unmanagedInputArgs, false);
                                        Marshal.StructureToPtr(m_outputArgs, m_unmanagedOutputArgs, false);

                                        //Video
                                        if (DASHER_DATA_TYPE_T.DATA_TYPE_VIDEO == m_inputBuffer.dataType)
                                        {
                                            // Cleared for every unit, so IsSegmentFinished reports
                                            // true only until the next video unit starts.
                                            m_isSegmentJustDone = false;

                                            m_status = dasher_process(m_handle, m_unmanagedBufferArgs, m_unmanagedInputArgs, m_unmanagedOutputArgs);

                                            if (DASHER_STATUS_T.DASHER_OK != m_status)
                                            {
                                                LogLib.LogManager.OutputDebugString("[EXCEPTION] DasherProcessingThreadFunc() : dasher video fail 1, errCode[" + m_status + "]", LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1);
                                            }
                                            // Read back regardless of status, so the check below
                                            // sees this call's media status.
                                            m_outputArgs = ( dasher_output_args_t )Marshal.PtrToStructure( m_unmanagedOutputArgs, typeof( dasher_output_args_t ) );

                                            // When a segment closes on this unit, its duration is
                                            // saved and the same unit is passed to dasher_process
                                            // a second time, with the output block still holding
                                            // the first call's results.
                                            if (DASHER_MEDIA_STATUS_T.MEDIA_SEGMENT_FINISHED == m_outputArgs.mediaStatus)
                                            {
                                                m_isSegmentJustDone = true;
                                                m_videoSegmentDuration = m_outputArgs.videoSegmentDuration;

                                                m_status = dasher_process(m_handle, m_unmanagedBufferArgs, m_unmanagedInputArgs, m_unmanagedOutputArgs);
                                            }

                                            if (DASHER_STATUS_T.DASHER_OK != m_status)
                                            {
                                                LogLib.LogManager.OutputDebugString( "[EXCEPTION] DasherProcessingThreadFunc() : dasher video fail 2, errCode[" + m_status + "]", LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1 );
                                            }

                                            // Re-read so m_outputArgs matches the last call,
                                            // whether one or two calls were made.
                                            m_outputArgs = (dasher_output_args_t)Marshal.PtrToStructure(m_unmanagedOutputArgs, typeof(dasher_output_args_t));
                                        }
                                        //Audio
                                        else if (DASHER_DATA_TYPE_T.DATA_TYPE_AUDIO == m_inputBuffer.dataType)
                                        {
                                            m_status = dasher_process(m_handle, m_unmanagedBufferArgs, m_unmanagedInputArgs, m_unmanagedOutputArgs);

                                            if (DASHER_STATUS_T.DASHER_OK != m_status)
                                            {
                                                LogLib.LogManager.OutputDebugString("[EXCEPTION] DasherProcessingThreadFunc() : dasher audio fail, errCode[" + m_status + "]", LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        LogLib.LogManager.OutputDebugString("[EXCEPTION] DasherProcessingThreadFunc() : " + ex.Message, LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1);
                                        LogLib.LogManager.OutputDebugString("[EXCEPTION] DasherProcessingThreadFunc() : " + ex.StackTrace, LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1);
                                    }
                                    finally
                                    {
                                        // Advancing in finally means a failing unit is skipped
                                        // rather than retried indefinitely.
                                        nalUnitNum++;
                                    }
                                }//while( arrNalUnitSize[nalUnitNum] != 0 )
                            }//if( ((VideoFrame)baseFrame).m_nCodecType == CODEC_TYPE.MEDIA_CODEC_SVAC_VIDEO )
                        }//if( baseFrame.GetType() == typeof(VideoFrame) )
                    }
                    else
                    {
                        // When the queue is null, the worker sleeps 100 ms instead of spinning.
                        Thread.Sleep( 100 );
                    }
                }
            }
            catch (Exception ex)
            {
                // After this, the worker is not started again until Destroy clears
                // m_DasherProcessingThread and Create runs.
                LogLib.LogManager.OutputDebugString("[EXCEPTION] DasherProcessingThreadFunc() : " + ex.Message, LogLib.SUB_LOG_TYPE.SUB_LOG_TYPE_1);
            }
        }
    }
}
