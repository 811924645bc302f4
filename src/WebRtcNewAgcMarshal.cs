/*
 * Declares the entry points of the native "libVAD" library for an automatic gain control manager,
 * together with private tuning constants. Every entry point uses the Cdecl calling convention and
 * takes a native handle as its first argument. Audio and gain results cross the boundary as raw
 * IntPtr addresses, so the caller must pin or allocate that memory for the duration of each call.
 */
using System;
using System.Runtime.InteropServices;

namespace NOpus
{
    class WebRtcNewAgcMarshal
    {
        /// <summary>
        /// Library name that the runtime loader resolves. The noise suppression, splitting filter
        /// and VAD marshal classes use the same alias, so all their entry points load from one
        /// native library.
        /// </summary>
        const string NativeDLLAlias = "libVAD";
        private const int kClippedLevelMin = 170;
        private const int kClippedLevelStep = 15;
        private const float kClippedRatioThreshold = 0.1f; // Threshold for triggering a digital peak level Adjustment.
        private const int kClippedWaitFrames = 300; // Amount of time (in frames) to wait between adjustments when no clipping is detected.
        private const int kLevelQuantizationSlack = 25;
        /// <summary>
        /// This is the only constant here that is visible outside the class.
        /// </summary>
        public const int kDefaultCompressionGain = 7;
        private const int kMaxCompressionGain = 12;
		private const int kMinCompressionGain = 2;
		private const float kCompressionGainStep = 0.05f;
		private const int kMaxMicLevel = 255;
		private const int kMinMicLevel = 12;
		private const int kMinInitMicLevel = 85; // Minimum initial volume level.
        private const int kMaxResidualGainChange = 15; // Maximum change in residual gain per Process() call.
        private const int kSurplusCompressionGain = 6; // Remaining error after initial compression
        // configuration.

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern void AgcManager_Create(IntPtr handle);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern void AgcManager_Destroy(IntPtr handle);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AgcManager_Initialize(IntPtr handle);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
		public static extern void AgcManager_AnalyzePreProcess(IntPtr handle, IntPtr audio, int num_channels, int samples_per_channel);

		[DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
		public static extern unsafe void AgcManager_Process(IntPtr handle, IntPtr audio, int length, int sample_rate_hz, IntPtr newCompressionGainDb);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern void AgcManager_SetLevel(IntPtr handle, int new_level);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern void AgcManager_SetMaxLevel(IntPtr handle, int level);
        
		[DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern void AgcManager_SetCaptureMuted(IntPtr handle, [MarshalAs(UnmanagedType.I1)] bool muted);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool AgcManager_capture_muted(IntPtr handle);

        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern float AgcManager_voice_probability(IntPtr handle);
    }
}
