/*
 * Binds the native WebRTC voice activity detector. A handle is created, initialised, given an
 * aggressiveness mode from 0 to 3, and then fed fixed-length frames through WebRtcVad_Process;
 * WebRtcVad_Free releases it. The file also mirrors the native instance layout as an unsafe struct
 * whose fixed buffers are sized from the channel and Gaussian counts.
 */
using System;
using System.Runtime.InteropServices;
namespace NOpus
{
    class WebRtcVadMarshal
    {
        const int kNumChannels = 6;
        const int kNumGaussians = 2;
        /// <summary>
        /// 6 × 2 = 12 gives one entry per frequency channel and Gaussian in each of the four mean
        /// and deviation tables.
        /// </summary>
        const int kTableSize = kNumChannels * kNumGaussians;
        const int kMinEnergy = 10;
        /// <summary>
        /// These readonly statics expose the same values as the consts below; the consts can appear
        /// in switch labels and attribute arguments, the statics cannot.
        /// </summary>
        public static readonly int AGGRESSIVENESS_kVadNormal = _AGGRESSIVENESS_kVadNormal;
        public static readonly int AGGRESSIVENESS_kVadLowBitrate = _AGGRESSIVENESS_kVadLowBitrate;
        public static readonly int AGGRESSIVENESS_kVadAggressive = _AGGRESSIVENESS_kVadAggressive;
        public static readonly int AGGRESSIVENESS_kVadVeryAggressive = _AGGRESSIVENESS_kVadVeryAggressive;
        public const int _AGGRESSIVENESS_kVadNormal = 0;
        public const int _AGGRESSIVENESS_kVadLowBitrate = 1;
        public const int _AGGRESSIVENESS_kVadAggressive = 2;
        public const int _AGGRESSIVENESS_kVadVeryAggressive = 3;
        // kNumChannels == 6, kTableSize = 2 * 6
        internal unsafe struct VadInstT
        {
            /// <summary>
            /// Field order and types mirror the native instance because struct layout is sequential
            /// by default, so reordering, resizing or retyping a field shifts every later offset.
            /// </summary>
            int vad;
            fixed int downsampling_filter_states[4];
            WebRtcSplMarshal.WebRtcSpl_State48khzTo8khz state_48_to_8;
            fixed short noise_means[kTableSize];
            fixed short speech_means[kTableSize];
            fixed short noise_stds[kTableSize];
            fixed short speech_stds[kTableSize];
            int frame_counter;
            short over_hang; // Over Hang
            short num_of_speech;
            /// <summary>
            /// 16 entries per channel give 16 × 6 = 96 shorts each for index_vector and
            /// low_value_vector.
            /// </summary>
            fixed short index_vector[16 * kNumChannels];
            fixed short low_value_vector[16 * kNumChannels];
            fixed short mean_value[kNumChannels];
            fixed short upper_state[5];
            fixed short lower_state[5];
            fixed short hp_filter_state[4];
            fixed short over_hang_max_1[3];
            fixed short over_hang_max_2[3];
            fixed short individual[3];
            fixed short total[3];
            int init_flag;
        }

        /// <summary>
        /// Like Init and set_mode, returns 0 on success and -1 on failure.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcVad_Create(IntPtr handle);
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcVad_Free(IntPtr handle);
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcVad_Init(IntPtr handle);
        /// <summary>
        /// mode must be one of the AGGRESSIVENESS values; higher modes mark more frames as
        /// non-speech, and Init resets the mode, so call this after it.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcVad_set_mode(IntPtr handle, int mode);
        /// <summary>
        /// Returns 1 for speech, 0 for non-speech and -1 on error; frame_length counts 16-bit
        /// samples spanning 10, 20 or 30 ms, e.g. 160, 320 or 480 at 16000 Hz.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcVad_Process(IntPtr handle, int fs,
                                                                        IntPtr audio_frame,
                                                                        int frame_length);
        /// <summary>
        /// Returns 0 when the pair is accepted by Process and -1 otherwise, which lets input be
        /// checked before processing.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcVad_ValidRateAndFrameLength(int rate,
                                                                        int frame_length);
    } // class
} // ns
