/*
 * Binds SpeexDSP preprocessor functions in libspeexdsp with cdecl calling and lists the request
 * IDs for speex_preprocess_ctl. The IDs appear twice with equal values, once as compile-time
 * constants and once as static readonly fields.
 */
using System;
using System.Runtime.InteropServices;

namespace NOpus
{
    internal static class SpeexPreprocessorMarshal
    {
        // preprocess ctl macros (from speex_preprocess.h)
        public const Int32 _SPEEX_PREPROCESS_SET_DENOISE = (0);
        /// <summary>
        /// Every setting comes as a pair from 0 to 31: the set request is even and its get request
        /// is the next odd number.
        /// </summary>
        public const Int32 _SPEEX_PREPROCESS_GET_DENOISE = (1);
        public const Int32 _SPEEX_PREPROCESS_SET_AGC = (2);
        public const Int32 _SPEEX_PREPROCESS_GET_AGC = (3);
        /// <summary>
        /// VAD switches the voice activity result that speex_preprocess_run returns;
        /// SpeexPreprocessor sends it through the readonly copy.
        /// </summary>
        public const Int32 _SPEEX_PREPROCESS_SET_VAD = (4);
        public const Int32 _SPEEX_PREPROCESS_GET_VAD = (5);
        public const Int32 _SPEEX_PREPROCESS_SET_AGC_LEVEL = (6);
        public const Int32 _SPEEX_PREPROCESS_GET_AGC_LEVEL = (7);
        public const Int32 _SPEEX_PREPROCESS_SET_DEREVERB = (8);
        public const Int32 _SPEEX_PREPROCESS_GET_DEREVERB = (9);
        public const Int32 _SPEEX_PREPROCESS_SET_DEREVERB_LEVEL = (10);
        public const Int32 _SPEEX_PREPROCESS_GET_DEREVERB_LEVEL = (11);
        public const Int32 _SPEEX_PREPROCESS_SET_DEREVERB_DECAY = (12);
        public const Int32 _SPEEX_PREPROCESS_GET_DEREVERB_DECAY = (13);
        public const Int32 _SPEEX_PREPROCESS_SET_PROB_START = (14);
        public const Int32 _SPEEX_PREPROCESS_GET_PROB_START = (15);
        public const Int32 _SPEEX_PREPROCESS_SET_PROB_CONTINUE = (16);
        public const Int32 _SPEEX_PREPROCESS_GET_PROB_CONTINUE = (17);
        public const Int32 _SPEEX_PREPROCESS_SET_NOISE_SUPPRESS = (18);
        public const Int32 _SPEEX_PREPROCESS_GET_NOISE_SUPPRESS = (19);
        public const Int32 _SPEEX_PREPROCESS_SET_ECHO_SUPPRESS = (20);
        public const Int32 _SPEEX_PREPROCESS_GET_ECHO_SUPPRESS = (21);
        public const Int32 _SPEEX_PREPROCESS_SET_ECHO_SUPPRESS_ACTIVE = (22);
        public const Int32 _SPEEX_PREPROCESS_GET_ECHO_SUPPRESS_ACTIVE = (23);
        /// <summary>
        /// Takes an echo canceller state from speex_echo_state_init so the preprocessor can
        /// suppress residual echo.
        /// </summary>
        public const Int32 _SPEEX_PREPROCESS_SET_ECHO_STATE = (24);
        public const Int32 _SPEEX_PREPROCESS_GET_ECHO_STATE = (25);
        public const Int32 _SPEEX_PREPROCESS_SET_AGC_INCREMENT = (26);
        public const Int32 _SPEEX_PREPROCESS_GET_AGC_INCREMENT = (27);
        public const Int32 _SPEEX_PREPROCESS_SET_AGC_DECREMENT = (28);
        public const Int32 _SPEEX_PREPROCESS_GET_AGC_DECREMENT = (29);
        public const Int32 _SPEEX_PREPROCESS_SET_AGC_MAX_GAIN = (30);
        public const Int32 _SPEEX_PREPROCESS_GET_AGC_MAX_GAIN = (31);

