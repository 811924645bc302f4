/*
 * Frames of 16-bit samples go to the native state either to update its estimates or to be
 * processed in place. Voice activity detection is switched through a control request. Each array
 * is pinned only during its native call, and the state lives until finalization.
 */
using System;


namespace NOpus
{
    /// <summary>
    /// Wraps a SpeexDSP preprocessor state for noise estimation and speech detection.
    /// </summary>
    public class SpeexPreprocessor
    {
        private IntPtr st = IntPtr.Zero;

        public SpeexPreprocessor(int frame_size, int sampling_rate)
        {
            // frame_size and sampling_rate fix the frame length for every later call on this
            // state.
            this.st = SpeexPreprocessorMarshal.speex_preprocess_state_init(frame_size, sampling_rate);
            if (this.st == IntPtr.Zero)
                throw new InvalidOperationException("SpeexPreprocessor: speex_preprocess_state_init returned NULL pointer!");
        }

        /// <summary>
        /// Updates the internal estimates from the frame without writing to it.
        /// </summary>
        unsafe public void EstimateUpdate(short[] play)
        {
            fixed (short* play_ptr = play)
            {
                SpeexPreprocessorMarshal.speex_preprocess_estimate_update(this.st, (IntPtr)play_ptr);
            }
            GC.KeepAlive(this);


        }

        /// <summary>
        /// x is processed in place. The native result becomes a bool, which reports voice activity
        /// when detection is enabled.
        /// </summary>
        unsafe public bool Run(short[] x)
        {
            Int32 ret = 0;

            fixed (short* x_ptr = x)
            {
                ret = SpeexPreprocessorMarshal.speex_preprocess_run(this.st, (IntPtr)x_ptr);
            }
            GC.KeepAlive(this);

            return (ret != 0);
        }

        unsafe public void SetVAD(bool enable)
        {
            Int32 v = enable ? 1 : 0;
            Int32 ret = 0;
            // BitConverter gives the four bytes in native order, matching the Int32 that the
            // control call reads.
            byte[] data = BitConverter.GetBytes(v);
            fixed (byte* data_ptr = data)
            {
                // The flag is passed by address as a 32-bit integer.
                ret = SpeexPreprocessorMarshal.speex_preprocess_ctl(this.st, SpeexPreprocessorMarshal.SPEEX_PREPROCESS_SET_VAD, (IntPtr)data_ptr);
            }
            GC.KeepAlive(this);
            // speex_preprocess_ctl returns zero on success, so any other value counts as failure.
            if (ret != 0)
                throw new InvalidOperationException("SpeexPreprocessor: SetVAD: speex_preprocess_ctl internal failure!");
        }


        ~SpeexPreprocessor()
        {
            SpeexPreprocessorMarshal.speex_preprocess_state_destroy(st);
        }
    }

}
