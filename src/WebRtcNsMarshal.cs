/*
 * Declares the native noise suppression entry points in libVAD and the integer policy levels that
 * the WebRtcNs enum is built from. The const levels are compile-time values, and the static
 * readonly fields at the end hold the same numbers as run-time fields.
 */
using System;
using System.Runtime.InteropServices;

namespace NOpus
{
    static class WebRtcNsMarshal
    {
        const string NativeDLLAlias = "libVAD";

        /// <summary>
        /// These must be const because enum member initialisers need compile-time constants, and
        /// the readonly fields below cannot be used there.
        /// </summary>
        public const int _LEVEL_kNsMild = 0;
        public const int _LEVEL_kNsMedium = 1;
        public const int _LEVEL_kNsAggressive = 2;
        public const int _LEVEL_kNsVeryAggressive = 3;

        /// <summary>
        /// NS_inst here is the address of a handle field, which receives the created instance. The
        /// other calls take the instance value itself.
        /// </summary>
        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcNs_Create(IntPtr NS_inst);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcNs_Free(IntPtr NS_inst);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcNs_Init(IntPtr NS_inst, int fs);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebRtcNs_set_policy(IntPtr NS_inst, int mode);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcNs_Analyze(IntPtr NS_inst, IntPtr spframe);

        /// <summary>
        /// spframe and outframe each point to a table of band pointers, and num_bands gives how
        /// many entries each table holds.
        /// </summary>
        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcNs_Process(IntPtr NS_inst, IntPtr spframe, int num_bands, IntPtr outframe);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern float WebRtcNs_prior_speech_probability(IntPtr handle);

        public static readonly int LEVEL_kNsMild = 0;
        public static readonly int LEVEL_kNsMedium = 1;
        public static readonly int LEVEL_kNsAggressive = 2;
        public static readonly int LEVEL_kNsVeryAggressive = 3;
    }
}