        /// <summary>
        /// A null return means creation failed; the caller checks for it.
        /// </summary>
        [DllImport("libspeexdsp", EntryPoint = "speex_preprocess_state_init", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr speex_preprocess_state_init(
            Int32 frame_size,
            Int32 sampling_rate
        );

        [DllImport("libspeexdsp", EntryPoint = "speex_preprocess_state_destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_preprocess_state_destroy(IntPtr st);

        /// <summary>
        /// Processes the frame at x in place and returns the voice activity result.
        /// </summary>
        [DllImport("libspeexdsp", EntryPoint = "speex_preprocess_run", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 speex_preprocess_run(IntPtr st, IntPtr x);

        /// <summary>
        /// Updates internal estimates from x without writing any output.
        /// </summary>
        [DllImport("libspeexdsp", EntryPoint = "speex_preprocess_estimate_update", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_preprocess_estimate_update(IntPtr st, IntPtr x);

        /// <summary>
        /// ptr points to the value for a set request or to storage for a get request; the result is
        /// zero on success.
        /// </summary>
        [DllImport("libspeexdsp", EntryPoint = "speex_preprocess_ctl", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 speex_preprocess_ctl(IntPtr st, Int32 request, IntPtr ptr);

        /// <summary>
        /// Three-argument form that takes an echo pointer as well as the frame.
        /// </summary>
        [DllImport("libspeexdsp", EntryPoint = "speex_preprocess", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 speex_preprocess(IntPtr st, IntPtr x, IntPtr echo);



        // preprocess ctl macros (from speex_preprocess.h)
        public static readonly int SPEEX_PREPROCESS_SET_DENOISE = (0);
        /// <summary>
        /// This block of readonly fields, starting at SET_DENOISE above, repeats the constant IDs;
        /// keep each one equal to its const.
        /// </summary>
        public static readonly int SPEEX_PREPROCESS_GET_DENOISE = (1);
        public static readonly int SPEEX_PREPROCESS_SET_AGC = (2);
        public static readonly int SPEEX_PREPROCESS_GET_AGC = (3);
        public static readonly int SPEEX_PREPROCESS_SET_VAD = (4);
        public static readonly int SPEEX_PREPROCESS_GET_VAD = (5);
        public static readonly int SPEEX_PREPROCESS_SET_AGC_LEVEL = (6);
        public static readonly int SPEEX_PREPROCESS_GET_AGC_LEVEL = (7);
        public static readonly int SPEEX_PREPROCESS_SET_DEREVERB = (8);
        public static readonly int SPEEX_PREPROCESS_GET_DEREVERB = (9);
        public static readonly int SPEEX_PREPROCESS_SET_DEREVERB_LEVEL = (10);
        public static readonly int SPEEX_PREPROCESS_GET_DEREVERB_LEVEL = (11);
        public static readonly int SPEEX_PREPROCESS_SET_DEREVERB_DECAY = (12);
        public static readonly int SPEEX_PREPROCESS_GET_DEREVERB_DECAY = (13);
        public static readonly int SPEEX_PREPROCESS_SET_PROB_START = (14);
        public static readonly int SPEEX_PREPROCESS_GET_PROB_START = (15);
        public static readonly int SPEEX_PREPROCESS_SET_PROB_CONTINUE = (16);
        public static readonly int SPEEX_PREPROCESS_GET_PROB_CONTINUE = (17);
        public static readonly int SPEEX_PREPROCESS_SET_NOISE_SUPPRESS = (18);
        public static readonly int SPEEX_PREPROCESS_GET_NOISE_SUPPRESS = (19);
        public static readonly int SPEEX_PREPROCESS_SET_ECHO_SUPPRESS = (20);
        public static readonly int SPEEX_PREPROCESS_GET_ECHO_SUPPRESS = (21);
        public static readonly int SPEEX_PREPROCESS_SET_ECHO_SUPPRESS_ACTIVE = (22);
        public static readonly int SPEEX_PREPROCESS_GET_ECHO_SUPPRESS_ACTIVE = (23);
        public static readonly int SPEEX_PREPROCESS_SET_ECHO_STATE = (24);
        public static readonly int SPEEX_PREPROCESS_GET_ECHO_STATE = (25);
        public static readonly int SPEEX_PREPROCESS_SET_AGC_INCREMENT = (26);
        public static readonly int SPEEX_PREPROCESS_GET_AGC_INCREMENT = (27);
        public static readonly int SPEEX_PREPROCESS_SET_AGC_DECREMENT = (28);
        public static readonly int SPEEX_PREPROCESS_GET_AGC_DECREMENT = (29);
        public static readonly int SPEEX_PREPROCESS_SET_AGC_MAX_GAIN = (30);
        public static readonly int SPEEX_PREPROCESS_GET_AGC_MAX_GAIN = (31);

    }
}
