/*
 * Binds the libopus encoder functions that OpusEncoder uses and keeps the numeric codes they take.
 * Application and signal values are compile-time constants for enum members. The same values and
 * the control request codes are also kept as static readonly fields. Each of the three setter
 * helpers turns one setting into a single opus_encoder_ctl call on an existing encoder pointer and
 * returns the libopus status code unchanged.
 */
using System;
using System.Runtime.InteropServices;

namespace NOpus
{
    internal static class OpusEncoderMarshal
    {

        // Application types
        public const Int32 _OPUS_APPLICATION_VOIP = 2048;
        /// <summary>
        /// Application values passed to opus_encoder_create, which fix the encoder mode at
        /// creation.
        /// </summary>
        public const Int32 _OPUS_APPLICATION_AUDIO = 2049;
        public const Int32 _OPUS_APPLICATION_RESTRICTED_LOWDELAY = 2051;

        // config macros
        public const Int32 _OPUS_AUTO = (-1000);
        public const Int32 _OPUS_SIGNAL_VOICE = 3001; /* Signal being encoded is voice */
        public const Int32 _OPUS_SIGNAL_MUSIC = 3002; /* Signal being encoded is music */


        /// <summary>
        /// error receives a libopus status code. The returned pointer is the encoder state that
        /// every other call here takes.
        /// </summary>
        [DllImport("libopus", EntryPoint = "opus_encoder_create", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr opus_encoder_create(Int32 Fs, Int32 channels, Int32 application, ref Int32 error);

        /// <summary>
        /// Releases the state; the pointer must not be used after this.
        /// </summary>
        [DllImport("libopus", EntryPoint = "opus_encoder_destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void opus_encoder_destroy(IntPtr st);

        /// <summary>
        /// pcm holds interleaved floats, analysis_frame_size samples per channel. The result is the
        /// packet length in bytes or a negative error code.
        /// </summary>
        [DllImport("libopus", EntryPoint = "opus_encode_float", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 opus_encode_float(
            IntPtr st,
            IntPtr pcm,
            Int32 analysis_frame_size,
            IntPtr data,
            Int32 max_data_bytes
        );

        /// <summary>
        /// Same contract as opus_encode_float, with 16-bit samples.
        /// </summary>
        [DllImport("libopus", EntryPoint = "opus_encode", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 opus_encode(
            IntPtr st,
            IntPtr pcm,
            Int32 frame_size,
            IntPtr data,
            Int32 max_data_bytes
        );

        /// <summary>
        /// Declared with exactly one Int32 value after the request, so only requests that take a
        /// single integer argument can go through it.
        /// </summary>
        [DllImport("libopus", EntryPoint = "opus_encoder_ctl", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 opus_encoder_ctl(
            IntPtr st,
            Int32 request,
            Int32 param
        );

        /// <summary>
        /// Sends OPUS_SET_BITRATE_REQUEST with the value in bits per second.
        /// </summary>
        public static Int32 opus_set_bitrate(IntPtr st, Int32 bitrate)
        {
            return OpusEncoderMarshal.opus_encoder_ctl(st, OpusEncoderMarshal.OPUS_SET_BITRATE_REQUEST,
                bitrate);
        }
        /// <summary>
        /// libopus accepts complexity from 0 to 10 and returns OPUS_BAD_ARG for anything else.
        /// </summary>
        public static Int32 opus_set_complexity(IntPtr st, Int32 complexity)
        {
            return OpusEncoderMarshal.opus_encoder_ctl(st, OpusEncoderMarshal.OPUS_SET_COMPLEXITY_REQUEST,
                complexity);
        }
        /// <summary>
        /// signal should be OPUS_AUTO, OPUS_SIGNAL_VOICE or OPUS_SIGNAL_MUSIC.
        /// </summary>
        public static Int32 opus_set_signal(IntPtr st, Int32 signal)
        {
            return OpusEncoderMarshal.opus_encoder_ctl(st, OpusEncoderMarshal.OPUS_SET_SIGNAL_REQUEST,
                signal);
        }



        /// <summary>
        /// Readonly copies of the application constants; both sets must stay equal.
        /// </summary>
        public static readonly int OPUS_APPLICATION_VOIP = 2048;
        public static readonly int OPUS_APPLICATION_AUDIO = 2049;
        public static readonly int OPUS_APPLICATION_RESTRICTED_LOWDELAY = 2051;

        /// <summary>
        /// Request codes for opus_encoder_ctl. The helpers above send only the bitrate, complexity
        /// and signal requests.
        /// </summary>
        public static readonly int OPUS_SET_APPLICATION_REQUEST = 4000;
        public static readonly int OPUS_GET_APPLICATION_REQUEST = 4001;
        public static readonly int OPUS_SET_BITRATE_REQUEST = 4002;
        public static readonly int OPUS_GET_BITRATE_REQUEST = 4003;
        public static readonly int OPUS_SET_MAX_BANDWIDTH_REQUEST = 4004;
        public static readonly int OPUS_GET_MAX_BANDWIDTH_REQUEST = 4005;
        public static readonly int OPUS_SET_VBR_REQUEST = 4006;
        public static readonly int OPUS_GET_VBR_REQUEST = 4007;
        public static readonly int OPUS_SET_BANDWIDTH_REQUEST = 4008;
        public static readonly int OPUS_GET_BANDWIDTH_REQUEST = 4009;
        public static readonly int OPUS_SET_COMPLEXITY_REQUEST = 4010;
        public static readonly int OPUS_GET_COMPLEXITY_REQUEST = 4011;
        public static readonly int OPUS_SET_INBAND_FEC_REQUEST = 4012;
        public static readonly int OPUS_GET_INBAND_FEC_REQUEST = 4013;
        public static readonly int OPUS_SET_PACKET_LOSS_PERC_REQUEST = 4014;
        public static readonly int OPUS_GET_PACKET_LOSS_PERC_REQUEST = 4015;
        public static readonly int OPUS_SET_DTX_REQUEST = 4016;
        public static readonly int OPUS_GET_DTX_REQUEST = 4017;
        public static readonly int OPUS_SET_VBR_CONSTRAINT_REQUEST = 4020;
        public static readonly int OPUS_GET_VBR_CONSTRAINT_REQUEST = 4021;
        public static readonly int OPUS_SET_FORCE_CHANNELS_REQUEST = 4022;
        public static readonly int OPUS_GET_FORCE_CHANNELS_REQUEST = 4023;
        public static readonly int OPUS_SET_SIGNAL_REQUEST = 4024;
        public static readonly int OPUS_GET_SIGNAL_REQUEST = 4025;
        public static readonly int OPUS_GET_LOOKAHEAD_REQUEST = 4027;
        public static readonly int OPUS_GET_SAMPLE_RATE_REQUEST = 4029;
        public static readonly int OPUS_GET_FINAL_RANGE_REQUEST = 4031;
        public static readonly int OPUS_GET_PITCH_REQUEST = 4033;
        public static readonly int OPUS_SET_GAIN_REQUEST = 4034;
        public static readonly int OPUS_GET_GAIN_REQUEST = 4045;
        public static readonly int OPUS_SET_LSB_DEPTH_REQUEST = 4036;
        public static readonly int OPUS_GET_LSB_DEPTH_REQUEST = 4037;
        public static readonly int OPUS_GET_LAST_PACKET_DURATION_REQUEST = 4039;
        public static readonly int OPUS_SET_EXPERT_FRAME_DURATION_REQUEST = 4040;
        public static readonly int OPUS_GET_EXPERT_FRAME_DURATION_REQUEST = 4041;
        public static readonly int OPUS_SET_PREDICTION_DISABLED_REQUEST = 4042;
        public static readonly int OPUS_GET_PREDICTION_DISABLED_REQUEST = 4043;


        /// <summary>
        /// Set requests such as the signal request also accept OPUS_AUTO, which hands the choice
        /// back to libopus.
        /// </summary>
        public static readonly int OPUS_AUTO = (-1000);
        public static readonly int OPUS_SIGNAL_VOICE = 3001; /* Signal being encoded is voice */
        public static readonly int OPUS_SIGNAL_MUSIC = 3002; /* Signal being encoded is music */

    }
}
