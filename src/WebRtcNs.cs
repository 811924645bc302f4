/*
 * Wraps a native noise suppression instance. The constructor creates it, initialises it with the
 * sample rate and sets the policy level, and throws on any non-zero status. Each 10 ms frame is
 * then fed first to AnalyzeLBand (low band only) and then to ProcessBands, which passes low and
 * high band input and output buffers through arrays of band pointers. The native handle is kept in
 * an int or a long field, chosen by IntPtr.Size, and every call picks the matching field by the
 * same test. The finalizer frees the instance.
 */
using System;

namespace NOpus
{
    /// <summary>
    /// C# DllImport wrapper, for Noise suppression component from WebRTC
    /// </summary>
    public class WebRtcNs
    {
        /// <summary>
        /// Each member's integer value is cast and passed directly to WebRtcNs_set_policy, so the
        /// enum values must stay equal to the native levels 0 to 3.
        /// </summary>
        public enum Level
        {
            NsMild = WebRtcNsMarshal._LEVEL_kNsMild,
            NsMedium = WebRtcNsMarshal._LEVEL_kNsMedium,
            NsAggressive = WebRtcNsMarshal._LEVEL_kNsAggressive,
            NsVeryAggressive = WebRtcNsMarshal._LEVEL_kNsVeryAggressive,
        };
        /// <summary>
        /// Holds the native instance address in a 32-bit process. In a 64-bit process handlePtr64
        /// is used instead. Only one of the two is ever written, and the other stays zero.
        /// </summary>
        private int handlePtr;
        private long handlePtr64;
        private int sampleRate;
        private Level level;
        /// <summary>
        /// sampleRate goes to the native Init call and is also stored for the 10 ms length checks
        /// in AnalyzeLBand and ProcessBands.
        /// </summary>
        public unsafe WebRtcNs(int sampleRate, Level level = Level.NsMild)
        {
            int result = 0;
            if(IntPtr.Size == 4) //32-bit architecture
            {
                // Pinning the field lets its address be passed to WebRtcNs_Create, which writes
                // the new instance pointer into it. That is why the following calls read handlePtr
                // only after Create returns.
                fixed (int* p = &handlePtr)
                {
                    result = WebRtcNsMarshal.WebRtcNs_Create((IntPtr)p);
                    if (result != 0)
                    {
                        throw new InvalidOperationException("WebRtcNs: WebRtcNs_Create error! result=" + result);
                    }
                    // Init and set_policy both take the instance value written by Create, so they
                    // must come after it in this order. A failure at any step throws without
                    // setting the managed fields.
                    result = WebRtcNsMarshal.WebRtcNs_Init((IntPtr)handlePtr, sampleRate);
                    if (result != 0)
                    {
                        throw new InvalidOperationException("WebRtcNs: WebRtcNs_Init error! result=" + result);
                    }
                    result = WebRtcNsMarshal.WebRtcNs_set_policy((IntPtr)handlePtr, (int)level);
                    if (result != 0)
                    {
                        throw new InvalidOperationException("WebRtcNs: WebRtcNs_set_policy error! result=" + result);
                    }
                }
            }
            else if(IntPtr.Size == 8) //64-bit architecture
            {
                // Same sequence as the 32-bit branch, but with a 64-bit field so the full pointer
                // fits.
                fixed (long* p = &handlePtr64)
                {
                    result = WebRtcNsMarshal.WebRtcNs_Create((IntPtr)p);
                    if (result != 0)
                    {
                        throw new InvalidOperationException("WebRtcNs: WebRtcNs_Create error! result=" + result);
                    }
                    result = WebRtcNsMarshal.WebRtcNs_Init((IntPtr)handlePtr64, sampleRate);
                    if (result != 0)
                    {
                        throw new InvalidOperationException("WebRtcNs: WebRtcNs_Init error! result=" + result);
                    }
                    result = WebRtcNsMarshal.WebRtcNs_set_policy((IntPtr)handlePtr64, (int)level);
                    if (result != 0)
                    {
                        throw new InvalidOperationException("WebRtcNs: WebRtcNs_set_policy error! result=" + result);
                    }
                }
            }
            // These are stored only after all three native steps have succeeded.
            this.sampleRate = sampleRate;
            this.level = level;
        }
        /// <summary>
        /// AnalyzeLBand(): Only examines L-band (lower frequency band)
        /// <para>Must be called per small chunks of 10 millisecond audio data (L length divided by effective sampling rate)</para>
        /// </summary>
        /// <param name="audioFrameLBand">L-band (lower frequency band) float audio data</param>
        public unsafe void AnalyzeLBand(float[] audioFrameLBand, int offset = 0)
        {
            // Converts the array length to milliseconds, and the cast truncates. For example, 160
            // samples at 16000 Hz give 10 and pass, 161 samples give 10.06, which truncates to 10
            // and also passes, and 320 samples give 20 and throw. The whole array length is used,
            // so offset does not enter this check.
            int L = (int) ((float) audioFrameLBand.Length / (float) sampleRate * 1000);
            if(L != 10)
            {
                throw new ArgumentException("WebRtcNs: AnalyzeLBand(): audioFrameLBand length is not 10ms!");
            }
            fixed(float* p0 = audioFrameLBand)
            {
                // offset counts floats, so it is scaled by 4 bytes to form a byte address. For
                // example, an offset of 160 starts the native read 640 bytes past the array start.
                IntPtr start0 = new IntPtr(((IntPtr)p0).ToInt64() + 4 * offset); // 4 bytes per short/float
                if(IntPtr.Size == 4)
                {
                    WebRtcNsMarshal.WebRtcNs_Analyze((IntPtr)handlePtr, start0);
                }
                else if(IntPtr.Size == 8)
                {
                    WebRtcNsMarshal.WebRtcNs_Analyze((IntPtr)handlePtr64, start0);
                }
            }
            // Keeps this object reachable until the native call has returned, so the finalizer
            // cannot free the instance while it is still in use.
            GC.KeepAlive(this);
        }
        /// <summary>
        /// <para>ProcessBands(): Must follow after routine AnalyzeLBand()</para>
        /// processes the high-band too
        /// </summary>
        public unsafe void ProcessBands(float[] audioFrameLBand, float[] audioFrameHBand, float[] outFrameLBand, float[] outFrameHBand)
        {
            // Only the input low band is checked against 10 ms. The other three buffers only have
            // to match its length.
            int LLow = (int)((float)audioFrameLBand.Length / (float)sampleRate * 1000);
            if(LLow != 10)
            {
                throw new ArgumentException("WebRtcNs: ProcessBands(): audioFrameLBand length is not 10ms!");
            }
            if(audioFrameLBand.Length != audioFrameHBand.Length)
            {
                throw new ArgumentException("WebRtcNs: ProcessBands(): input bands are not both the same length!");
            }
            if(outFrameLBand.Length != outFrameHBand.Length)
            {
                throw new ArgumentException("WebRtcNs: ProcessBands(): output bands are not both the same length!");
            }
            if(audioFrameLBand.Length != outFrameLBand.Length)
            {
                throw new ArgumentException("WebRtcNs: ProcessBands(): input and output bands are not matching lengths!");
            }
            // Each float array is pinned so that its address stays valid while it is copied into
            // the pointer table and used by the native call.
            fixed (float* p0 = &audioFrameLBand[0])
            {
                fixed (float* p1 = &audioFrameHBand[0])
                {
                    if(IntPtr.Size == 4)
                    {
                        // The native Process expects an array of band pointers, so the two pinned
                        // input addresses are stored as 32-bit integers in a two-element table.
                        // The count of 2 passed below must match this table's size.
                        int[] SpBands = new int[2];
                        SpBands[0] = ((IntPtr)p0).ToInt32();
                        SpBands[1] = ((IntPtr)p1).ToInt32();
                        fixed (int* psp = &SpBands[0])
                        {
                            fixed (float* p2 = &outFrameLBand[0])
                            {
                                fixed (float* p3 = &outFrameHBand[0])
                                {
                                    int[] OutBands = new int[2];
                                    OutBands[0] = ((IntPtr)p2).ToInt32();
                                    OutBands[1] = ((IntPtr)p3).ToInt32();
                                    fixed (int* pout = &OutBands[0])
                                    {
                                        WebRtcNsMarshal.WebRtcNs_Process((IntPtr)handlePtr, (IntPtr)psp, 2, (IntPtr)pout);
                                    }
                                }
                            }
                        }
                    }
                    else if(IntPtr.Size == 8)
                    {
                        // The 64-bit branch builds the same pointer tables with long elements so
                        // that full addresses fit.
                        long[] SpBands = new long[2];
                        SpBands[0] = ((IntPtr)p0).ToInt64();
                        SpBands[1] = ((IntPtr)p1).ToInt64();
                        fixed (long* psp = &SpBands[0])
                        {
                            fixed (float* p2 = &outFrameLBand[0])
                            {
                                fixed (float* p3 = &outFrameHBand[0])
                                {
                                    long[] OutBands = new long[2];
                                    OutBands[0] = ((IntPtr)p2).ToInt64();
                                    OutBands[1] = ((IntPtr)p3).ToInt64();
                                    fixed (long* pout = &OutBands[0])
                                    {
                                        WebRtcNsMarshal.WebRtcNs_Process((IntPtr)handlePtr64, (IntPtr)psp, 2, (IntPtr)pout);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            GC.KeepAlive(this);
        }
        /// <summary>
        /// GetPriorSpeechProbability(): Outputs tunable value after execution of LBand Analyze()...
        /// </summary>
        public float GetPriorSpeechProbability()
        {
            // Starts at -1 so that an unmatched pointer size, or any negative native result, ends
            // in the exception below.
            float result = -1; //Error
            if(IntPtr.Size == 4)
            {
                result = WebRtcNsMarshal.WebRtcNs_prior_speech_probability((IntPtr)handlePtr);
            } 
            else if(IntPtr.Size == 8)
            {
                result = WebRtcNsMarshal.WebRtcNs_prior_speech_probability((IntPtr)handlePtr64);
            }
            GC.KeepAlive(this);
            if (result < 0)
            {
                throw new InvalidOperationException("WebRtcNs: Error occurred in WebRtcNs_prior_speech_probability(), result=" + result);
            }
            return result;
        }
        /// <summary>
        /// Frees the native instance when the object is collected. The result is not checked,
        /// because an exception on the finalizer thread would end the process.
        /// </summary>
        ~WebRtcNs()
        {
            // Picks the handle field by the same pointer-size test as the constructor.
            if (IntPtr.Size == 4)
            {
                WebRtcNsMarshal.WebRtcNs_Free((IntPtr)handlePtr);
            }
            else if (IntPtr.Size == 8)
            {
                WebRtcNsMarshal.WebRtcNs_Free((IntPtr)handlePtr64);
            }
        }
    }
}
