/*
 * Holds a SpeexDSP echo canceller state for its lifetime and passes frames of 16-bit samples to
 * it. Frames go either through separate playback and capture calls or through the combined call.
 * Arrays are pinned only during each native call, and GC.KeepAlive keeps the state from being
 * finalized mid-call.
 */
using System;


namespace NOpus
{
    /// <summary>
    /// Wraps a SpeexDSP echo canceller state.
    /// </summary>
    public class SpeexEchoCanceller
    {
        private IntPtr st = IntPtr.Zero;

        /// <summary>
        /// frame_size and filter_length are in samples. A null state from SpeexDSP throws rather
        /// than leaving st unset.
        /// </summary>
        public SpeexEchoCanceller(int frame_size, int filter_length)
        {
            st = SpeexEchoCancellerMarshal.speex_echo_state_init(frame_size, filter_length);
            if (st == IntPtr.Zero)
                throw new InvalidOperationException("SpeexEchoCanceller: speex_echo_state_init returned NULL pointer!");
        }

        public void SetSampleRate(Int32 sampleRate)
        {
            // The control call reads the rate through a pointer, so the rate is packed into four
            // bytes in native order and pinned. The returned status is not checked.
            byte[] data = BitConverter.GetBytes(sampleRate);
            unsafe
            {
                fixed (byte* data_ptr = data)
                {
                    SpeexEchoCancellerMarshal.speex_echo_ctl(st, SpeexEchoCancellerMarshal.SPEEX_ECHO_SET_SAMPLING_RATE, (IntPtr)data_ptr);
                }
            }
            GC.KeepAlive(this);
        }

        [Obsolete]
        unsafe public void EchoCancellation(short[] rec, short[] play, ref short[] output)
        {
            fixed (short* rec_ptr = rec)
            {
                fixed (short* play_ptr = play)
                {
                    fixed (short* output_ptr = output)
                    {
                        SpeexEchoCancellerMarshal.speex_echo_cancellation(st, (IntPtr)rec_ptr, (IntPtr)play_ptr, (IntPtr)output_ptr);
                    }
                }
            }
            GC.KeepAlive(this);

        }

        /// <summary>
        /// Processes one captured frame against playback frames already passed to EchoPlayback and
        /// writes the echo-reduced frame to output.
        /// </summary>
        unsafe public void EchoCapture(short[] rec, ref short[] output)
        {
            fixed (short* rec_ptr = rec)
            {
                fixed (short* output_ptr = output)
                {
                    SpeexEchoCancellerMarshal.speex_echo_capture(st, (IntPtr)rec_ptr, (IntPtr)output_ptr);
                }
            }
            GC.KeepAlive(this);
        }

        /// <summary>
        /// Feeds one frame of far-end audio for later EchoCapture calls to cancel from the captured
        /// signal.
        /// </summary>
        unsafe public void EchoPlayback(short[] play)
        {
            fixed (short* play_ptr = play)
            {
                SpeexEchoCancellerMarshal.speex_echo_playback(st, (IntPtr)play_ptr);
            }
            GC.KeepAlive(this);

        }


        ~SpeexEchoCanceller()
        {
            SpeexEchoCancellerMarshal.speex_echo_state_destroy(st);
        }
    }

}
