using System;
using System.Runtime.InteropServices;

namespace NOpus
{
   internal class WebRtcAgcMarshal
   {
      /// <summary>
      /// Mode code 0 leaves the mode unchanged. The WebRtcAgc.Mode enum does not map it.
      /// </summary>
      public const int _MODE_kAgcModeUnchanged = 0;
      public const int _MODE_kAdaptiveAnalog = 1;
      public const int _MODE_kAdaptiveDigital = 2;
      public const int _MODE_kFixedDigital = 3;

      /// <summary>
      /// Native error codes. The wrappers do not translate them; they only include them in
      /// exception messages.
      /// </summary>
      public const int _AGC_UNSPECIFIED_ERROR = 18000;
      public const int _AGC_UNSUPPORTED_FUNCTION_ERROR = 18001;
      public const int _AGC_UNINITIALIZED_ERROR = 18002;
      public const int _AGC_NULL_POINTER_ERROR = 18003;
      public const int _AGC_BAD_PARAMETER_ERROR = 18004;
      public const int _AGC_BAD_PARAMETER_WARNING = 18050;

      /// <summary>
      /// The layout must match the native config struct: two Int16 fields followed by one byte,
      /// passed by value to WebRtcAgc_set_config.
      /// </summary>
      [StructLayout(LayoutKind.Sequential)]
      internal struct WebRtcAgcConfig
      {
         /// <summary>
         /// The value is a positive number of dB below full scale. For example, 3 means -3 dBOv.
         /// </summary>
         public Int16 targetLevelDbfs;  // default 3 (-3 dBOv)
         public Int16 compressionGaindB;// default 9 dB
         public byte limiterEnable; // default kAgcTrue (on)
      }

      /*
       * This function processes a 10 ms frame of far-end speech to determine
       * if there is active speech. Far-end speech length can be either 10 ms or
       * 20 ms. The length of the input speech vector must be given in samples
       * (80/160 when FS=8000, and 160/320 when FS=16000 or FS=32000).
       *
       * Input:
       *      - agcInst       : AGC instance.
       *      - inFar         : Far-end input speech vector (10 or 20 ms)
       *      - samples       : Number of samples in input vector
       *
       * Return value         :  12000-12999 - Warning
       *                          0 - Normal operation.
       *                         -1 - Error
       */
      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcAgc_AddFarend(IntPtr agcInst,
                                          IntPtr inFar,
                                          Int16 samples);

      /*
       * This function processes a 10 ms frame of microphone speech to determine
       * if there is active speech. Microphone speech length can be either 10 ms
       * or 20 ms. The length of the input speech vector must be given in samples
       * (80/160 when FS=8000, and 160/320 when FS=16000 or FS=32000).
       *
       * Input:
       *      - agcInst       : AGC instance.
       *      - inMic         : Microphone input speech vector for each band
       *      - num_bands     : Number of bands in input vector
       *      - samples       : Number of samples in input vector
       *
       * Return value         :  12000-12999 - Warning
       *                          0 - Normal operation.
       *                         -1 - Error
       */
      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcAgc_AddMic(IntPtr agcInst,
                                          IntPtr inMic,
                                          Int16 num_bands,
                                          Int16 samples);

      /*
       * This function processes a 10/20 ms frame and adjusts (normalizes) the gain both
       * analog and digitally. The gain adjustments are done only during active
       * periods of speech. The length of the speech vectors must be given in samples
       * (80/160 when FS=8000, and 160/320 when FS=16000 or FS=32000). The echo
       * parameter can be used to ensure the AGC will not adjust upward in the
       * presence of echo.
       *
       * This function should be called after process the far-end frame to populate
       * the analog gain level.
       *
       * Input:
       *      - agcInst       : AGC instance
       *      - inMic         : Microphone input speech vector for each band (first half)
       *      - num_bands     : Number of bands in input vector: drops 2nd half of first element
       *      - samples       : Number of samples in input/output vector
       *      - micLevelIn    : Input analog level (from OS)
       *
       * Output:
       *      - micLevelOut   : Adjusted analog level
       *
       * Return value         :  12000-12999 - Warning
       *                          0 - Normal operation.
       *                         -1 - Error
       */
      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcAgc_VirtualMic(IntPtr agcInst,
                                             IntPtr inMic,
                                             Int16 num_bands,
                                             Int16 samples,
                                             int micLevelIn,
                                             IntPtr micLevelOut);

