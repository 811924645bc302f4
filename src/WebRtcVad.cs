/*
 * Wraps a native voice activity detector. The constructor creates it, initialises it and sets the
 * aggressiveness mode, then has the native side validate the fixed sample rate and frame length
 * that every Process call will use. Process pins a short frame, passes its address starting at the
 * given offset, and maps the native result 1 to true, 0 to false and anything else to an
 * exception. As in WebRtcNs, the handle is kept in an int or a long field chosen by IntPtr.Size,
 * and the finalizer frees it.
 */
using System;

namespace NOpus
{
    /// <summary>
    /// C# DllImport wrapper, for VAD (Voice Activity Detection) component from WebRTC
    /// </summary>
    public class WebRtcVad
    {
        /// <summary>
        /// Each value is cast to int and passed directly to WebRtcVad_set_mode.
        /// </summary>
        public enum Aggressiveness
        {
            VadNormal = WebRtcVadMarshal._AGGRESSIVENESS_kVadNormal,
            VadLowBitrate = WebRtcVadMarshal._AGGRESSIVENESS_kVadLowBitrate,
            VadAggressive = WebRtcVadMarshal._AGGRESSIVENESS_kVadAggressive,
            VadVeryAggressive = WebRtcVadMarshal._AGGRESSIVENESS_kVadVeryAggressive
        }
        private int handlePtr;
        private long handlePtr64;
        /// <summary>
        /// Fixed at construction, and every Process call passes this count no matter how long the
        /// given array is.
        /// </summary>
        private int numSamples;
        private int sampleRate;
        public unsafe WebRtcVad(int numSamples, int sampleRate, Aggressiveness mode = Aggressiveness.VadNormal)
        {
            int result = 0;
            if (IntPtr.Size == 4) //32-bit architecture
            {
                // Create writes the new instance pointer through the pinned field's address, and
                // Init and set_mode then read that value.
                fixed (int* p = &handlePtr)
                {
                    result = WebRtcVadMarshal.WebRtcVad_Create((IntPtr)p);
                    if(result != 0)
                    {
                        throw new InvalidOperationException("WebRtcVad: WebRtcVad_Create error! result=" + result);
                    }
                    result = WebRtcVadMarshal.WebRtcVad_Init((IntPtr)handlePtr);
                    if(result != 0)
                    {
                        throw new InvalidOperationException("WebRtcVad: WebRtcVad_Init error! result=" + result);
                    }
                    result = WebRtcVadMarshal.WebRtcVad_set_mode((IntPtr)handlePtr, (int)mode);
                    if(result != 0)
                    {
                        throw new InvalidOperationException("WebRtcVad: WebRtcVad_set_mode error! result=" + result);
                    }
                }
            }
            else if (IntPtr.Size == 8) // 64-bit architecture
            {
                fixed (long* p = &handlePtr64)
                {
                    result = WebRtcVadMarshal.WebRtcVad_Create((IntPtr)p);
                    if (result != 0)
                    {
                        throw new InvalidOperationException("WebRtcVad: WebRtcVad_Create error! result=" + result);
                    }
                    result = WebRtcVadMarshal.WebRtcVad_Init((IntPtr)handlePtr64);
                    if (result != 0)
                    {
                        throw new InvalidOperationException("WebRtcVad: WebRtcVad_Init error! result=" + result);
                    }
                    result = WebRtcVadMarshal.WebRtcVad_set_mode((IntPtr)handlePtr64, (int)mode);
                    if (result != 0)
                    {
                        throw new InvalidOperationException("WebRtcVad: WebRtcVad_set_mode error! result=" + result);
                    }
                }
            }
            // Validation runs only after the native instance has been created and configured, so a
            // rejected rate and length pair throws after Create has already succeeded.
            this.numSamples = numSamples;
            this.sampleRate = sampleRate;
            // A non-zero result means the native side does not accept this combination of sample
            // rate and frame length.
            result = WebRtcVadMarshal.WebRtcVad_ValidRateAndFrameLength(this.sampleRate, this.numSamples);
            if(result != 0)
            {
                throw new ArgumentException("WebRtcVad: WebRtcVad_ValidRateAndFrameLength did not validate! result=" + result);
            }
        }
        /// <summary>
        /// user-defined offsets to skip portions from short[] audioFrame until desired part is reached
        /// </summary>
        public unsafe bool Process(short[] audioFrame, int offset = 0)
        {
            int result = 0;
            fixed (short* p = audioFrame)
            {
                // The offset counts shorts, so it is scaled by 2 bytes. For example, offset 160
                // starts 320 bytes in. The native call reads numSamples from that point, so offset
                // plus numSamples has to stay within the array.
                IntPtr start = new IntPtr(((IntPtr)p).ToInt64() + 2 * offset); // 2 bytes per short/float
                if (IntPtr.Size == 4)
                {
                    result = WebRtcVadMarshal.WebRtcVad_Process((IntPtr)handlePtr, sampleRate, start, numSamples);
                }
                else if (IntPtr.Size == 8)
                {
                    result = WebRtcVadMarshal.WebRtcVad_Process((IntPtr)handlePtr64, sampleRate, start, numSamples);
                }
            }
            // Keeps this object, and so its native instance, alive until the native call returns.
            GC.KeepAlive(this);
            // The native result is tri-state: 0 means no voice, 1 means voice, and any other value
            // ends in the exception below.
            if(result == 0)
            {
                return false;
            } 
            else if(result == 1)
            {
                return true;
            }
            throw new InvalidOperationException("WebRtcVad: Error occurred in WebRtcVad_Process(), output=" + result);
        }
        /// <summary>
        /// Frees the instance through the handle field that matches the pointer size, without
        /// checking the result.
        /// </summary>
        ~WebRtcVad()
        {
            if(IntPtr.Size == 4)
            {
                WebRtcVadMarshal.WebRtcVad_Free((IntPtr)handlePtr);
            }
            else if(IntPtr.Size == 8)
            {
                WebRtcVadMarshal.WebRtcVad_Free((IntPtr)handlePtr64);
            }
        }
    }
}
