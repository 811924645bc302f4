/*
 * Splits 16-bit audio into a low band and a high band and joins them back together through native
 * QMF routines. Filter state lives in managed int arrays between calls. Analysis and synthesis
 * each own a pair of six-element state arrays, which are pinned and passed on every call so the
 * native filter continues from the previous frame. Feeding unrelated streams through one instance
 * would therefore carry state from one into the other. The file also declares the native entry
 * points and the inline layouts of several resampler state structs.
 */
using System;
using System.Runtime.InteropServices;

namespace NOpus
{
    /// <summary>
    /// C# wrapper for WebRtc Splitting Filter, Audio Processing module in C++
    /// </summary>
    public class WebRtcSplittingFilterTwoBands
    {
        /// <summary>
        /// Just constants
        /// </summary>
        const int kStateSize = 6;
        /// <summary>
        /// Upper bound on the number of input samples AnalysisQMF processes per call. For example,
        /// 320 samples split into two bands of 160. SynthesisQMF does not check this bound.
        /// </summary>
        const int kMaxBandFrameLength = 320;
        #region Array attributes for high- and low-pass band processing, of analysis and syntheses QMF channels
        /// <summary>
        /// Symmetric QMF-structure additive forming synthesis, high- and low-pass analysis (FIR) QFM channel attributes
        /// <para>Size=kStateSize=6</para>
        /// </summary>
        private int[] analysis_state1;
        /// <summary>
        /// Size=kStateSize=6
        /// </summary>
        private int[] analysis_state2;
        /// <summary>
        /// Size=kStateSize=6
        /// </summary>
        private int[] synthesis_state1;
        /// <summary>
        /// Size=kStateSize=6
        /// </summary>
        private int[] synthesis_state2;
        #endregion
        