      /*
       * This function processes a 10/20 ms frame and adjusts (normalizes) the gain both
       * analog and digitally. The gain adjustments are done only during active
       * periods of speech. The length of the speech vectors must be given in samples
       * (80/160 when FS=8000, and 160/320 when FS=16000 or FS=32000). The echo
       * parameter can be used to ensure the AGC will not adjust upward in the
       * presence of echo.
       *
       * This function should be called after process the far-end frame to populate
       * the analog gain level.
       *
       * Input:
       *      - agcInst       : AGC instance.
       *      - inNear        : Near-end input speech vector for each band
       *      - num_bands     : Number of bands in input/output vector
       *      - samples       : Number of samples in input/output vector
       *      - inMicLevel    : Analog level approximately matching the OS mic level
       *      - echo          : Set to 0 if the signal passed to add_mic is
       *                        almost certainly free of echo; otherwise set
       *                        to 1. If you have no information regarding echo
       *                        set to 0.
       *
       * Output:
       *      - outMicLevel    : Adjusted analog level determined by exact behavior
       *                         of the analog control implementation (may be a no-op).
       *                         Must be the value that is given as (input) micLevelIn at the next frame
       *      - out            : Speech output speech vector for each band
       *      - saturationWarning : A returned value of 1 indicates a saturation event
       *                            has occurred and the volume cannot be further
       *                            reduced. Otherwise will be set to 0.
       *
       * Return value:         :  12000-12999 - Warning
       *                          0 - Normal operation.
       *                         -1 - Error
       */
      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcAgc_Process(IntPtr agcInst,
                                          IntPtr inNear,
                                          Int16 num_bands,
                                          Int16 samples,
                                          IntPtr output,
                                          int inMicLevel,
                                          IntPtr outMicLevel,
                                          Int16 echo,
                                          IntPtr saturationWarning);

      /*
       * This function sets the config parameters (targetLevelDbfs,
       * compressionGaindB and limiterEnable).
       *
       * Input:
       *      - agcInst       : AGC instance
       *      - config        : config struct
       *
       * Output:
       *
       * Return value         :  12000-12999 - Warning
       *                          0 - Normal operation.
       *                         -1 - Error
       */
      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcAgc_set_config(IntPtr agcInst,
                                                     WebRtcAgcConfig config);

      /*
       * This function returns the config parameters (targetLevelDbfs,
       * compressionGaindB and limiterEnable).
       *
       * Input:
       *      - agcInst       : AGC instance
       *
       * Output:
       *      - config        : config struct
       *
       * Return value         :  12000-12999 - Warning
       *                          0 - Normal operation.
       *                         -1 - Error
       */
      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcAgc_get_config(IntPtr agcInst, IntPtr config);

      /*
       * This function creates an AGC instance, which will contain the state
       * information for one (duplex) channel.
       */
      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcAgc_Create(IntPtr agcInst);

      /*
       * This function frees the AGC instance created at the beginning.
       *
       * Input:
       *      - agcInst       : AGC instance.
       *
       * Return value         :  0 - Ok
       *                        -1 - Error
       */
      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcAgc_Free(IntPtr agcInst);

      /*
       * This function initializes an AGC instance.
       *
       * Input:
       *      - agcInst       : AGC instance.
       *      - minLevel      : Minimum possible mic level
       *      - maxLevel      : Maximum possible mic level
       *      - agcMode       : 0 - Unchanged
       *                        1 - Adaptive Analog Automatic Gain Control -3dBOv
       *                        2 - Adaptive Digital Automatic Gain Control -3dBOv
       *                        3 - Fixed Digital Gain 0dB
       *      - fs            : Sampling frequency
       *
       * Return value         :  12000-12999 - Warning
       *                          0 - Normal operation.
       *                         -1 - Error
       */
      [DllImport("libVAD", CallingConvention = CallingConvention.Cdecl)]
      public static extern int WebRtcAgc_Init(IntPtr agcInst,
                                              int minLevel,
                                              int maxLevel,
                                              Int16 agcMode,
                                              int fs);

      /// <summary>
      /// Same values as the const fields above, kept as readonly fields. These copies are read at
      /// run time and not inlined at compile time.
      /// </summary>
      public static readonly int MODE_kAgcModeUnchanged = 0;
      public static readonly int MODE_kAdaptiveAnalog = 1;
      public static readonly int MODE_kAdaptiveDigital = 2;
      public static readonly int MODE_kFixedDigital = 3;

      public static readonly int AGC_UNSPECIFIED_ERROR = 18000;
      public static readonly int AGC_UNSUPPORTED_FUNCTION_ERROR = 18001;
      public static readonly int AGC_UNINITIALIZED_ERROR = 18002;
      public static readonly int AGC_NULL_POINTER_ERROR = 18003;
      public static readonly int AGC_BAD_PARAMETER_ERROR = 18004;
      public static readonly int AGC_BAD_PARAMETER_WARNING = 18050;
   }
}
