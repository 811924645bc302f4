/*
 * Encodes interleaved PCM frames into Opus packets with a libopus encoder created in the
 * constructor and destroyed in the finalizer. Each frame has frame_size samples per channel, and
 * the output array is pinned for the native call. The returned count is the number of packet bytes
 * written. Bitrate, complexity and signal type are set on the same native state through control
 * requests.
 */
using System;


namespace NOpus
{
    public class OpusEncoder
    {
        private Int32 Fs;
        private Int32 num_channels;
        private Int32 application;
        private IntPtr st = IntPtr.Zero;

        /// <summary>
        /// Members take the native values, so the marshal class must keep them as const: enum
        /// members need compile-time values.
        /// </summary>
        public enum Application
        {
            VOIP = OpusEncoderMarshal._OPUS_APPLICATION_VOIP,
            AUDIO = OpusEncoderMarshal._OPUS_APPLICATION_AUDIO,
            RESTRICTED_LOW_DELAY = OpusEncoderMarshal._OPUS_APPLICATION_RESTRICTED_LOWDELAY
        }
        public enum Signal
        {
            AUTO = OpusEncoderMarshal._OPUS_AUTO,
            VOICE = OpusEncoderMarshal._OPUS_SIGNAL_VOICE,
            MUSIC = OpusEncoderMarshal._OPUS_SIGNAL_MUSIC
        }

        /// <summary>
        /// A negative error code from opus_encoder_create becomes an exception.
        /// </summary>
        public OpusEncoder(int Fs, int channels, Application application)
        {
            Int32 error = 0;

            this.Fs = Fs;
            this.num_channels = channels;
            this.application = (Int32)application;

            this.st = OpusEncoderMarshal.opus_encoder_create(this.Fs, this.num_channels, this.application, ref error);
            OpusCommonMarshal.ThrowOnErrorCode(error);
        }

        public Int32 EncodeFrame(float[] pcm, int frame_size, ref byte[] output_data)
        {
            // Uses the whole array as the packet capacity.
            return EncodeFrame(pcm, frame_size, ref output_data, output_data.Length);
        }

        unsafe public Int32 EncodeFrame(float[] pcm, int frame_size, ref byte[] output_data, int max_data_bytes)
        {
            // max_data_bytes may be smaller than the array to cap the packet size, but never
            // larger, or libopus could write past the pinned array.
            if (output_data.Length < max_data_bytes)
                throw new ArgumentOutOfRangeException("output payload does not contain storage for at least max_data_bytes");
            Int32 ret = -1;
            fixed (float* pcm_ptr = pcm)
            {
                fixed (byte* output_data_ptr = output_data)
                {
                    ret = OpusEncoderMarshal.opus_encode_float(this.st, (IntPtr)pcm_ptr, frame_size, (IntPtr)output_data_ptr, max_data_bytes);
                }
            }
            // Keeps the native state alive until opus_encode_float returns.
            GC.KeepAlive(this);
            if (ret < 0)
                OpusCommonMarshal.ThrowOnErrorCode(ret);
            return ret;
        }

        public Int32 EncodeFrame(short[] pcm, int frame_size, ref byte[] output_data)
        {
            return EncodeFrame(pcm, frame_size, ref output_data, output_data.Length);
        }
        unsafe public Int32 EncodeFrame(short[] pcm, int frame_size, ref byte[] output_data, int max_data_bytes)
        {
            if (output_data.Length < max_data_bytes)
                throw new ArgumentOutOfRangeException("output payload does not contain storage for at least max_data_bytes");
            Int32 ret = -1;
            fixed (short* pcm_ptr = pcm)
            {
                fixed (byte* output_data_ptr = output_data)
                {
                    ret = OpusEncoderMarshal.opus_encode(this.st, (IntPtr)pcm_ptr, frame_size, (IntPtr)output_data_ptr, max_data_bytes);
                }
            }
            GC.KeepAlive(this);
            OpusCommonMarshal.ThrowOnErrorCode(ret);
            return ret;

        }

        /// <summary>
        /// The value is forwarded unchanged; a value libopus rejects comes back as an error code
        /// that is thrown here.
        /// </summary>
        public void SetBitrate(Int32 bitrate)
        {
            Int32 ret = OpusEncoderMarshal.opus_set_bitrate(this.st, bitrate);
            GC.KeepAlive(this);
            OpusCommonMarshal.ThrowOnErrorCode(ret);
        }

        public void SetComplexity(Int32 complexity)
        {
            Int32 ret = OpusEncoderMarshal.opus_set_complexity(this.st, complexity);
            GC.KeepAlive(this);
            OpusCommonMarshal.ThrowOnErrorCode(ret);
        }

        public void SetSignal(Signal signal)
        {
            Int32 ret = OpusEncoderMarshal.opus_set_signal(this.st, (Int32)signal);
            GC.KeepAlive(this);
            OpusCommonMarshal.ThrowOnErrorCode(ret);
        }

        ~OpusEncoder()
        {
            OpusEncoderMarshal.opus_encoder_destroy(this.st);
        }
    }
}