        /// <summary>
        /// Every filter state starts at zero, so the first frame is filtered as if preceded by
        /// silence.
        /// </summary>
        public WebRtcSplittingFilterTwoBands()
        {
            analysis_state1 = new int[kStateSize];
            analysis_state2 = new int[kStateSize];
            synthesis_state1 = new int[kStateSize];
            synthesis_state2 = new int[kStateSize];
            for(int i = 0; i <  kStateSize; ++i)
            {
                analysis_state1[i] = 0;
                analysis_state2[i] = 0;
                synthesis_state1[i] = 0;
                synthesis_state2[i] = 0;
            }
        }
        /// <summary>
        /// Splits a 0-15kHz signal into two bands
        /// </summary>
        /// <param name="outputLowBand">lower frequency band</param>
        /// <param name="outputHighBand">upper frequency band</param>
        public unsafe void AnalysisQMF(short[] inputAudio, short[] outputLowBand, short[] outputHighBand, int inputOffset = 0, int inputLength = 0)
        {
            // A length of 0 means the whole array, so an explicit zero-length run cannot be
            // requested. For example, a 320-sample array with the default length processes 320
            // samples.
            int inputLength_ = inputLength == 0 ? inputAudio.Length : inputLength;
            if (inputLength_ > kMaxBandFrameLength)
            {
                throw new ArgumentOutOfRangeException("WebRtcSplittingFilterTwoBands: AnalysisQMF(): Input audio processing length must not exceed sample count of: " + kMaxBandFrameLength);
            }
            // Integer division sets the required band size. For example, an input length of 320
            // needs two 160-sample band arrays, and 319 needs 159 each.
            if (inputLength_ / 2 != outputLowBand.Length || inputLength_ / 2 != outputHighBand.Length)
            {
                throw new ArgumentException("WebRtcSplittingFilterTwoBands: AnalysisQMF(): Band lengths must be half the processing length!");
            }
            // The run must fit inside the input. For example, offset 320 with length 320 requires
            // an array of at least 640 samples.
            if(inputOffset + inputLength_ > inputAudio.Length)
            {
                throw new ArgumentException("WebRtcSplittingFilterTwoBands: AnalysisQMF(): Processing offset, length overruns the input buffer!");
            }
            // The state arrays are pinned so the native filter can update them in place, and those
            // updates carry into the next call.
            fixed (int* analysis_tmp1 = &analysis_state1[0])
            {
                fixed (int* analysis_tmp2 = &analysis_state2[0])
                {
                    fixed (short* pIn = inputAudio)
                    {
                        fixed (short* pLow = outputLowBand)
                        {
                            fixed (short* pHigh = outputHighBand)
                            {
                                // The offset counts shorts, so it is scaled by 2 bytes. For
                                // example, offset 160 moves the start 320 bytes in.
                                IntPtr start = new IntPtr(((IntPtr)pIn).ToInt64() + 2 * inputOffset); // 2 bytes per short/float // Move pointer to read data starting from user-defined position
                                // The full input length is passed, and the native routine writes
                                // half of it to each band array.
                                WebRtcSplMarshal.WebRtcSpl_AnalysisQMF(start, inputLength_, (IntPtr)pLow, (IntPtr)pHigh, (IntPtr)analysis_tmp1, (IntPtr)analysis_tmp2);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Merges two bands into one, and recovers back the 0-15kHz signal
        /// </summary>
        /// <param name="inputLowBand">lower frequency band</param>
        /// <param name="inputHighBand">upper frequency band</param>
        public unsafe void SynthesisQMF(short[] inputLowBand, short[] inputHighBand, short[] outputAudio, int outputOffset = 0, int outputLength = 0)
        {
            // As in analysis, a length of 0 selects the whole output array.
            int outputLength_ = outputLength == 0 ? outputAudio.Length : outputLength;
            // Each band must be exactly half the output run. For example, two 160-sample bands
            // rebuild 320 output samples.
            if(outputLength_  != inputLowBand.Length * 2 || outputLength_ != inputHighBand.Length * 2)
            {
                throw new ArgumentException("WebRtcSplittingFilterTwoBands: SynthesisQMF(): Processing length of output audio must be twice the length of input low band and input high band!");
            }
            if(outputOffset + outputLength_ > outputAudio.Length)
            {
                throw new ArgumentException("WebRtcSplittingFilterTwoBands: SynthesisQMF(): Processing offset, length overruns the output buffer!");
            }
            fixed (int* synthesis_tmp1 = &synthesis_state1[0])
            {
                fixed (int* synthesis_tmp2 = &synthesis_state2[0])
                {
                    fixed (short* pLow = inputLowBand)
                    {
                        fixed (short* pHigh = inputHighBand)
                        {
                            fixed(short* pOut = outputAudio)
                            {
                                IntPtr start = new IntPtr(((IntPtr)pOut).ToInt64() + 2 * outputOffset); // 2 bytes per short/float // Move pointer to write data starting from user-defined position
                                // The native call takes the band length, which is the output
                                // length divided by 2, and writes twice that many samples from the
                                // offset position.
                                WebRtcSplMarshal.WebRtcSpl_SynthesisQMF((IntPtr)pLow, (IntPtr)pHigh, outputLength_ / 2, start, (IntPtr)synthesis_tmp1, (IntPtr)synthesis_tmp2);
                            }
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Entry points for the splitting filter. Each state argument is the address of a pinned
    /// six-int array supplied by WebRtcSplittingFilterTwoBands.
    /// </summary>
    class WebRtcSplMarshal
    {
        const string NativeDLLAlias = "libVAD";

        /// <summary>
        /// Splits a 0-15 kHz signal into two bands
        /// </summary>
        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcSpl_AnalysisQMF(IntPtr in_data, int in_data_length, IntPtr low_band, IntPtr high_band, IntPtr filter_state1, IntPtr filter_state2);

        /// <summary>
        /// Merges two bands into one signal ranging 0-15 kHz
        /// </summary>
        [DllImport(NativeDLLAlias, CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebRtcSpl_SynthesisQMF(IntPtr low_band, IntPtr high_band, int band_length, IntPtr out_data, IntPtr filter_state1, IntPtr filter_state2);

        /// <summary>
        /// The fixed buffers lay these structs out as consecutive ints inline. For example, this
        /// one holds 8+8+8 = 24 ints, the 48-to-16 kHz struct holds 32, the 48-to-8 kHz struct 40
        /// and the 8-to-48 kHz struct 32.
        /// </summary>
        internal unsafe struct WebRtcSpl_State16khzTo48khz
        {
            private fixed int S_16_32[8];
            private fixed int S_32_24[8];
            private fixed int S_24_48[8];
        }
        internal unsafe struct WebRtcSpl_State48khzTo16khz
        {
            private fixed int S_48_48[16];
            private fixed int S_48_32[8];
            private fixed int S_32_16[8];
        }
        internal unsafe struct WebRtcSpl_State48khzTo8khz
        {
            private fixed int S_48_24[8];
            private fixed int S_24_24[16];
            private fixed int S_24_16[8];
            private fixed int S_16_8[8];
        }
        internal unsafe struct WebRtcSpl_State8khzTo48khz
        {
            private fixed int S_8_16[8];
            private fixed int S_16_12[8];
            private fixed int S_12_24[8];
            private fixed int S_24_48[8];
        }
    }
}
