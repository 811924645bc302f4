/*
 * Declares the entry points into the native library libVAD that the WebRtcAec wrapper calls,
 * together with the AEC error codes, the suppression mode codes and the structs passed across the
 * boundary. Every import uses the Cdecl calling convention and passes handles and buffers as raw
 * IntPtr values. Callers must therefore pin managed memory and pass a handle of the right width
 * themselves. The structs mirror native layouts field by field, relying on C#'s default sequential
 * layout for structs.
 */
using System;
using System.Runtime.InteropServices;

namespace NOpus
{
    /// <summary>
    /// internal, so these raw entry points are not visible outside the assembly.
    /// </summary>
    internal class WebRtcAecMarshal
    {
        /// <summary>
        /// Error codes returned by the native calls. The static readonly set and the
        /// underscore-prefixed const set hold the same values.
        /// </summary>
        public static readonly Int32 AEC_UNSPECIFIED_ERROR = 12000;
        public static readonly Int32 AEC_UNSUPPORTED_FUNCTION_ERROR = 12001;
        public static readonly Int32 AEC_UNINITIALIZED_ERROR = 12002;
        public static readonly Int32 AEC_NULL_POINTER_ERROR = 12003;
        public static readonly Int32 AEC_BAD_PARAMETER_ERROR = 12004;
        public static readonly Int32 AEC_BAD_PARAMETER_WARNING = 12050;
        public static readonly Int32 MODE_kAecNlpConservative = 0;
        public static readonly Int32 MODE_kAecNlpModerate = 1;
        public static readonly Int32 MODE_kAecNlpAggressive = 2;

        /// <summary>
        /// Only these const forms can serve in enum initializers, as SuppressionLevel does with the
        /// _MODE values, because static readonly fields are not compile-time constants.
        /// </summary>
        public const int _AEC_UNSPECIFIED_ERROR = 12000;
        public const int _AEC_UNSUPPORTED_FUNCTION_ERROR = 12001;
        public const int _AEC_UNINITIALIZED_ERROR = 12002;
        public const int _AEC_NULL_POINTER_ERROR = 12003;
        public const int _AEC_BAD_PARAMETER_ERROR = 12004;
        public const int _AEC_BAD_PARAMETER_WARNING = 12050;
        public const int _MODE_kAecNlpConservative = 0;
        public const int _MODE_kAecNlpModerate = 1;
        public const int _MODE_kAecNlpAggressive = 2;

        // Public Interfaces
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_Create(IntPtr aecInst);

        /// <summary>
        /// Takes the handle value itself, while WebRtcAec_Create takes the address of the field
        /// that receives it.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_Free(IntPtr aecInst);

        /// <summary>
        /// The wrapper passes its sampleRate and scSampFreq in this order.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_Init(IntPtr aecInst,
            Int32 sampFreq,
            Int32 scSampFreq);

        /// <summary>
        /// farend points at float samples, and the caller narrows the count to Int16.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_BufferFarend(IntPtr aecInst,
            IntPtr farend,
            Int16 nrOfSamples);

        /// <summary>
        /// The argument order is low and high band input, low and high band output, sample count,
        /// sound card buffer delay in milliseconds, then skew, which is how ProcessCaptureAudio
        /// supplies them.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_Process(IntPtr aecInst,
            IntPtr nearend,
            IntPtr nearendH,
            IntPtr outL,
            IntPtr outH,
            Int16 nrOfSamples,
            Int16 msInSndCardBuf,
            Int32 skew);

        /// <summary>
        /// AecConfig is passed by value, so the native side receives a copy of the struct.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_set_config(IntPtr handle, AecConfig config);

        /// <summary>
        /// status is the address of an int that the native side writes the echo flag into.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_get_echo_status(IntPtr handle, IntPtr status);

        /// <summary>
        /// metrics must point at an AecMetrics-sized block that the native side fills.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_GetMetrics(IntPtr handle, IntPtr metrics);

        /// <summary>
        /// median and std are addresses of ints that receive the results.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_GetDelayMetrics(IntPtr handle, IntPtr median, IntPtr std);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_get_error_code(IntPtr aecInst);

        // Internal functions (used only internally by webrtc)
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr WebRtcAec_aec_core(IntPtr handle);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_CreateAec(IntPtr aec);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_FreeAec(IntPtr aec);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_InitAec(IntPtr aec, int sampFreq);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcAec_BufferFarendPartition(IntPtr aec, IntPtr farend);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcAec_ProcessFrame(IntPtr aec,
            IntPtr nearend,
            IntPtr nearendH,
            int knownDelay,
            IntPtr outL,
            IntPtr outH);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_MoveFarReadPtr(IntPtr aec, int elements);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_GetDelayMetricsCore(IntPtr self,
            IntPtr median,
            IntPtr std);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_echo_state(IntPtr self);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcAec_GetEchoStats(IntPtr self,
            IntPtr erl,
            IntPtr erle,
            IntPtr a_nlp);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcAec_SetConfigCore(IntPtr self,
            int nlp_mode,
            int metrics_mode,
            int delay_logging);

        /// <summary>
        /// enable takes 1 or 0, which is how Configure passes its boolean flags.
        /// </summary>
        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcAec_enable_reported_delay(IntPtr self, int enable);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_reported_delay_enabled(IntPtr self);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcAec_enable_delay_correction(IntPtr self, int enable);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_delay_correction_enabled(IntPtr self);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcAec_system_delay(IntPtr self);

        [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcAec_SetSystemDelay(IntPtr self, int delay);

        /// <summary>
        /// Field order and widths (three Int16 values, then an int) define what set_config reads,
        /// so reordering the fields changes the meaning of each value.
        /// </summary>
        internal struct AecConfig
        {
            public Int16 nlpMode;
            public Int16 skewMode;
            public Int16 metricsMode;
            public int delay_logging;
        }

        /// <summary>
        /// Four ints per statistic. GetMetrics copies max and min into fields named maximum and
        /// minimum.
        /// </summary>
        internal struct AecLevel
        {
            public int instant;
            public int average;
            public int max;
            public int min;
        }

        /// <summary>
        /// Sixteen ints in total, filled through the pointer given to WebRtcAec_GetMetrics. Member
        /// order decides which statistic lands in each block.
        /// </summary>
        internal struct AecMetrics
        {
            public AecLevel rerl;
            public AecLevel erl;
            public AecLevel erle;
            public AecLevel aNlp;
        }
    }
}
