/*
 * Declares SpeexDSP echo-canceller entry points in libspeexdsp with cdecl calling, plus control
 * request IDs kept both as constants and as readonly fields of equal value. Every function that
 * takes a state expects the pointer from speex_echo_state_init. speex_echo_state_destroy must be
 * the last call on that pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace NOpus
{
    internal static class SpeexEchoCancellerMarshal
    {

        // speex_echo_state_ctl() IDs
        public const Int32 _SPEEX_ECHO_GET_FRAME_SIZE = (3);
        /// <summary>
        /// Control IDs passed as the request argument of speex_echo_ctl.
        /// </summary>
        public const Int32 _SPEEX_ECHO_SET_SAMPLING_RATE = (24);
        public const Int32 _SPEEX_ECHO_GET_SAMPLING_RATE = (25);
        
        [DllImport("libspeexdsp", EntryPoint = "speex_echo_state_init", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr speex_echo_state_init(Int32 frame_size, Int32 filter_length);

        [DllImport("libspeexdsp", EntryPoint = "speex_echo_cancellation", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_echo_cancellation(
            IntPtr st, 
            IntPtr rec, 
            IntPtr play, 
            IntPtr output
        );

        [DllImport("libspeexdsp", EntryPoint = "speex_echo_capture", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_echo_capture(
            IntPtr st,
            IntPtr rec,
            IntPtr output
        );

        [DllImport("libspeexdsp", EntryPoint = "speex_echo_playback", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_echo_playback(
            IntPtr st,
            IntPtr play
        );


        [DllImport("libspeexdsp", EntryPoint = "speex_echo_state_reset", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_echo_state_reset(IntPtr st);

        [DllImport("libspeexdsp", EntryPoint = "speex_echo_state_destroy", CallingConvention = CallingConvention.Cdecl)]
        public static extern void speex_echo_state_destroy(IntPtr st);

        /// <summary>
        /// ptr points to the value for a set request or to storage for a get request; the Int32
        /// result is a status code.
        /// </summary>
        [DllImport("libspeexdsp", EntryPoint = "speex_echo_ctl", CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 speex_echo_ctl(IntPtr st, Int32 request, IntPtr ptr);



        // speex_echo_state_ctl() IDs
        public static readonly int SPEEX_ECHO_GET_FRAME_SIZE = (3);
        /// <summary>
        /// Readonly copies of the IDs above; the two sets must keep equal values.
        /// </summary>
        public static readonly int SPEEX_ECHO_SET_SAMPLING_RATE = (24);
        public static readonly int SPEEX_ECHO_GET_SAMPLING_RATE = (25);
    }
}
